/*
 * Drives a scripted World through text commands and checks how the added creature kinds behave
 * once tamed: health scaling and regeneration, which creatures can be tamed, flying and following
 * movement, boss status and death rewards, and console removal. Each test gets its World from
 * Hall, which joins one player, spawns one wild creature and takes the uid of the last entry in
 * ZDOMan.instance.Objects. Tests that spawn more creatures read their uids the same way, right
 * after each spawn. Health and Count read values back from the text the commands print.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Stubs;
using UnityEngine;
using Xunit;

namespace TameLab.Tests
{
    public class PetTests
    {
        private const string Ann = "76561190000000031";

        /// <summary>
        /// The wild argument is the rest of a wild command: a prefab and two coordinates. The uid
        /// is read straight after the spawn because the code relies on the new creature being the
        /// last object.
        /// </summary>
        private static World Hall(out string uid, string wild = "GoblinBrute 10810 310")
        {
            var world = new World();
            world.Run("join Ann " + Ann, "wild " + wild);
            uid = ZDOMan.instance.Objects.Last().m_uid.ToString();
            return world;
        }

        /// <summary>
        /// Takes the current value from the health=current/max field printed by look.
        /// InvariantCulture keeps the decimal point independent of the machine's locale. If look
        /// prints no health field, the group is empty and float.Parse throws, which fails the test.
        /// </summary>
        private static float Health(World world, string uid) =>
            float.Parse(Regex.Match(world.Run("look " + uid), "health=([0-9.]+)/").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Escape makes the message match literally, so its dots and arrow are not read as regex
        /// syntax.
        /// </summary>
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        [Fact]
        public void TamedAddedKindsGetMoreHealthKeepingTheirShare()
        {
            using var world = Hall(out string brute);
            // Hurting 400 leaves half of the 800 bar. Taming triples the maximum to 2400 at the
            // default multiplier of 3 and keeps the half, so current becomes 1200. Requiring
            // exactly one copy shows the message is logged once, not on every tick of wait.
            world.Run("hurt " + brute + " 400");
            string log = world.Run("tame " + brute, "wait 1");
            Assert.Equal(1, Count(log, "GoblinBrute уровня 1: максимум здоровья 800 → 2400, сейчас 1200."));
            Assert.Contains("/2400", world.Run("look " + brute));
            world.Run("wild Wolf 10812 310");
            string wolf = ZDOMan.instance.Objects.Last().m_uid.ToString();
            // A wolf is not an added kind, so taming leaves its 80 maximum untouched.
            Assert.Contains("tamed=True level=1 health=80/80", world.Run("tame " + wolf, "wait 1"));
            // A fresh wild brute keeps 800: health is scaled only when a creature is tamed.
            world.Run("wild GoblinBrute 10814 310", "wait 1");
            Assert.Contains("health=800/800", world.Run("look " + ZDOMan.instance.Objects.Last().m_uid));
        }

        [Fact]
        public void TamedAddedKindsHealOnlyByThemselvesOverRegenMinutes()
        {
            using var world = Hall(out string brute);
            // 400 damage and then 100 healing leave 500 of 800, so heal does act on wild
            // creatures.
            Assert.Contains("health=500/800", world.Run("hurt " + brute + " 400", "heal " + brute + " 100"));
            // With RegenMinutes at 1 the pet's own regeneration refills the whole bar in about a
            // minute. The short wait lets the tame settle, and regeneration may already have added
            // a little, so the value is read rather than assumed.
            world.Run("admin Ann tame set Pet.RegenMinutes 1", "tame " + brute, "wait 0.125");
            float before = Health(world, brute);
            // On a tamed added kind heal changes nothing: the bar reads the same value afterwards.
            Assert.Contains($"health={before}/2400", world.Run("heal " + brute + " 500"));
            world.Run("hurt " + brute + " " + (before - 100));
            // The range allows one regeneration tick to slip in after the hurt.
            Assert.InRange(Health(world, brute), 100f, 101f);
            world.Run("wait 30");
            // Half a minute restores about half of 2400: 100 + 1200 = 1300.
            Assert.InRange(Health(world, brute), 1290f, 1310f);
            world.Run("wait 30");
            // After the full minute the bar stops at the maximum and does not go past it.
            Assert.Equal(2400f, Health(world, brute));
        }

        [Fact]
        public void OnlyTheGameTamesAddedKindsAndSpecialOnesStayWild()
        {
            using var world = Hall(out string brute);
            world.Run("wild Wolf 10812 310");
            string wolf = ZDOMan.instance.Objects.Last().m_uid.ToString();
            // Feeding both and waiting lets the game's own taming run: the wolf is tamed and the
            // brute is not.
            string log = world.Run("feed " + brute, "feed " + wolf, "wait 31");
            Assert.Contains("[game] tamed: Wolf " + wolf, log);
            Assert.DoesNotContain("tamed: GoblinBrute", log);
            Assert.Contains("«Ночной Вожак» tamed=False", world.Run("wild Bat 10820 320 Ночной Вожак", "tame " + ZDOMan.instance.Objects.Last().m_uid));
            world.Run("wild SeekerBrute 10820 320");
            ZDO hunted = ZDOMan.instance.Objects.Last();
            // A creature carrying the hunt key is refused by tame.
            hunted.Set("elralix.Path.hunt", "x");
            Assert.Contains("tamed=False", world.Run("tame " + hunted.m_uid));
            world.Run("wild Volture 10820 320");
            ZDO eventCreature = ZDOMan.instance.Objects.Last();
            // Event creatures are refused as well.
            eventCreature.Set(ZDOVars.s_eventCreature, true);
            Assert.Contains("tamed=False", world.Run("tame " + eventCreature.m_uid));
            // The plain wild brute from Hall can still be tamed from the console.
            Assert.Contains("«GoblinBrute» tamed=True", world.Run("tame " + brute));
            Assert.Contains("«Wolf»", world.Run("wild Wolf 10812 310 Серый", "look " + ZDOMan.instance.Objects.Last().m_uid));
        }

        [Fact]
        public void FlyersCircleTheirOwnerAndOthersFollow()
        {
            using var world = Hall(out _);
            // Two bats and a brute are spawned for the player, the player moves, and 20 seconds
            // let them settle.
            world.Run("admin Ann tame spawn Bat 0 2", "admin Ann tame spawn GoblinBrute 0", "go Ann 10830 300", "wait 20");
            Vector3 ann = world.Server.CharacterOf("Ann").GetPosition();
            ZDO[] bats = ZDOMan.instance.Objects.Where(z => z.GetPrefab() == "Bat".GetStableHashCode()).ToArray();
            foreach (ZDO bat in bats)
            {
                // Bats circle at about the default BatFollowDistance of 10, measured across the
                // ground, at a height between 3 and 8.
                Assert.InRange(Utils.DistanceXZ(bat.GetPosition(), ann), 8.5f, 11.5f);
                Assert.InRange(bat.GetPosition().y, 3f, 8f);
            }
            // Bats sharing a phase would sit on top of each other; more than 3 apart shows each
            // has its own angle.
            Assert.True(Vector3.Distance(bats[0].GetPosition(), bats[1].GetPosition()) > 3f, "each at its own phase");
            ZDO brute = ZDOMan.instance.Objects.Single(z => z.GetPrefab() == "GoblinBrute".GetStableHashCode() && z.GetBool(ZDOVars.s_tamed));
            // Non-flyers follow at about 3 units.
            Assert.Equal(3f, Vector3.Distance(brute.GetPosition(), ann), 1);
            world.Run("go Ann 10930 300");
            Vector3 from = bats[0].GetPosition(), owner = world.Server.CharacterOf("Ann").GetPosition();
            world.Run("wait 1");
            // After a 100-unit jump, one second closes the bat's gap by RunSpeed, within 1.
            Assert.Equal(Vector3.Distance(from, owner) - BaseAI.RunSpeed, Vector3.Distance(bats[0].GetPosition(), owner), 1);
        }

        [Fact]
        public void TamedMiniBossesAreNoBossesAndDieWithoutRewards()
        {
            // The mini-boss from Hall is wild; a second one is spawned tamed.
            using var world = Hall(out string wild, "GoblinBruteBros_nochest 10830 300");
            world.Run("admin Ann tame spawn GoblinBruteBros_nochest 0");
            string tamed = ZDOMan.instance.Objects.Last().m_uid.ToString();
            Assert.Contains("boss=True", world.Run("look " + wild));
            Assert.Contains("boss=False", world.Run("look " + tamed));
            // A tamed mini-boss still dies through the game, but the log says it leaves no quest
            // chest and no key, and no world key or coins appear.
            string log = world.Run("kill " + tamed);
            Assert.Contains("Ручной GoblinBruteBros_nochest погиб: без сундука задания и без ключа.", log);
            Assert.Contains("[game] died: GoblinBruteBros_nochest " + tamed + "\n", log + "\n");
            Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_goblinbrutebros"));
            Assert.DoesNotContain(ZDOMan.instance.Objects, z => z.GetPrefab() == "Coins".GetStableHashCode());
            // Killing the wild one still sets the world key and drops coins.
            Assert.Contains("world key defeated_goblinbrutebros, dropped Coins", world.Run("kill " + wild));
            Assert.True(ZoneSystem.instance.GetGlobalKey("defeated_goblinbrutebros"));
        }

        [Fact]
        public void RemovedTamedCreaturesAreEnteredAsDead()
        {
            using var world = Hall(out string wild);
            world.Run("admin Ann tame spawn Bat 0", "wait 1");
            ZDO bat = ZDOMan.instance.Objects.Last();
            world.Run("admin Ann tame remove " + bat.m_uid);
            // Removal enters the uid among dead objects, stamped with the current network time in
            // ticks.
            Assert.Equal(ZNet.instance.GetTime().Ticks, ZDOMan.instance.DeadZDOs[bat.m_uid]);
            world.Run("kill " + wild);
            // The wild kill adds no entry, so the removed bat is the only one.
            Assert.Single(ZDOMan.instance.DeadZDOs);
        }
    }
}
