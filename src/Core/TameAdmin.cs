using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Elralix.Admin;

namespace TameLab.Core {
    /// <summary>The verbs and replies of the tame module's administrator console: plain strings; the game implements <see cref="ITameHost"/> and the consoles call <see cref="Handle"/>.</summary>
    public static class TameAdmin {
        /// <summary>The command's module id on the wire.</summary>
        public const string Module = "tame";

        /// <summary>The most creatures one spawn command creates.</summary>
        public const int MaxCount = 10;

        /// <summary>Command verbs of the module, in their console spelling.</summary>
        public static readonly string[] Verbs = new[] { "help", "status", "ui", "list", "spawn", "remove", "set" };

        const string Help =
            "status — сколько ручных существ и главные настройки\n" +
            "list — все ручные существа наших видов: вид, звёзды, хозяин, место, здоровье\n" +
            "spawn <вид> <звёзды 0-2> [сколько 1-10] [игрок|@ID] — создать ручных рядом с игроком (без игрока — рядом с вами); засчитываются в предел игрока\n" +
            "remove <id> — убрать существо (id из list), без добычи\n" +
            "set <Раздел.Ключ> <значение> — изменить настройку мода (сохраняется в cfg и сразу уходит клиентам)";

        /// <summary>Runs one console line against the host and returns the console's reply.</summary>
        public static string Handle(string line, string adminId, ITameHost host) {
            AdminCommand command = AdminCommand.Parse(line);
            switch (command.Verb) {
                case "help":
                    return Help;
                case "status":
                    return Status(host);
                case "ui":
                    return Ui(host);
                case "list":
                    return List(host.Pets());
                case "spawn":
                    return Spawn(command, adminId, host);
                case "remove":
                    return Remove(command, host);
                case "set":
                    return Set(command, host);
                default:
                    return AdminProtocol.Unknown(command.Verb, Verbs);
            }
        }

        /// <summary>Name of a sold good for the console: the prefab is the wire identity, the name is what administrators read.</summary>
        public static string KindName(string prefab) => StableRules.GoodOf(prefab)?.Name ?? prefab;

        /// <summary>The spoken form of a level: star count, which is the level minus one.</summary>
        public static string Stars(int level) => level > 1 ? "★" + (level - 1).ToString(CultureInfo.InvariantCulture) : "без звёзд";

        static string Status(ITameHost host) {
            var pets = host.Pets();
            string bred = string.Join(", ", StableRules.Goods.Select(g => $"{g.Name} {pets.Count(p => p.Prefab == g.Prefab)}"));
            // Only settings whose keys start with "Pet." or "Stable.Max" appear in the summary.
            string options = string.Join(", ", host.Options().Where(o => o.Key.StartsWith("Pet.", StringComparison.Ordinal) || o.Key.StartsWith("Stable.Max", StringComparison.Ordinal)).Select(o => $"{o.Key} = {o.Value}"));
            // An empty owner id counts as ownerless.
            return $"ручных существ {pets.Count}: {bred}; без хозяина {pets.Count(p => p.OwnerId == "")}. {options}";
        }

        /// <summary>The window's rows: every kind with its current limit, every editable setting with its allowed values, and every existing creature ordered by owner name so a streamed replacement lands in the same place instead of jumping.</summary>
        public static string Ui(ITameHost host) {
            var rows = new List<string>();
            foreach (var g in StableRules.Goods)
                rows.Add(AdminUi.Row("kind", g.Prefab, g.Name, g.Sold, host.Limit(g.Group)));
            foreach (var o in host.Options())
                rows.Add(AdminUi.Row("opt", o.Key, o.Value, o.Allowed, o.Description));
            foreach (var p in Ordered(host.Pets()))
                rows.Add(AdminUi.Row("pet", p.Uid, p.Prefab, p.Level, p.OwnerId, p.OwnerName, Math.Round(p.X), Math.Round(p.Z), Math.Round(p.Health), Math.Round(p.MaxHealth)));
            return AdminUi.Text(rows);
        }

        /// <summary>Owner first, then prefab, then level from highest, so one list never reshuffles between its entries.</summary>
        static IEnumerable<PetInfo> Ordered(IEnumerable<PetInfo> pets)
            => pets.OrderBy(p => p.OwnerName, StringComparer.OrdinalIgnoreCase).ThenBy(p => p.Prefab, StringComparer.Ordinal).ThenByDescending(p => p.Level);

        /// <summary>One creature labelled for the console: what it is, with which stars, whose, where, and how hurt it is.</summary>
        public static string Describe(PetInfo p) {
            // Shows the owner name when known, else the @identifier, and "без хозяина" for an
            // empty id.
            string owner = p.OwnerId == "" ? "без хозяина" : p.OwnerName != "" ? p.OwnerName : "@" + p.OwnerId;
            // A negative value in either field reads as full health.
            string health = p.Health < 0 || p.MaxHealth < 0 ? "здоровье полное" : $"здоровье {Math.Round(p.Health)}/{Math.Round(p.MaxHealth)}";
            return $"{KindName(p.Prefab)} {Stars(p.Level)} — {owner}, {health}, у {Math.Round(p.X)} {Math.Round(p.Z)}";
        }

        static string List(IReadOnlyList<PetInfo> pets) {
            if (pets.Count == 0)
                return "ручных существ наших видов нет";
            return $"ручных существ {pets.Count}:\n" + string.Join("\n", Ordered(pets).Select(p => $"{Describe(p)}   (id {p.Uid})"));
        }

        /// <summary>Parses "spawn <вид> <звёзды> [сколько] [игрок]": the good, the tier, the count and the player the words after mean.</summary>
        public static bool TryParseSpawn(AdminCommand command, out Good good, out int tier, out int count, out string who, out string error) {
            good = null;
            tier = 0;
            count = 1;
            who = "";
            error = null;
            if (command.Args.Count < 2) {
                error = "укажите вид и звёзды: spawn <вид> <звёзды 0-2> [сколько] [игрок|@ID]; виды: " + string.Join(", ", StableRules.Goods.Select(g => g.Prefab));
                return false;
            }
            good = StableRules.Find(command.Args[0]);
            if (good == null) {
                error = $"вида «{command.Args[0]}» нет; виды: " + string.Join(", ", StableRules.Goods.Select(g => g.Prefab));
                return false;
            }
            // NumberStyles.None already rules out negatives, so only the upper bound needs
            // checking.
            if (!int.TryParse(command.Args[1], NumberStyles.None, CultureInfo.InvariantCulture, out tier) || tier >= StableRules.Tiers) {
                error = $"звёзды — число от 0 до {StableRules.Tiers - 1}";
                return false;
            }
            int from = 2;
            // The third word counts only when it parses as a number; otherwise it starts the
            // player name, so a player named by digits must be given as @ID.
            if (command.Args.Count > 2 && int.TryParse(command.Args[2], NumberStyles.None, CultureInfo.InvariantCulture, out int number)) {
                if (number < 1 || number > MaxCount) {
                    error = $"сколько — от 1 до {MaxCount}";
                    return false;
                }
                count = number;
                from = 3;
            }
            // What remains becomes the player text; it may be empty, which FindTarget receives as
            // is.
            who = string.Join(" ", command.Args.Skip(from));
            return true;
        }

        /// <summary>Why a count cannot be added to a player already holding this many, or null when it can: the kinds share the limit of their group.</summary>
        public static string CheckLimit(Good good, int count, int owned, int limit, string name) {
            // An owner already over the limit gets zero room, not a negative one.
            int room = Math.Max(0, limit - owned);
            if (count <= room)
                return null;
            // Brute and soldier share the Shop group, so the message says they count together.
            string what = good.Group == LimitGroup.Bats ? "летучих мышей"
                : good.Group == LimitGroup.Voltures ? "стервулканников"
                : good.Group == LimitGroup.Bosses ? "мини-боссов" : "купленных существ (брут и искатель-солдат вместе)";
            return $"у {name} уже {owned} {what} при пределе {limit}: можно создать ещё {room}";
        }

        static string Spawn(AdminCommand command, string adminId, ITameHost host) {
            if (!TryParseSpawn(command, out Good good, out int tier, out int count, out string who, out string failure))
                return failure;
            if (!host.FindTarget(who, adminId, out var owner, out var name, out failure))
                return failure;
            // The limit is shared per group rather than per prefab.
            int owned = host.Pets().Count(p => p.OwnerId == owner && StableRules.GoodOf(p.Prefab)?.Group == good.Group);
            if (CheckLimit(good, count, owned, host.Limit(good.Group), name) is string refusal)
                return refusal;
            if (!host.Spawn(good, StableRules.Level(tier), count, owner, name, out failure))
                return "не создано: " + failure;
            // The limit is read again after the spawn.
            return $"создано: {good.Name} {StableRules.Stars(tier)} ×{count} для {name} (@{owner}); теперь у него {owned + count} из {host.Limit(good.Group)}";
        }

        static string Remove(AdminCommand command, ITameHost host) {
            if (command.Args.Count != 1)
                return "укажите id существа из list: remove <id>";
            if (!host.Remove(command.Args[0], out var what))
                return what;
            return "убрано: " + what;
        }

        static string Set(AdminCommand command, ITameHost host) {
            if (command.Args.Count < 2)
                return "укажите настройку и значение: set <Раздел.Ключ> <значение>; настройки: " + string.Join(", ", host.Options().Select(o => o.Key));
            string key = command.Args[0];
            var option = host.Options().FirstOrDefault(o => string.Equals(o.Key, key, StringComparison.OrdinalIgnoreCase));
            if (option == null)
                return $"настройки «{key}» нет; настройки: " + string.Join(", ", host.Options().Select(o => o.Key));
            string value = string.Join(" ", command.Args.Skip(1));
            // The value is captured before Set because Options reflects the change afterwards.
            var canonical = option.Value;
            if (host.Set(option.Key, value) is string failure)
                return $"{option.Key} не изменена: {failure}";
            // The value shown is read back from Options, so the reply shows how the host stored it
            // rather than the raw input.
            string after = host.Options().First(o => o.Key == option.Key).Value;
            return $"{option.Key}: {canonical} → {after}";
        }
    }

    /// <summary>What the bank console needs from the game: finding connected players and writing the balances file.</summary>
    public interface IBankHost {
        /// <summary>Connected player by name; gives the identifier and the shown name.</summary>
        bool FindOnline(string name, out string id, out string shownName);

        /// <summary>Writes the balances file; false when it was not written, in which case the caller undoes the change.</summary>
        bool Save();
    }

    /// <summary>Group whose limit a good counts against</summary>
    public enum LimitGroup {
        Shop,
        Bats,
        Bosses,
        Voltures,
    }

    /// <summary>What the tame console needs from the game.</summary>
    public interface ITameHost {
        /// <summary>The companions of this module's kinds in the world.</summary>
        IReadOnlyList<PetInfo> Pets();

        /// <summary>The player a spawn is meant for, by name or identifier; false with the reason when none is found.</summary>
        bool FindTarget(string who, string adminId, out string id, out string name, out string error);

        /// <summary>The maximum a group allows a player to own.</summary>
        int Limit(LimitGroup group);

        /// <summary>Creates one or more companions of a kind at <paramref name="level"/> for the given owner.</summary>
        bool Spawn(Good good, int level, int count, string ownerId, string ownerName, out string error);

        /// <summary>Removes one companion by its identifier from the world, without drop.</summary>
        bool Remove(string uid, out string what);

        /// <summary>The editable settings of this module with their current values and allowed values.</summary>
        IReadOnlyList<OptionInfo> Options();

        /// <summary>Sets a setting by its name; null when the change took effect, otherwise the reason it was refused.</summary>
        string Set(string key, string value);
    }
}
