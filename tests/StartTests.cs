/*
 * Checks plugin start-up and the rules behind the stable: what the plugin logs and writes to
 * config on load, price parsing, the order of purchase checks, buy arguments, the shop state's
 * text form, health scaling, the call cooldown, orbit geometry, and the console's spawn parsing
 * and limit messages. Apart from the first test, these call static methods directly without a
 * World, so they fix exact numbers and edge cases.
 */
using System.IO;
using System.Linq;
using Elralix.Admin;
using Stubs;
using TameLab.Core;
using Xunit;

namespace TameLab.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsAsTheGameLoadsIt()
        {
            using var world = new World();
            string log = string.Join("\n", Output.Lines);
            Assert.Contains("[Info   :Tame Lab] Tame Lab 0.9.0 загружен.", log);
            Tameable wolf = ZNetScene.instance.GetPrefab("Wolf").GetComponent<Tameable>();
            // Every sold good gets a commandable Tameable with m_fedDuration at float.MaxValue,
            // sharing the wolf's effect objects by reference.
            foreach (Good good in StableRules.Goods)
            {
                Assert.Contains(good.Prefab + ": приручаемость добавлена.", log);
                Tameable added = ZNetScene.instance.GetPrefab(good.Prefab).GetComponent<Tameable>();
                Assert.True(added.m_commandable);
                Assert.Equal(float.MaxValue, added.m_fedDuration);
                Assert.Same(wolf.m_tamedEffect, added.m_tamedEffect);
                Assert.Same(wolf.m_petEffect, added.m_petEffect);
            }
            Assert.Contains("Лавка: цены GoblinBrute 10000, 20000, 30000; SeekerBrute 20000, 40000, 60000, предел 3, радиус 30", log);
            string cfg = File.ReadAllText(Path.Combine(world.Config, "elralix.TameLab.cfg"));
            // The config file written on load holds every default setting.
            foreach (string setting in new[] { "Enabled = true", "GoblinBrute = 10000,20000,30000", "SeekerBrute = 20000,40000,60000",
                "MaxTotalPerPlayer = 3", "MaxBossesPerPlayer = 2", "MaxBatsPerPlayer = 10", "MaxVolturesPerPlayer = 10",
                "CallCooldownSeconds = 60", "BuyRadius = 30", "HealthMultiplier = 3", "RegenMinutes = 15", "BatFollowDistance = 10" })
                Assert.Contains(setting, cfg);
        }

        [Fact]
        public void PricesAreThreePositiveNumbers()
        {
            // Commas and semicolons both separate prices, and spaces are allowed.
            Assert.Equal(new long[] { 10000, 20000, 30000 }, StableRules.ParsePrices("10000, 20000;30000"));
            // Anything but exactly three positive numbers gives null: too few, too many, zero,
            // negative, text, empty or null.
            foreach (string bad in new[] { "1,2", "1,2,3,4", "1,0,3", "1,-2,3", "a,b,c", "", null })
                Assert.Null(StableRules.ParsePrices(bad));
        }

        [Fact]
        public void DecideAsksDistanceThenCoinsThenLimit()
        {
            // Distance comes first (a false last argument gives TooFar even with 0 against 100),
            // then coins (99 below 100 gives NeedCoins even when full), then the limit, where an
            // equal count, even 0 of 0, is LimitReached.
            Assert.Equal(Deal.TooFar, StableRules.Decide(0, 100, 3, 3, false));
            Assert.Equal(Deal.NeedCoins, StableRules.Decide(99, 100, 3, 3, true));
            Assert.Equal(Deal.LimitReached, StableRules.Decide(100, 100, 3, 3, true));
            Assert.Equal(Deal.LimitReached, StableRules.Decide(100, 100, 0, 0, true));
            Assert.Equal(Deal.Buy, StableRules.Decide(100, 100, 2, 3, true));
        }

        [Fact]
        public void BuyArgumentNamesASoldGoodAndATier()
        {
            Good brute = StableRules.GoodOf("GoblinBrute");
            // BuyArg and TryParseBuy round-trip a good and tier, returning the same Good instance.
            Assert.True(StableRules.TryParseBuy(StableRules.BuyArg(brute, 2), out Good good, out int tier));
            Assert.Same(brute, good);
            Assert.Equal(2, tier);
            // Refused: a kind that is not sold, a tier outside 0–2, a missing tier, wrong case, or
            // an extra part.
            foreach (string bad in new[] { "Bat:0", "GoblinBrute:3", "GoblinBrute:-1", "GoblinBrute", "goblinbrute:0", "GoblinBrute:1:1" })
                Assert.False(StableRules.TryParseBuy(bad, out _, out _));
        }

        [Fact]
        public void ShopStateCrossesTheWireWholeOrNotAtAll()
        {
            var state = new ShopState { Balance = 123, Limit = 3, Near = true, Pets = 2, CallWait = 40 };
            state.Items.Add(new ShopItem { Prefab = "GoblinBrute", Owned = 2, Prices = new long[] { 1, 2, 3 } });
            // Serialize then Parse keeps every field; TotalOwned here equals the single item's
            // Owned of 2.
            ShopState back = ShopState.Parse(state.Serialize());
            Assert.Equal((123L, 3, true, 2, 40, 2), (back.Balance, back.Limit, back.Near, back.Pets, back.CallWait, back.TotalOwned));
            Assert.Equal(new long[] { 1, 2, 3 }, back.Items.Single().Prices);
            // A truncated or malformed string gives null as a whole, never a partly filled state.
            foreach (string bad in new[] { "1;3;1", "1;3;2;0,0", "1;3;1;-1,0", "1;3;1;0", "x;3;1;0,0", "1;3;1;0,0;GoblinBrute|0|1,2", "1;3;1;0,0;|0|1,2,3", "1;3;1;0,0;GoblinBrute|a|1,2,3" })
                Assert.Null(ShopState.Parse(bad));
        }

        [Fact]
        public void ScaleHealthKeepsTheShareOfTheBar()
        {
            // 50 of 100 becomes 150 of 300; above the old maximum it stops at 300, an old maximum
            // of 0 gives the full 300, and a negative value gives 0.
            Assert.Equal(150f, StableRules.ScaleHealth(50, 100, 300));
            Assert.Equal(300f, StableRules.ScaleHealth(150, 100, 300));
            Assert.Equal(300f, StableRules.ScaleHealth(50, 0, 300));
            Assert.Equal(0f, StableRules.ScaleHealth(-5, 100, 300));
        }

        [Fact]
        public void CallWaitRoundsUpAndEnds()
        {
            // Remaining seconds are rounded up: 50 + 60 − 100 = 10, and 40.8 + 60 − 100 = 0.8
            // becomes 1. At exactly 40 the wait is 0, and a past as far back as double.MinValue
            // also gives 0.
            Assert.Equal(10, StableRules.CallWait(100, 50, 60));
            Assert.Equal(1, StableRules.CallWait(100, 40.8, 60));
            Assert.Equal(0, StableRules.CallWait(100, 40, 60));
            Assert.Equal(0, StableRules.CallWait(100, double.MinValue, 60));
        }

        [Fact]
        public void OrbitKeepsItsRadiusAndHeightAndNeighboursApart()
        {
            // A first argument of 0.2 still gives a radius of 1, while 10 gives 10.
            StableRules.Orbit(0.2f, 5, 8, out float x, out float y, out float z);
            Assert.Equal(1f, x * x + z * z, 3);
            StableRules.Orbit(10f, 5, 8, out x, out y, out z);
            StableRules.Orbit(10f, 5, 9, out float x2, out _, out float z2);
            Assert.Equal(100f, x * x + z * z, 2);
            Assert.InRange(y, StableRules.OrbitHeightMin, StableRules.OrbitHeightMax);
            // On the radius-10 circle, neighbouring ids sit more than 5 apart.
            Assert.True((x - x2) * (x - x2) + (z - z2) * (z - z2) > 25f, "consecutive ids orbit apart");
        }

        [Fact]
        public void SpawnWordsAreKindStarsCountAndPlayer()
        {
            // The kind may be an alias or the prefab in any case, then stars 0–2, then an optional
            // count of 1–10 that defaults to 1. The rest names the player and may contain spaces
            // or be @ and an id.
            Assert.True(TameAdmin.TryParseSpawn(AdminCommand.Parse("spawn тангр 2 3 Bob Smith"), out Good good, out int tier, out int count, out string who, out _));
            Assert.Equal(("GoblinBruteBros_nochest", 2, 3, "Bob Smith"), (good.Prefab, tier, count, who));
            Assert.True(TameAdmin.TryParseSpawn(AdminCommand.Parse("spawn BAT 0 @7"), out good, out tier, out count, out who, out _));
            Assert.Equal(("Bat", 0, 1, "@7"), (good.Prefab, tier, count, who));
            foreach (string bad in new[] { "spawn bat", "spawn wolf 1", "spawn bat 3", "spawn bat -1", "spawn bat 1 0", "spawn bat 1 11" })
            {
                Assert.False(TameAdmin.TryParseSpawn(AdminCommand.Parse(bad), out _, out _, out _, out _, out string error));
                Assert.NotNull(error);
            }
        }

        [Fact]
        public void CheckLimitTellsTheRoomLeft()
        {
            // Null means the request fits (2 onto 8 of 10). Otherwise the message gives the room
            // left: 3 onto 8 leaves 2, and 5 against a limit of 3 reports 0, not a negative
            // number.
            Assert.Null(TameAdmin.CheckLimit(StableRules.GoodOf("Bat"), 2, 8, 10, "Ann"));
            Assert.Equal("у Ann уже 8 летучих мышей при пределе 10: можно создать ещё 2", TameAdmin.CheckLimit(StableRules.GoodOf("Bat"), 3, 8, 10, "Ann"));
            Assert.EndsWith("(брут и искатель-солдат вместе) при пределе 3: можно создать ещё 0", TameAdmin.CheckLimit(StableRules.GoodOf("SeekerBrute"), 1, 5, 3, "Ann"));
        }
    }
}
