/*
 * These tests exercise the bank behind the Hall chest. Coins put into the chest credit the
 * depositor's account, and other items stay in the chest with a refusal. Accounts survive a
 * restart in a tab-separated file, and a damaged file is neither overwritten nor credited. Admin
 * add and take commands are validated and undone when the save fails. A command file runs once and
 * is deleted, and a chest is counted only after it closes and only once.
 */
using System.IO;
using System.Linq;
using Stubs;
using Xunit;

namespace TameLab.Tests
{
    public class BankTests
    {
        /// <summary>
        /// These are the host names passed to join; messages and the accounts file show them after
        /// "@" as the player's id.
        /// </summary>
        private const string Ann = "76561190000000001", Bob = "76561190000000002";

        /// <summary>
        /// The world name is "Dedicated", GameServer's default, so the accounts file is
        /// config/elralix.Bank/Dedicated.accounts.
        /// </summary>
        private static string Accounts(World world) => File.ReadAllText(Path.Combine(world.Config, "elralix.Bank", "Dedicated.accounts"));

        [Fact]
        public void CoinsInTheHallChestGoToTheDepositorsAccount()
        {
            using var world = new World();
            world.Run("join Ann " + Ann, "join Bob " + Bob);
            Assert.Contains("[Ann sees] Зачислено монет: 100. На счету: 100.", world.Run("chest Ann Coins 100", "wait 5"));
            // Each account line is id, balance and name, separated by tabs.
            Assert.Contains(Ann + "\t100\tAnn", Accounts(world));
            Assert.Contains("[Bob sees] Этот сундук принимает только монеты.", world.Run("chest Bob Wood 5", "wait 5"));
            Assert.Contains("[Bob sees] Зачислено монет: 30. На счету: 30.", world.Run("chest Bob Wood 1 Coins 30", "wait 5"));
            // The coins left the chest while both Wood deposits stayed, as stacks of 5 and 1.
            Assert.Equal(new[] { "Wood 5", "Wood 1" }, world.Server.ChestInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack));
            Assert.Equal("<color=white>Счёт: кладите монеты. Покупки в окне F8</color>", world.Server.Sign.GetString(ZDOVars.s_text));
        }

        [Fact]
        public void AccountsLastAndADamagedFileIsLeftAlone()
        {
            using var world = new World();
            world.Run("join Ann " + Ann, "chest Ann Coins 70", "wait 5");
            world.Restart();
            Assert.Contains("Ann (@" + Ann + "): 70", world.Run("join Ann " + Ann, "admin Ann bank list"));
            // A balance that is not a number makes the file fail to load at the next restart.
            File.WriteAllText(Path.Combine(world.Config, "elralix.Bank", "Dedicated.accounts"), "Ann\tseventy\tAnn\n");
            world.Restart();
            Assert.Contains("Лавка: файл счетов повреждён", string.Join("\n", Output.Lines));
            world.Run("join Ann " + Ann, "chest Ann Coins 5", "wait 10");
            // With the file damaged, the 5 coins are not credited: the file keeps its text and the
            // coins stay in the chest.
            Assert.Equal("Ann\tseventy\tAnn\n", Accounts(world));
            Assert.Equal("Coins 5", world.Server.ChestInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack).Single());
        }

        [Fact]
        public void BankConsoleChangesAreSavedOrUndone()
        {
            using var world = new World();
            world.Run("join Ann " + Ann, "join Bob " + Bob, "chest Bob Coins 40", "wait 5");
            Assert.Contains("пополнено 50: Ann (@" + Ann + "), теперь на счету 50", world.Run("admin Ann bank add Ann 50"));
            Assert.Contains("списано 10: Bob (@" + Bob + "), теперь на счету 30", world.Run("admin Ann bank take @" + Bob + " 10"));
            // An id that is found neither among the accounts nor on the server still gets an
            // account, with an empty name.
            Assert.Contains("пополнено 5:  (@99), теперь на счету 5", world.Run("admin Ann bank add @99 5"));
            Assert.Contains(Bob + "\t30\tBob", Accounts(world));
            Assert.Contains("на счету Bob (@" + Bob + ") только 30, списание 999 не выполнено", world.Run("admin Ann bank take bob 999"));
            foreach (string bad in new[] { "add Ann", "add Ann -5", "add Ann +5", "add Ann 0", "take 5" })
                Assert.Contains("укажите игрока и положительную сумму", world.Run("admin Ann bank " + bad));
            Assert.Contains("игрока «Nobody» нет ни среди счетов, ни на сервере", world.Run("admin Ann bank add Nobody 5"));
            // A directory at the temporary file's path makes the save fail. The take of 20 must
            // then be undone both in memory and on disk, leaving 30.
            Directory.CreateDirectory(Path.Combine(world.Config, "elralix.Bank", "Dedicated.accounts.tmp"));
            Assert.Contains("счета не сохранены, операция отменена", world.Run("admin Ann bank take Bob 20"));
            Assert.Contains("Bob (@" + Bob + "): 30", world.Run("admin Ann bank list"));
            Assert.Contains(Bob + "\t30\tBob", Accounts(world));
        }

        [Fact]
        public void CommandFileLinesRunOnce()
        {
            using var world = new World();
            string file = Path.Combine(world.Config, "elralix.TameLab.commands");
            // Each non-empty line runs as a bank console command and is logged with its result.
            // The file is then deleted, so a later wait runs nothing again.
            File.WriteAllText(file, "add @" + Ann + " 15\n\nlist\n");
            string log = world.Run("wait 5");
            Assert.Contains("[Info   :Лавка] add @" + Ann + " 15 → пополнено 15:  (@" + Ann + "), теперь на счету 15", log);
            Assert.Contains("[Info   :Лавка] list → счетов 1, всего монет 15", log);
            Assert.False(File.Exists(file));
            Assert.DoesNotContain("Лавка] add", world.Run("wait 10"));
            Assert.Contains(Ann + "\t15\t", Accounts(world));
        }

        [Fact]
        public void ChestIsCountedOnlyClosedAndOnlyOnce()
        {
            using var world = new World();
            world.Run("join Ann " + Ann, "join Bob " + Bob, "chest Bob Wood 1");
            ZDO chest = world.Server.Chest;
            // While the chest is marked in use, Bob's Wood is not looked at; the refusal comes
            // only after it closes.
            chest.Set(ZDOVars.s_inUse, 1);
            Assert.DoesNotContain("sees", world.Run("wait 5"));
            chest.Set(ZDOVars.s_inUse, 0);
            Assert.Contains("[Bob sees] Этот сундук принимает только монеты.", world.Run("wait 5"));
            Assert.DoesNotContain("sees", world.Run("wait 10"));
            // After its own write the server owns the chest: the last depositor is credited, not another player.
            Assert.Contains("[Ann sees] Зачислено монет: 9.", world.Run("chest Ann Coins 9", "wait 5"));
            // Resetting ownership to the server before and after Bob's put hides Bob as the owner.
            // The 4 coins therefore go to Ann, the last credited depositor: 9 + 4 = 13.
            chest.SetOwner(ZDOMan.GetSessionID());
            world.Server.PutInChest("Bob", new[] { ("Coins", 4) });
            chest.SetOwner(ZDOMan.GetSessionID());
            Assert.Contains("[Ann sees] Зачислено монет: 4. На счету: 13.", world.Run("wait 5"));
        }
    }
}
