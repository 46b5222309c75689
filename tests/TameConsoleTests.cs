/*
 * Tests the admin tame console in a two-player World: spawn with its placement and limit report,
 * list, status and the tab-separated ui dump, remove, set with conversion and saving to config,
 * and the refusal messages. The first player issues every command, and a target player is named
 * either by name or by @ and an id. The last test calls the non-public HandleAdmin by reflection
 * after clearing ZNet.instance, so the handler runs as if the world had not loaded.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Stubs;
using UnityEngine;
using Xunit;

namespace TameLab.Tests
{
    public class TameConsoleTests
    {
        private const string Ann = "76561190000000021", Bob = "76561190000000022";

        private static World Two()
        {
            var world = new World();
            // The second player joins far away, so placement checks can tell whose pets went
            // where.
            world.Run("join Ann " + Ann, "join Bob " + Bob + " 10900 400");
            return world;
        }

        [Fact]
        public void SpawnedCreaturesShowInListStatusAndUi()
        {
            using var world = Two();
            // Two one-star bats spawned for the second player through @id are reported as 2 of 10
            // bats.
            Assert.Contains("создано: Летучая мышь с 1 звездой ×2 для Bob (@" + Bob + "); теперь у него 2 из 10", world.Run("admin Ann tame spawn bat 1 2 @" + Bob));
            Vector3 bob = world.Server.CharacterOf("Bob").GetPosition();
            var bats = ZDOMan.instance.Objects.Where(z => z.GetPrefab() == "Bat".GetStableHashCode()).ToList();
            Assert.Equal(2, bats.Count);
            foreach (ZDO bat in bats)
            {
                Assert.Equal((true, 2, "Bob", Bob), (bat.GetBool(ZDOVars.s_tamed), bat.GetInt(ZDOVars.s_level), bat.GetString(ZDOVars.s_follow), bat.GetString("elralix.TameLab.owner")));
                Assert.Equal(3f, Utils.DistanceXZ(bat.GetPosition(), bob), 3);
                Assert.Equal(2f, bat.GetPosition().y);
            }
            // Each bat lands 3 from its owner at height 2, and the two are 6 apart, on opposite
            // sides of that circle.
            Assert.Equal(6f, Vector3.Distance(bats[0].GetPosition(), bats[1].GetPosition()), 3);
            Assert.Contains("создано: Тангр без звёзд ×1 для Ann", world.Run("admin Ann tame spawn Тангр 0"));
            string list = world.Run("admin Ann tame list");
            Assert.Contains("ручных существ 3:", list);
            Assert.Contains("Летучая мышь ★1 — Bob, здоровье 60/60, у ", list);
            Assert.Contains("   (id " + bats[0].m_uid + ")", list);
            Assert.Contains("Тангр без звёзд — Ann", list);
            // Status counts each kind in a fixed order, then pets without an owner.
            Assert.Contains("ручных существ 3: Брут 0, Искатель-солдат 0, Летучая мышь 2, Стервулканник 0, Тангр 1, Гейрафа 0; без хозяина 0. Pet.BatFollowDistance = 10,", world.Run("admin Ann tame status"));
            string ui = world.Run("admin Ann tame ui");
            // ui prints tab-separated records: kind rows, opt rows with value and allowed range,
            // and pet rows with uid, prefab, level, owner id and name.
            Assert.Contains("kind\tBat\tЛетучая мышь\tFalse\t10", ui);
            Assert.Contains("opt\tPet.HealthMultiplier\t3\tот 1 до 10\t", ui);
            Assert.Contains("opt\tStable.Enabled\ttrue\ttrue или false\t", ui);
            Assert.Contains("pet\t" + bats[0].m_uid + "\tBat\t2\t" + Bob + "\tBob\t", ui);
            world.Run("admin Ann tame spawn GoblinBrute 0 3 Bob", "tab Bob");
            // Console spawns count toward the bought total, so three brutes fill 3 of 3.
            Assert.Contains("Куплено живых существ: 3 из 3", world.Run("tab Bob"));
        }

        [Fact]
        public void RemoveTakesOnlyTamedCreaturesOfTheAddedKinds()
        {
            using var world = Two();
            world.Run("admin Ann tame spawn Volture 0", "wild GoblinBrute 10810 300");
            ZDO volture = ZDOMan.instance.Objects.Single(z => z.GetPrefab() == "Volture".GetStableHashCode());
            // Removal deletes the object at once and no death follows.
            Assert.Contains("убрано: Стервулканник без звёзд — Ann, здоровье 450/450", world.Run("admin Ann tame remove " + volture.m_uid));
            Assert.Null(ZDOMan.instance.GetZDO(volture.m_uid));
            Assert.DoesNotContain("died", world.Run("wait 1"));
            ZDO wild = ZDOMan.instance.Objects.Single(z => z.GetPrefab() == "GoblinBrute".GetStableHashCode());
            // A wild creature cannot be removed, and an unknown id, a negative id part or a
            // missing id each get their own message.
            Assert.Contains("ручного существа с id " + wild.m_uid + " нет", world.Run("admin Ann tame remove " + wild.m_uid));
            Assert.Contains("ручного существа с id 1:1 нет", world.Run("admin Ann tame remove 1:1"));
            Assert.Contains("«1:-1» — не id существа", world.Run("admin Ann tame remove 1:-1"));
            Assert.Contains("укажите id существа из list", world.Run("admin Ann tame remove"));
        }

        [Fact]
        public void SetConvertsChecksSavesAndApplies()
        {
            using var world = Two();
            // Setting names match in any case.
            Assert.Contains("Stable.MaxTotalPerPlayer: 3 → 5", world.Run("admin Ann tame set stable.maxtotalperplayer 5"));
            Assert.Contains("Prices.GoblinBrute: 10000,20000,30000 → 5, 6, 7", world.Run("admin Ann tame set Prices.GoblinBrute 5, 6, 7"));
            string cfg = File.ReadAllText(Path.Combine(world.Config, "elralix.TameLab.cfg"));
            Assert.Contains("MaxTotalPerPlayer = 5", cfg);
            // Values are saved as typed, and prices may have spaces after the commas.
            Assert.Contains("GoblinBrute = 5, 6, 7", cfg);
            // The new one-star price of 6 applies at once: 10 − 6 leaves 4.
            Assert.Contains("[Ann sees] Брут с 1 звездой куплен. Остаток на счету: 4.", world.Run("admin Ann bank add Ann 10", "wait 1", "send Ann elralix.TameLab.Request buy GoblinBrute:1"));
            // Out-of-range, wrong type, bad prices, unknown key and missing value are each refused
            // with a reason.
            Assert.Contains("допустимо: Acceptable value range: From 1 to 10", world.Run("admin Ann tame set Pet.HealthMultiplier 20"));
            Assert.Contains("не значение типа Int32", world.Run("admin Ann tame set Stable.MaxBatsPerPlayer many"));
            Assert.Contains("нужно 3 положительных числа через запятую", world.Run("admin Ann tame set Prices.GoblinBrute 1,2"));
            Assert.Contains("настройки «Nope.Key» нет", world.Run("admin Ann tame set Nope.Key 1"));
            Assert.Contains("укажите настройку и значение", world.Run("admin Ann tame set Pet.RegenMinutes"));
            // A refused value leaves the file unchanged.
            Assert.Contains("HealthMultiplier = 3", File.ReadAllText(Path.Combine(world.Config, "elralix.TameLab.cfg")));
        }

        [Fact]
        public void RefusalsNameWhatIsWrong()
        {
            using var world = Two();
            world.Run("admin Ann tame spawn Тангр 0 2 Bob");
            // Two mini-bosses fill the default limit of 2, so another one is refused with 0 left.
            Assert.Contains("у Bob уже 2 мини-боссов при пределе 2: можно создать ещё 0", world.Run("admin Ann tame spawn Гейрафа 0 Bob"));
            Assert.Contains("игрока «Carl» нет в мире", world.Run("admin Ann tame spawn bat 0 Carl"));
            Assert.Contains("вида «wolf» нет", world.Run("admin Ann tame spawn wolf 0"));
            Assert.Contains("неизвестная команда «frob»; команды: help, status, ui, list, spawn, remove, set", world.Run("admin Ann tame frob"));
            Assert.Contains("spawn <вид> <звёзды 0-2>", world.Run("admin Ann tame help"));
            MethodInfo handle = typeof(Plugin).Assembly.GetType("TameLab.Herd").GetMethod("HandleAdmin", BindingFlags.Static | BindingFlags.NonPublic);
            ZNet.instance = null;
            // With ZNet.instance cleared, the handler answers that the world is still loading
            // instead of running the command.
            Assert.Equal("мир ещё загружается", handle.Invoke(null, new object[] { "list", "Ann", Ann }));
        }
    }
}
