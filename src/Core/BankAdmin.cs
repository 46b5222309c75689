/*
 * Handles administrator console lines for coin balances: Handle parses a line and sends it to
 * help, a ranked listing, or a deposit or withdrawal. A change first finds its target by @ID, then
 * by a stored account name, then among connected players. It then changes the in-memory accounts
 * and asks the host to save them. When saving fails, the opposite operation is applied in memory
 * and the reply reports the cancellation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Admin;
using Elralix.Bank;

namespace TameLab.Core {
    /// <summary>Administrator commands of the bank module: balances outlive their holders, so they take identifiers, and a change survives a restart only when the file is written before it is acknowledged.</summary>
    public static class BankAdmin {
        /// <summary>Command verbs of the module.</summary>
        public static readonly string[] Verbs = new[] { "help", "list", "add", "take" };

        const string Help =
            "list — балансы всех игроков\n" +
            "add <игрок|@ID> <сумма> — пополнить счёт\n" +
            "take <игрок|@ID> <сумма> — списать со счёта";

        /// <summary>Runs one console line, mutating the accounts and persisting them before acknowledging.</summary>
        public static string Handle(string line, CoinAccounts accounts, IBankHost host) {
            AdminCommand command = AdminCommand.Parse(line);
            switch (command.Verb) {
                case "help":
                    return Help;
                case "list":
                    return List(accounts);
                case "add":
                case "take":
                    return Change(command, accounts, host);
                default:
                    return AdminProtocol.Unknown(command.Verb, Verbs);
            }
        }

        /// <summary>
        /// Lists accounts richest first, under a header giving the account count and the total
        /// coins across all accounts.
        /// </summary>
        static string List(CoinAccounts accounts) {
            if (accounts.Players.Count == 0)
                return "счетов пока нет";
            var ranked = accounts.Players.OrderByDescending(p => p.Value.Coins)
                .Select(p => $"{p.Value.Name} (@{p.Key}): {p.Value.Coins}");
            return $"счетов {accounts.Players.Count}, всего монет {accounts.Players.Values.Sum(p => p.Coins)}\n" + string.Join("\n", ranked);
        }

        static string Change(AdminCommand command, CoinAccounts accounts, IBankHost host) {
            bool pay = command.Verb == "add";
            // The amount is the last argument. NumberStyles.None rejects signs and spaces, and
            // zero is refused, so "take @7 -5" gets the usage reply, while "add Old Bjorn 500"
            // gives the amount 500.
            if (command.Args.Count < 2 || !long.TryParse(command.Args[command.Args.Count - 1], NumberStyles.None, CultureInfo.InvariantCulture, out long amount) || amount <= 0)
                return $"укажите игрока и положительную сумму: {command.Verb} <игрок|@ID> <сумма>";
            // All words before the amount form the player, so names with spaces work; in that
            // example the player is "Old Bjorn".
            string who = string.Join(" ", command.Args.Take(command.Args.Count - 1));
            if (!Resolve(who, accounts, host, out var id, out var name))
                return $"игрока «{who}» нет ни среди счетов, ни на сервере; для отключённого укажите @ID";
            if (pay)
                accounts.Deposit(id, name, amount);
            else if (!accounts.TrySpend(id, amount))
                return $"на счету {name} (@{id}) только {accounts.Balance(id)}, списание {amount} не выполнено";
            // Saving is reached only after the change succeeded, so a refused take never writes
            // the file.
            if (!host.Save()) {
                // The change is not written, so the running copy must not claim it either: otherwise the file and the running balance disagree until restart.
                if (pay)
                    accounts.TrySpend(id, amount);
                else
                    accounts.Deposit(id, name, amount);
                return "счета не сохранены, операция отменена; см. журнал";
            }
            return $"{(pay ? "пополнено" : "списано")} {amount}: {name} (@{id}), теперь на счету {accounts.Balance(id)}";
        }

        static bool Resolve(string who, CoinAccounts accounts, IBankHost host, out string id, out string name) {
            // An @ID resolves even without an existing account, with an empty name, so players who
            // are offline or have no account yet can still be credited.
            if (AdminCommand.TryId(who, out id)) {
                name = accounts.Players.TryGetValue(id, out CoinAccount known) ? known.Name : "";
                return true;
            }
            // A stored name matches regardless of case; if names are duplicated, the first key
            // found wins.
            string match = accounts.Players.Keys.FirstOrDefault(k => string.Equals(accounts.Players[k].Name, who, StringComparison.OrdinalIgnoreCase));
            if (match != null) {
                id = match;
                name = accounts.Players[match].Name;
                return true;
            }
            // Connected players are searched only when no account matches; false means the player
            // could not be resolved.
            return host.FindOnline(who, out id, out name);
        }
    }
}
