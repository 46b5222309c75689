/*
 * Exercises the shop as the player sees it in the tab: the polled state, the buy confirmation, the
 * server's refusals, calling pets with a cooldown, and updates after console changes. Requests go
 * either through tab buttons or as raw sends with the Request prefix, which show what the server
 * itself answers without the client's checks. Hall gives each test a new player id and a starting
 * balance, then waits two seconds so the first state poll has arrived.
 */
using System.Linq;
using Stubs;
using UnityEngine;
using Xunit;

namespace TameLab.Tests
{
    public class ShopTests
    {
        private const string Request = "send Ann elralix.TameLab.Request ";
        /// <summary>
        /// Shared by every test in the process; Hall adds 2 before each world, so ids end in 12, 14
        /// and so on.
        /// </summary>
        private static int _players = 10;

        /// <summary>Stable is one per process, so every test's players have ids of their own.</summary>
        private static string Ann => "7656119000000" + _players;

        private static World Hall(long coins)
        {
            _players += 2;
            var world = new World();
            // The two-second wait covers one poll, so the tab shows the balance straight away.
            world.Run("join Ann " + Ann, "admin Ann bank add Ann " + coins, "wait 2");
            return world;
        }

        [Fact]
        public void TabWaitsThenShowsTheShopAndPollsEveryTwoSeconds()
        {
            using var world = new World();
            // Before the first poll the tab shows only a waiting line.
            Assert.Contains("Запрашиваю данные…", world.Run("join Ann 1" + Ann, "tab Ann"));
            world.Run("wait 2");
            string tab = world.Run("tab Ann");
            Assert.Contains("На счету: 0 монет", tab);
            Assert.Contains("Куплено живых существ: 0 из 3", tab);
            // With no coins the two-star line names the full 30000 as missing, and with no pets
            // there is no pets section.
            Assert.Contains("Брут с 2 звёздами: 30000 монет (не хватает 30000)", tab);
            Assert.DoesNotContain("Ваши существа", tab);
            world.Run("go Ann 11000 300", "wait 1");
            // One second after moving away the tab still shows the old state; the next poll at two
            // seconds brings the out-of-range notice.
            Assert.DoesNotContain("Покупать можно только в Чертоге славы.", world.Run("tab Ann"));
            world.Run("wait 1");
            tab = world.Run("tab Ann");
            Assert.Contains("Покупать можно только в Чертоге славы.", tab);
            // Out of range, the price line drops its shortfall note.
            Assert.Contains("Брут с 2 звёздами: 30000 монет\n", tab);
        }

        [Fact]
        public void ConfirmedBuyMakesAFollowingCreatureInFront()
        {
            using var world = Hall(40000);
            Assert.Contains("[Купить: Брут с 1 звездой: 20000 монет]", world.Run("tab Ann"));
            string asked = world.Run("press Ann Купить: Брут с 1");
            // A buy button first asks for confirmation, with Yes and Cancel above the rest of the
            // list; Cancel removes them.
            Assert.Contains("Брут с 1 звездой за 20000 монет? Появится рядом с вами.\n[Да]\n[Отмена]\n[Купить: Брут с 2", asked);
            Assert.DoesNotContain("[Да]", world.Run("press Ann Отмена"));
            world.Run("press Ann Купить: Брут с 1");
            // Yes buys it: 40000 − 20000 leaves 20000, the count becomes 1 of 3 and a call button
            // appears.
            string bought = world.Run("press Ann Да");
            Assert.Contains("[Ann sees] Брут с 1 звездой куплен. Остаток на счету: 20000.", bought);
            Assert.Contains("На счету: 20000 монет", bought);
            Assert.Contains("Куплено живых существ: 1 из 3", bought);
            Assert.Contains("[Позвать моих существ]", bought);
            ZDO brute = ZDOMan.instance.Objects.Single(z => z.GetPrefab() == "GoblinBrute".GetStableHashCode());
            // One star in the shop is stored as level 2, following and owned by the buyer.
            Assert.Equal((true, 2, "Ann", Ann), (brute.GetBool(ZDOVars.s_tamed), brute.GetInt(ZDOVars.s_level), brute.GetString(ZDOVars.s_follow), brute.GetString("elralix.TameLab.owner")));
            Assert.Equal(3f, Vector3.Distance(brute.GetPosition(), world.Server.CharacterOf("Ann").GetPosition()), 3);
            // Level 2 shows 4800, twice the 2400 of a tamed level 1 brute.
            Assert.Contains("tamed=True level=2 health=4800/4800", world.Run("look " + brute.m_uid));
        }

        [Fact]
        public void ServerRefusesFarShortAndFullBuyers()
        {
            using var world = Hall(25000);
            world.Run("go Ann 11000 300");
            // The server checks distance first, then coins (25000 against 30000 leaves 5000
            // short), then the limit after one 10000 buy; 15000 remains.
            Assert.Contains("[Ann sees] Покупать можно только в Чертоге славы.", world.Run(Request + "buy GoblinBrute:0"));
            world.Run("go Ann 10808 300");
            Assert.Contains("[Ann sees] На счету 25000, не хватает 5000.", world.Run(Request + "buy GoblinBrute:2"));
            world.Run("admin Ann tame set Stable.MaxTotalPerPlayer 1", Request + "buy GoblinBrute:0");
            Assert.Contains("[Ann sees] У вас уже достаточно купленных существ (предел 1).", world.Run(Request + "buy GoblinBrute:0"));
            Assert.Contains("На счету: 15000 монет", world.Run("tab Ann"));
            // Bats are not sold, so buy Bat:0 gets no reply at all.
            Assert.DoesNotContain("sees", world.Run(Request + "buy Bat:0"));
        }

        [Fact]
        public void CallBringsThePetsAndWaitsOutTheCooldown()
        {
            using var world = Hall(0);
            world.Run("join Bob 2" + Ann, "admin Ann tame spawn GoblinBrute 0", "admin Ann tame spawn Bat 0 Ann", "go Ann 10700 300", "tab Ann");
            string called = world.Run("press Ann Позвать");
            Assert.Contains("[Ann sees] Ваши существа (2) рядом с вами и идут за вами.", called);
            // The call starts a 60-second cooldown.
            Assert.Contains("Позвать снова можно через 60 с.", called);
            Vector3 ann = world.Server.CharacterOf("Ann").GetPosition();
            foreach (ZDO pet in ZDOMan.instance.Objects.Where(z => z.GetBool(ZDOVars.s_tamed)))
            {
                Assert.Equal(3f, Utils.DistanceXZ(pet.GetPosition(), ann), 3);
                // Pets land about 3 from the player, bats at height 2 and others on the ground.
                Assert.Equal(pet.GetPrefab() == "Bat".GetStableHashCode() ? 2f : 0f, pet.GetPosition().y);
            }
            // After 10 seconds, 50 remain and the call is refused.
            Assert.Contains("[Ann sees] Позвать снова можно через 50 с.", world.Run("wait 10", Request + "call"));
            // After 60 seconds in all, calling works again.
            Assert.Contains("[Ann sees] Ваши существа (2)", world.Run("wait 50", Request + "call"));
            const string bobCalls = "send Bob elralix.TameLab.Request call";
            Assert.Contains("[Bob sees] Ваших живых существ нет.", world.Run(bobCalls));
            // The second call gets the same answer and no cooldown, so a call that finds no pets
            // starts no cooldown.
            Assert.Contains("[Bob sees] Ваших живых существ нет.", world.Run(bobCalls));
        }

        [Fact]
        public void StateReachesPlayersAfterConsoleAndSettingChanges()
        {
            using var world = Hall(100);
            world.Run("tab Ann");
            // Adding 50 to 100 shows 150; a console spawn counts as bought, and raising the limit
            // to 7 changes the total shown.
            Assert.Contains("На счету: 150 монет", world.Run("admin Ann bank add Ann 50", "tab Ann"));
            Assert.Contains("Куплено живых существ: 1 из 3", world.Run("admin Ann tame spawn SeekerBrute 0", "tab Ann"));
            Assert.Contains("Куплено живых существ: 1 из 7", world.Run("admin Ann tame set Stable.MaxTotalPerPlayer 7", "tab Ann"));
        }
    }
}
