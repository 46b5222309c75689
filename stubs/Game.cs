// Stand-in for the game's world and network classes (global namespace, as the mod uses them): object
// data (ZDO), the object manager, the server and its peers, RPCs, the scene with its prefabs and live
// objects, zones, items and inventories. Plain: no sockets, no saving of the world.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        // The game's own GetStableHashCode uses a different algorithm, so a hash made here is not
        // the one the game gives for the same text.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
                hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");

    public static float DistanceXZ(Vector3 a, Vector3 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));
}

public readonly record struct Vector2i(int x, int y);

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0 && ID == 0;
    public override string ToString() => UserID.ToString(CultureInfo.InvariantCulture) + ":" + ID.ToString(CultureInfo.InvariantCulture);
}

public static class ZDOVars
{
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_overrideHoverName = "override_name".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
}

/// <summary>One world object's data: values by hashed key, place, owner and prefab.</summary>
public sealed class ZDO
{
    public enum ObjectType
    {
        Default,
    }

    private static uint s_revisions;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private int m_prefab;
    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;

    public ZDO(ZDOID uid, Vector3 position, int prefab, long owner)
    {
        m_uid = uid;
        m_position = position;
        m_prefab = prefab;
        m_owner = owner;
    }

    /// <summary>Grows with every change of a value; unique over the process.</summary>
    public uint DataRevision { get; private set; }

    public void Set(int key, object value)
    {
        m_values[key] = value;
        DataRevision = ++s_revisions;
    }

    public void Set(string key, object value) => Set(key.GetStableHashCode(), value);

    public bool Has(int key) => m_values.ContainsKey(key);

    /// <summary>
    /// All values share one dictionary and are converted on read, so a value stored as a float can
    /// be read back through GetInt; the game keeps each type apart, and there reading a key as
    /// another type gives the default.
    /// </summary>
    private T Get<T>(int key, T defaultValue) =>
        m_values.TryGetValue(key, out object v) && v != null ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;

    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0) => Get(key, defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public bool GetBool(int key, bool defaultValue = false) => Get(key, defaultValue);
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public string GetString(string key, string defaultValue = "") => GetString(key.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int key) => m_values.TryGetValue(key, out object v) ? v as byte[] : null;

    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
}

/// <summary>All world objects of the server.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    /// <summary>Objects known to be gone, with the time they went (ticks).</summary>
    private readonly Dictionary<ZDOID, long> m_deadZDOs = new Dictionary<ZDOID, long>();
    private uint m_nextUid;
    private const int PageSize = 64;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public IEnumerable<ZDO> Objects => m_objects.Values;
    public IReadOnlyDictionary<ZDOID, long> DeadZDOs => m_deadZDOs;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++m_nextUid), position, prefabHash, s_sessionID);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>Adds one page of the objects of a prefab a call; true once all are listed.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = m_objects.Values.Where(z => z.GetPrefab() == hash).ToList();
        zdos.AddRange(all.Skip(index * PageSize).Take(PageSize));
        index++;
        return index * PageSize >= all.Count;
    }

    /// <summary>The objects in the zones within the area round a zone.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        // distantSectorObjects is never filled and the distant area is ignored; the game also
        // lists objects marked Distant from the wider area there.
        foreach (ZDO zdo in m_objects.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= area.Area && Math.Abs(zone.y - sector.y) <= area.Area)
                sectorObjects.Add(zdo);
        }
    }

    /// <summary>
    /// Removes the object at once, with no owner check and no entry in DeadZDOs; in the game the
    /// owner's destroy is recorded and sent to the peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid) => m_objects.Remove(uid);

    /// <summary>Sends the object to the peers at once; the stand-in's clients read the same objects, so there is nothing to send.</summary>
    public void ForceSendZDO(ZDOID id) { }
}

public sealed class SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool includeAreaInDistant) => Area = area;

    public int Area { get; }
}

public sealed class ZoneSystem
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public ZoneSystem() => instance = this;

    public bool LocationsGenerated { get; set; }

    public void SetGlobalKey(string key) => m_globalKeys.Add(key);
    public bool GetGlobalKey(string key) => m_globalKeys.Contains(key);

    /// <summary>The 64 m zone a point lies in.</summary>
    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
}

public interface ISocket
{
    string GetHostName();
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public bool m_ready;

    public bool IsReady() => m_ready;
}

/// <summary>
/// One side of the game: the server, or a player's client that reaches the server through its
/// connection. The stand-in runs every side in one process, so a side keeps its own copy of the
/// plugin's static fields, swapped in while that side runs (as if each were its own process).
/// </summary>
public sealed class ZNet
{
    public static ZNet instance;
    private static double s_time;
    internal static FieldInfo[] s_sideFields = Array.Empty<FieldInfo>();
    private readonly bool m_server;
    private readonly string m_world;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    internal ZRpc m_serverRpc;
    private object[] m_statics;

    public ZNet(string world, bool server)
    {
        m_world = world;
        m_server = server;
    }

    public bool IsServer() => m_server;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZRpc GetServerRPC() => m_serverRpc;
    public string GetWorldName() => m_world;
    public double GetTimeSeconds() => s_time;
    public DateTime GetTime() => new DateTime(2026, 1, 1).AddSeconds(s_time);

    internal static void AdvanceTime(float dt) => s_time += dt;

    /// <summary>Runs the action on a side: that side's ZNet and its statics, then back.</summary>
    public static void Run(ZNet side, Action action)
    {
        ZNet before = instance;
        if (side == before || before == null)
        {
            action();
            return;
        }
        Swap(before, side);
        try { action(); }
        finally { Swap(side, before); }
    }

    private static void Swap(ZNet from, ZNet to)
    {
        from.m_statics = s_sideFields.Select(f => f.GetValue(null)).ToArray();
        if (to.m_statics != null)
            for (int i = 0; i < s_sideFields.Length; i++)
                s_sideFields[i].SetValue(null, to.m_statics[i]);
        instance = to;
    }
}

/// <summary>One end of a connection; what it invokes runs at the other end, on that end's side.</summary>
public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> m_functions = new Dictionary<string, Action<ZRpc, object[]>>();
    private ZRpc m_other;
    private ZNet m_side;

    public static (ZRpc, ZRpc) Connect(ZNet a, ZNet b)
    {
        var one = new ZRpc { m_side = a };
        var two = new ZRpc { m_side = b, m_other = one };
        one.m_other = two;
        return (one, two);
    }

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = (rpc, args) => f(rpc, (T)args[0]);

    public void Register<T1, T2>(string name, Action<ZRpc, T1, T2> f) => m_functions[name] = (rpc, args) => f(rpc, (T1)args[0], (T2)args[1]);

    public void Invoke(string method, params object[] parameters)
    {
        ZRpc to = m_other;
        if (to.m_functions.TryGetValue(method, out var f))
            ZNet.Run(to.m_side, () => f(to, parameters));
    }
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public ZRoutedRpc() => instance = this;

    /// <summary>Runs a routed call at a peer; "ShowMessage" (type, text) shows the text to that player.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Any method name other than ShowMessage does nothing here, and only the peers of the side
        // that is running are searched; the game delivers every routed call to the handler the
        // target registered.
        ZNetPeer peer = ZNet.instance?.GetPeers().Find(p => p.m_uid == targetPeerID);
        if (peer != null && methodName == "ShowMessage")
            Stubs.Output.Line($"[{peer.m_playerName} sees] {parameters[1]}");
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    public bool m_persistent = true;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    private ZDO m_zdo;

    private void Awake() => m_zdo = s_initZDO;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
}

/// <summary>The game's prefabs, and a live object for each world object of a creature prefab.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    private void Update()
    {
        foreach (var pair in m_instances.Where(p => ZDOMan.instance.GetZDO(p.Key) == null).ToList())
        {
            Destroy(pair.Value);
            m_instances.Remove(pair.Key);
        }
        foreach (ZDO zdo in ZDOMan.instance.Objects.ToList())
            FindInstance(zdo.m_uid);
    }

    /// <summary>The live object of a creature's ZDO, made when missing, placed where its ZDO is.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        // The game's FindInstance only looks up live objects; this one also creates a missing one,
        // and only for prefabs that have a Character.
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        GameObject prefab = zdo == null ? null : GetPrefab(zdo.GetPrefab());
        if (prefab?.GetComponent<Character>() == null)
            return null;
        if (!m_instances.TryGetValue(id, out GameObject go))
        {
            ZNetView.s_initZDO = zdo;
            m_instances[id] = go = Instantiate(prefab, zdo.GetPosition());
            ZNetView.s_initZDO = null;
        }
        go.transform.position = zdo.GetPosition();
        return go;
    }

    public IEnumerable<GameObject> Instances => m_instances.Values;

    public void Destroy(GameObject go)
    {
        // Only the ZDO is removed; the GameObject stays until the next Update clears instances
        // whose ZDO is gone, whereas the game destroys it at once.
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
            ZDOMan.instance.DestroyZDO(zdo);
    }
}

public sealed class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public ObjectDB() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public sealed class ItemData
    {
        public GameObject m_dropPrefab;
        public int m_stack;
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name, the background and the size are ignored, so the inventory has no limit and AddItem
    /// never refuses an item, unlike the game's grid.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void AddItem(GameObject prefab, int stack) => m_inventory.Add(new ItemDrop.ItemData { m_dropPrefab = prefab, m_stack = stack });

    public void Save(ZPackage pkg)
    {
        // Writes only a count, then a name and a stack per item, not the game's format, so
        // inventory data from the game cannot be loaded here.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            string name = pkg.ReadString();
            AddItem(ObjectDB.instance.GetItemPrefab(name), pkg.ReadInt());
        }
    }
}

public sealed class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}
