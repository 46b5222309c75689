// Stand-in for the maker's sibling libraries (admin console channel, coin accounts, the F8 window),
// written from the mod's calls: small, doing their real work.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Stubs;

namespace Elralix.Admin
{
    /// <summary>One console line: the verb and the words after it.</summary>
    public sealed class AdminCommand
    {
        private AdminCommand(string verb, IReadOnlyList<string> args)
        {
            Verb = verb;
            Args = args;
        }

        public string Verb { get; }
        public IReadOnlyList<string> Args { get; }

        public static AdminCommand Parse(string line)
        {
            string[] words = (line ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return new AdminCommand(words.Length > 0 ? words[0] : "", words.Skip(1).ToArray());
        }

        /// <summary>True for "@ID" with a non-empty ID; gives the ID without "@".</summary>
        public static bool TryId(string text, out string id)
        {
            string t = (text ?? "").Trim();
            id = t.StartsWith("@", StringComparison.Ordinal) ? t.Substring(1) : "";
            return id != "";
        }
    }

    public static class AdminProtocol
    {
        public static string Unknown(string verb, IEnumerable<string> verbs) =>
            $"неизвестная команда «{verb}»; команды: {string.Join(", ", verbs)}";
    }

    /// <summary>Rows of tab-separated fields for an admin window; a field's tabs, line breaks and backslashes are escaped.</summary>
    public static class AdminUi
    {
        public static string Row(params object[] fields) => string.Join("\t", fields.Select(f =>
            (Convert.ToString(f, CultureInfo.InvariantCulture) ?? "")
            .Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r")));

        public static string Text(IEnumerable<string> rows) => string.Join("\n", rows);
    }

    /// <summary>The server's admin console channel: "module verb args" lines from admins go to the module's handler, the reply back to the admin.</summary>
    public static class AdminChannel
    {
        private sealed class Module
        {
            public string[] Verbs;
            public Func<string, string, string, string> Handler;
            public ManualLogSource Log;
        }

        private static readonly Dictionary<string, Module> Modules = new Dictionary<string, Module>(StringComparer.OrdinalIgnoreCase);
        private static readonly Queue<(string Line, string Admin, string AdminId)> Pending = new Queue<(string, string, string)>();

        public static void Register(string module, string[] verbs, Func<string, string, string, string> handler, ManualLogSource log) =>
            Modules[module] = new Module { Verbs = verbs, Handler = handler, Log = log };

        /// <summary>A line typed into the admin console by an admin; it reaches the server's channel.</summary>
        public static void Send(string line, string admin, string adminId) => Pending.Enqueue((line, admin, adminId));

        /// <summary>On the server, delivers the lines that reached the channel and hands each reply back to its admin.</summary>
        public static void Tick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            while (Pending.Count > 0)
            {
                var (line, admin, adminId) = Pending.Dequeue();
                string text = (line ?? "").Trim();
                int space = text.IndexOf(' ');
                string name = space < 0 ? text : text.Substring(0, space);
                string reply;
                if (!Modules.TryGetValue(name, out Module module))
                    reply = $"модуля «{name}» нет; модули: " + string.Join(", ", Modules.Select(m => $"{m.Key} ({string.Join(", ", m.Value.Verbs)})"));
                else
                {
                    try { reply = module.Handler(space < 0 ? "" : text.Substring(space + 1), admin, adminId); }
                    catch (Exception e)
                    {
                        module.Log.LogError(name + ": " + e);
                        reply = "ошибка: " + e.Message;
                    }
                }
                Output.Line($"[{admin} ← {name}] {reply}");
            }
        }

        /// <summary>The command file of a plugin: &lt;config&gt;/&lt;guid&gt;.commands; each line runs once, with no admin id, and the file is removed.</summary>
        public static void CheckFile(string guid, string label, Func<string, string, string, string> handler)
        {
            string path = Path.Combine(Paths.ConfigPath, guid + ".commands");
            if (!File.Exists(path))
                return;
            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            var log = new ManualLogSource(label);
            foreach (string line in lines.Where(l => l.Trim() != ""))
                log.LogInfo($"{line.Trim()} → {handler(line.Trim(), label, "")}");
        }
    }
}

namespace Elralix.Bank
{
    public sealed class CoinAccount
    {
        public string Name = "";
        public long Coins;
    }

    /// <summary>Players' coin balances by id, and their text form: a line "id TAB coins TAB name" each.</summary>
    public sealed class CoinAccounts
    {
        public Dictionary<string, CoinAccount> Players { get; } = new Dictionary<string, CoinAccount>();

        /// <summary>Adds coins; a non-empty name renames the account.</summary>
        public void Deposit(string id, string name, long amount)
        {
            if (!Players.TryGetValue(id, out CoinAccount account))
                Players[id] = account = new CoinAccount();
            if (!string.IsNullOrEmpty(name))
                account.Name = name;
            account.Coins += amount;
        }

        public bool TrySpend(string id, long amount)
        {
            if (!Players.TryGetValue(id, out CoinAccount account) || account.Coins < amount)
                return false;
            account.Coins -= amount;
            return true;
        }

        public long Balance(string id) => Players.TryGetValue(id, out CoinAccount account) ? account.Coins : 0;

        public string Serialize() => string.Concat(Players.Select(p =>
            p.Key + "\t" + p.Value.Coins.ToString(CultureInfo.InvariantCulture) + "\t" + p.Value.Name + "\n"));

        public static CoinAccounts Parse(string text)
        {
            var accounts = new CoinAccounts();
            int number = 0;
            foreach (string line in (text ?? "").Split('\n'))
            {
                number++;
                if (line.Trim() == "")
                    continue;
                string[] fields = line.TrimEnd('\r').Split(new[] { '\t' }, 3);
                if (fields.Length != 3 || fields[0] == "" || accounts.Players.ContainsKey(fields[0]) ||
                    !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out long coins))
                    throw new FormatException("строка " + number);
                accounts.Players[fields[0]] = new CoinAccount { Name = fields[2], Coins = coins };
            }
            return accounts;
        }
    }
}

namespace ElralixPath
{
    /// <summary>The F8 window. The stand-in draws its tabs as text and keeps the buttons of the last draw to press.</summary>
    public static class PathTabs
    {
        private static readonly Dictionary<string, Action> Tabs = new Dictionary<string, Action>();
        private static readonly List<(string Label, Action Action)> Buttons = new List<(string, Action)>();
        private static List<string> _lines;
        private static bool _dirty;

        public static void Register(string title, Action draw) => Tabs[title] = draw;
        public static void Header(string text) => _lines?.Add("== " + text + " ==");
        public static void Line(string text) => _lines?.Add(text);

        public static void Button(string label, Action action)
        {
            _lines?.Add("[" + label + "]");
            Buttons.Add((label, action));
        }

        public static void Refresh() => _dirty = true;

        /// <summary>Draws every tab; a tab that asks for a redraw while drawing is drawn again.</summary>
        public static string Draw()
        {
            for (int pass = 0; pass < 3; pass++)
            {
                _dirty = false;
                _lines = new List<string>();
                Buttons.Clear();
                foreach (var tab in Tabs)
                {
                    _lines.Add("--- F8: " + tab.Key + " ---");
                    tab.Value();
                }
                if (!_dirty)
                    break;
            }
            string text = string.Join("\n", _lines);
            _lines = null;
            return text;
        }

        /// <summary>Presses the first button of the last draw whose label begins so; false when there is none.</summary>
        public static bool Press(string label)
        {
            var button = Buttons.FirstOrDefault(b => b.Label.StartsWith(label, StringComparison.OrdinalIgnoreCase));
            button.Action?.Invoke();
            return button.Action != null;
        }
    }
}
