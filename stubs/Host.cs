// Stand-in for the game server program and BepInEx's loader: loads the plugins of an assembly as
// BepInEx does, loads a world as the game does (the Hall of Fame's bank chest and sign included),
// lets players join with a client side of their own, runs frames, and takes the server console's
// commands (the example's and the tests' way in).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Elralix.Admin;
using ElralixPath;
using HarmonyLib;
using UnityEngine;

namespace Stubs
{
    /// <summary>What the game shows: log lines, messages to players, admin replies, the F8 window.</summary>
    public static class Output
    {
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo;

        public static void Line(string text)
        {
            Lines.Add(text);
            if (Echo)
                Console.WriteLine(text);
        }
    }

    public sealed class GameServer : IDisposable
    {
        public const float FrameSeconds = 0.125f;
        public const string RoleKey = "elralix.PortalHall.role";
        /// <summary>Where the Portal Hall mod places the bank chest, by the Hall of Fame's west wall.</summary>
        public static readonly Vector3 ChestSpot = new Vector3(10805f, 0f, 300f);
        private static long s_nextPeer = 100;

        private readonly GameObject _manager;
        private readonly GameObject _scene;
        private readonly Dictionary<string, (ZNetPeer Peer, ZNet Side)> _players = new Dictionary<string, (ZNetPeer, ZNet)>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _guids = new List<string>();
        public readonly ZNet Net;
        public readonly ZDO Chest;
        public readonly ZDO Sign;

        public GameServer(string gameDir, Assembly plugins, string world = "Dedicated")
        {
            Paths.ConfigPath = Path.Combine(Path.GetFullPath(gameDir), "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // BepInEx: every plugin class of the assembly on one manager object; Awake runs now.
            Type[] types = plugins.GetTypes();
            ZNet.s_sideFields = types.Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(f => !f.IsInitOnly && !f.IsLiteral).ToArray();
            _manager = new GameObject("BepInEx_Manager");
            // BepInEx's chainloader orders plugins by their BepInDependency attributes and skips
            // classes that lack a BepInPlugin attribute. This stub adds every BaseUnityPlugin
            // subclass in the order GetTypes gives them, and a class without the attribute makes
            // reading GUID throw a NullReferenceException instead of being skipped.
            foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))))
            {
                _guids.Add(type.GetCustomAttribute<BepInPlugin>().GUID);
                _manager.AddComponent(type);
            }
            // The game: a dedicated server's world.
            Net = ZNet.instance = new ZNet(world, true);
            new ZDOMan(1L);
            new ZoneSystem { LocationsGenerated = true };
            new ZRoutedRpc();
            var db = new ObjectDB();
            db.m_items.Add(Prefab("Coins", typeof(ItemDrop)));
            db.m_items.Add(Prefab("Wood", typeof(ItemDrop)));
            _scene = new GameObject("_NetScene");
            _scene.SetActive(false);
            var scene = _scene.AddComponent<ZNetScene>();
            GameObject wolf = CreaturePrefab("Wolf", 80f, "");
            wolf.AddComponent<Tameable>();
            scene.m_prefabs.AddRange(new[]
            {
                Prefab("Player", typeof(ZNetView), typeof(Player)), wolf,
                CreaturePrefab("GoblinBrute", 800f, ""), CreaturePrefab("SeekerBrute", 1000f, ""),
                CreaturePrefab("Bat", 10f, ""), CreaturePrefab("Volture", 150f, ""),
                CreaturePrefab("GoblinBruteBros_nochest", 1200f, "defeated_goblinbrutebros", "Coins"),
                CreaturePrefab("Fenring_Cultist_Hildir_nochest", 1500f, "defeated_fenringcultist", "Coins"),
                Prefab("piece_chest_wood", typeof(ZNetView), typeof(Container)), Prefab("sign", typeof(ZNetView)),
            });
            _scene.SetActive(true);
            // What the Portal Hall mod places in the Hall of Fame.
            Chest = Place("piece_chest_wood", ChestSpot, "bank.chest");
            Sign = Place("sign", ChestSpot + new Vector3(0f, 1f, 2f), "bank.sign");
            Wait(FrameSeconds);
        }

        private static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            foreach (Type type in components)
                go.AddComponent(type);
            return go;
        }

        private static GameObject CreaturePrefab(string name, float health, string defeatKey, params string[] drops)
        {
            GameObject go = Prefab(name, typeof(ZNetView), typeof(Character), typeof(MonsterAI));
            var character = go.GetComponent<Character>();
            character.m_name = name;
            character.m_health = health;
            character.m_boss = defeatKey != "";
            character.m_defeatSetGlobalKey = defeatKey;
            if (drops.Length > 0)
                go.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
            return go;
        }

        private static ZDO Place(string prefab, Vector3 at, string role)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            zdo.Set(RoleKey, role);
            return zdo;
        }

        /// <summary>Runs frames for that long: the world time and Time.time advance.</summary>
        public void Wait(float seconds)
        {
            for (int i = (int)Math.Round(seconds / FrameSeconds); i > 0; i--)
            {
                ZNet.AdvanceTime(FrameSeconds);
                PlayerLoop.Frame(FrameSeconds);
            }
        }

        public ZNetPeer Peer(string name) => _players.TryGetValue(name, out var p) ? p.Peer : throw new ArgumentException("no player " + name);

        public ZDO CharacterOf(string name) => ZDOMan.instance.GetZDO(Peer(name).m_characterID);

        /// <summary>A player joins: a character in the world, a peer on the server, a client side of its own.</summary>
        public ZNetPeer Join(string name, string id, float x, float z)
        {
            long uid = ++s_nextPeer;
            ZDO character = ZDOMan.instance.CreateNewZDO(new Vector3(x, 0f, z), "Player".GetStableHashCode());
            character.Set(ZDOVars.s_playerName, name);
            character.Set(ZDOVars.s_playerID, uid * 1000L + 7L);
            var client = new ZNet(Net.GetWorldName(), false);
            var (serverEnd, clientEnd) = ZRpc.Connect(Net, client);
            client.m_serverRpc = clientEnd;
            var peer = new ZNetPeer { m_rpc = serverEnd, m_socket = new Socket(id), m_uid = uid, m_playerName = name, m_characterID = character.m_uid, m_ready = true };
            Net.GetPeers().Add(peer);
            _players[name] = (peer, client);
            ZNetScene.instance.FindInstance(character.m_uid);
            return peer;
        }

        private sealed class Socket : ISocket
        {
            private readonly string _host;
            public Socket(string host) => _host = host;
            public string GetHostName() => _host;
        }

        /// <summary>A frame of the player's client, then its F8 window drawn; a label presses that button first.</summary>
        public string Tab(string name, string press = null)
        {
            string text = null;
            ZNet.Run(_players[name].Side, () =>
            {
                foreach (Component plugin in _manager.m_components.OfType<BaseUnityPlugin>())
                    PlayerLoop.Call(plugin, "Update");
                text = PathTabs.Draw();
                if (press != null)
                    text = PathTabs.Press(press) ? PathTabs.Draw() : "no button " + press + "\n" + text;
            });
            return text;
        }

        /// <summary>A player puts items into the bank chest: opens it (and so owns it), adds them, closes it.</summary>
        public void PutInChest(string name, IEnumerable<(string Item, int Count)> items)
        {
            Chest.SetOwner(Peer(name).m_uid);
            Chest.Set(ZDOVars.s_inUse, 1);
            Inventory inventory = ChestInventory();
            foreach (var (item, count) in items)
                inventory.AddItem(ObjectDB.instance.GetItemPrefab(item) ?? throw new ArgumentException("no item " + item), count);
            var pkg = new ZPackage();
            inventory.Save(pkg);
            Chest.Set(ZDOVars.s_items, pkg.GetArray());
            Chest.Set(ZDOVars.s_inUse, 0);
        }

        public Inventory ChestInventory()
        {
            var inventory = new Inventory("chest", null, 5, 2);
            byte[] data = Chest.GetByteArray(ZDOVars.s_items);
            if (data != null)
                inventory.Load(new ZPackage(data));
            return inventory;
        }

        public static ZDO Find(string uid)
        {
            string[] parts = uid.Split(':');
            return ZDOMan.instance.GetZDO(new ZDOID(long.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture)))
                ?? throw new ArgumentException("no object " + uid);
        }

        public static Character Creature(string uid) =>
            ZNetScene.instance.FindInstance(Find(uid).m_uid)?.GetComponent<Character>() ?? throw new ArgumentException(uid + " is not a creature");

        public static string Look(string uid)
        {
            Character c = Creature(uid);
            ZDO zdo = Find(uid);
            string name = c.GetComponent<Tameable>()?.GetName() ?? c.m_name;
            return FormattableString.Invariant($"{uid} {Utils.GetPrefabName(c.gameObject)} «{name}» tamed={c.IsTamed()} level={c.GetLevel()} health={c.GetHealth():0.#}/{c.GetMaxHealth():0.#} at {zdo.GetPosition()} boss={c.IsBoss()} follows={zdo.GetString(ZDOVars.s_follow)}");
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        /// <summary>One line of the server console; what it does shows in Output.</summary>
        public void Execute(string line)
        {
            Output.Line("> " + line);
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0)
                return;
            try
            {
                switch (w[0])
                {
                    case "join":
                        ZNetPeer peer = Join(w[1], w[2], w.Length > 4 ? Number(w[3]) : ChestSpot.x + 3f, w.Length > 4 ? Number(w[4]) : ChestSpot.z);
                        Output.Line($"{w[1]} joined as @{w[2]}, character {peer.m_characterID}");
                        break;
                    case "go":
                        CharacterOf(w[1]).SetPosition(new Vector3(Number(w[2]), 0f, Number(w[3])));
                        ZNetScene.instance.FindInstance(Peer(w[1]).m_characterID);
                        Output.Line($"{w[1]} is at {CharacterOf(w[1]).GetPosition()}");
                        break;
                    case "admin":
                        AdminChannel.Send(string.Join(" ", w.Skip(2)), w[1], Peer(w[1]).m_socket.GetHostName());
                        Wait(FrameSeconds);
                        break;
                    case "chest":
                        var items = new List<(string, int)>();
                        for (int i = 2; i + 1 < w.Length; i += 2)
                            items.Add((w[i], int.Parse(w[i + 1], CultureInfo.InvariantCulture)));
                        PutInChest(w[1], items);
                        Output.Line("bank chest holds: " + string.Join(", ", ChestInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " " + i.m_stack)));
                        break;
                    case "tab":
                        Output.Line(Tab(w[1]));
                        break;
                    case "press":
                        Output.Line(Tab(w[1], string.Join(" ", w.Skip(2))));
                        break;
                    case "send":
                        ZNet.Run(_players[w[1]].Side, () => ZNet.instance.GetServerRPC().Invoke(w[2], w.Skip(3).Concat(new[] { "", "" }).Take(2).ToArray<object>()));
                        break;
                    case "wait":
                        Wait(Number(w[1]));
                        break;
                    case "wild":
                        if (ZNetScene.instance.GetPrefab(w[1])?.GetComponent<Character>() == null)
                            throw new ArgumentException("no creature prefab " + w[1]);
                        ZDO wild = ZDOMan.instance.CreateNewZDO(new Vector3(Number(w[2]), 0f, Number(w[3])), w[1].GetStableHashCode());
                        if (w.Length > 4)
                            wild.Set(ZDOVars.s_overrideHoverName, string.Join(" ", w.Skip(4)));
                        Output.Line(Look(wild.m_uid.ToString()));
                        break;
                    case "look":
                        Output.Line(Look(w[1]));
                        break;
                    case "hurt":
                        Character hurt = Creature(w[1]);
                        hurt.Damage(Number(w[2]));
                        if (!hurt.IsDead())
                            Output.Line(Look(w[1]));
                        break;
                    case "heal":
                        Creature(w[1]).Heal(Number(w[2]));
                        Output.Line(Look(w[1]));
                        break;
                    case "feed":
                        (Creature(w[1]).GetComponent<Tameable>() ?? throw new ArgumentException(w[1] + " does not eat")).Feed();
                        Output.Line(w[1] + " ate");
                        break;
                    case "tame":
                        Creature(w[1]).GetComponent<Tameable>()?.Tame();
                        Output.Line(Look(w[1]));
                        break;
                    case "kill":
                        Creature(w[1]).Damage(float.MaxValue);
                        break;
                    default:
                        Output.Line("commands: join go admin chest tab press send wait wild look hurt heal feed tame kill");
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException)
            {
                Output.Line("error: " + e.Message);
            }
        }

        /// <summary>The game closes: its objects go and the plugins' patches are undone.</summary>
        public void Dispose()
        {
            foreach (GameObject go in ZNetScene.instance.Instances.Concat(new[] { _scene, _manager }).ToList())
                UnityEngine.Object.Destroy(go);
            foreach (string guid in _guids)
                new Harmony(guid).UnpatchAll(guid);
            ZNet.instance = null;
        }
    }
}
