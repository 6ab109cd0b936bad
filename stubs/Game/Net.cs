// Stand-in for the game: its network layer in one process that is server and client at once — ZDOs as a real
// key-value store, net views and routed RPCs that call their handlers at once, the prefab registry (ZNetScene).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType : sbyte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    // Bumped on every change, so readers can tell that something changed since they last looked.
    public uint DataRevision { get; set; }
    private readonly Dictionary<int, object> m_values = new();
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner = ZNet.LocalPeerID;

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;
    public bool IsOwner() => m_owner == ZNet.LocalPeerID;
    public void SetOwner(long uid) { m_owner = uid; DataRevision++; }
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { m_prefab = prefab; DataRevision++; }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position != pos) { m_position = pos; DataRevision++; } }
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { if (m_rotation != rot) { m_rotation = rot; DataRevision++; } }
    // Nothing is saved, so a value needs no mark to stay out of the save.
    public void AddSessionHash(int hash) { }

    private void Put(int hash, object v) { m_values[hash] = v; DataRevision++; }
    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out var v) && v is T t ? t : def;
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    // True when the value is stored; it is then copied into value.
    public bool GetBool(string name, ref bool value) => GetBool(name.GetStableHashCode(), ref value);
    public bool GetBool(int hash, ref bool value)
    {
        if (!(m_values.TryGetValue(hash, out var v) && v is bool b)) return false;
        value = b;
        return true;
    }
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(ZNet.LocalPeerID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.GetValueOrDefault(id);

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && zdo.IsOwner()) m_objectsByID.Remove(zdo.m_uid);
    }

    // Adds every ZDO of that prefab; all at once, so it is always done (true).
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        index = m_objectsByID.Count;
        return true;
    }

    internal IEnumerable<ZDO> All => m_objectsByID.Values;
}

public class ZNet : MonoBehaviour
{
    // The one peer: this process.
    public const long LocalPeerID = 1;
    public static ZNet instance;
    private void Awake() { instance = this; }
    /// <summary>
    /// Always true here. In the game, only the server or host gets true, and a joined client gets
    /// false.
    /// </summary>
    public bool IsServer() => true;
    /// <summary>
    /// This gives Unity's Time.time, the seconds since play started. The game returns its networked
    /// world time instead, which is kept in the world save and goes on across sessions.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    // Set by ZNetScene while it builds the object of an existing ZDO.
    internal static ZDO s_useZDO;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new();

    private void Awake()
    {
        if (ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = s_useZDO;
        s_useZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.LocalPeerID); }
    internal void ResetZDO() => m_zdo = null;

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;

    // Every target is this process: the handler runs at once with the local peer as sender.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) ZRoutedRpc.Call(f, parameters);
    }
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);
}

public class RoutedMethod<T, U, V, B>
{
    public delegate void Method(long sender, T p0, U p1, V p2, B p3);
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new();

    public ZRoutedRpc() { instance = this; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, RoutedMethod<T, U, V, B>.Method f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B, K, M>(string name, Action<long, T, U, V, B, K, M> f) => m_functions[name.GetStableHashCode()] = f;

    // The server and every peer are this process, so the handler runs at once with the local peer as sender.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) Call(f, parameters);
    }
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    // A package arrives as a fresh copy read from its start, as it would off the wire.
    internal static void Call(Delegate f, object[] parameters)
    {
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.LocalPeerID;
        for (int i = 0; i < parameters.Length; i++)
            args[i + 1] = parameters[i] is ZPackage p ? new ZPackage(p.GetArray()) : parameters[i];
        f.DynamicInvoke(args);
    }
}

public class ZPackage
{
    private MemoryStream m_stream = new();
    private BinaryWriter m_writer;
    private BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? new byte[0] : Convert.FromBase64String(base64)) { }

    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}

/// <summary>
/// Empty here, so no transform is synced. In the game, the owner writes position and rotation into
/// the ZDO, and other peers move the object to match.
/// </summary>
public class ZSyncTransform : MonoBehaviour { }

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    public static int GetHash(string name) => name.GetStableHashCode();
    private void Awake() => m_animator = GetComponentInChildren<Animator>();
    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);
    /// <summary>
    /// The body is empty, so no animator parameters are synced through the ZDO, unlike the game,
    /// which does this each fixed step.
    /// </summary>
    public void CustomFixedUpdate(float fixedDeltaTime) { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();
    public Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    // How far from the local player the ZDOs get their objects built.
    private const float ActiveRange = 160f;

    private void Awake() => instance = this;

    // Registers a prefab by name and stable hash; the prefab table and Jotunn call it.
    internal void Add(GameObject prefab)
    {
        if (!prefab) return;
        if (prefab.GetComponent<ZNetView>()) { if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); }
        else if (!m_nonNetViewPrefabs.Contains(prefab)) m_nonNetViewPrefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var go) ? go : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id))?.gameObject;
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var v) && v ? v : null;

    public void Destroy(GameObject go)
    {
        var view = go ? go.GetComponent<ZNetView>() : null;
        if (view && view.GetZDO() is { } zdo)
        {
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
        }
        if (go) Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null) return;
        foreach (var kv in m_instances)
            if (kv.Value && kv.Key.IsOwner())
            {
                kv.Key.SetPosition(kv.Value.transform.position);
                kv.Key.SetRotation(kv.Value.transform.rotation);
            }
        CreateObjects();
        RemoveObjects(null, null);
    }

    // Builds the objects of ZDOs near the local player that have none (e.g. ZDOs made by CreateNewZDO).
    private void CreateObjects()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        Vector3 at = player.transform.position;
        foreach (var zdo in ZDOMan.instance.All.ToList())
        {
            if (m_instances.ContainsKey(zdo) || Utils.DistanceXZ(zdo.GetPosition(), at) > ActiveRange) continue;
            var prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            ZNetView.s_useZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_useZDO = null;
        }
    }

    // Drops the objects whose ZDO is gone, and the entries of views destroyed without going through Destroy.
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        // Both list arguments are ignored. The game removes the instances whose ZDO is in neither
        // list, which means it is out of range. This stub removes an instance only when its view
        // or ZDO is gone.
        var gone = m_instances.Where(kv => !kv.Value || !kv.Key.IsValid()).ToList();
        foreach (var kv in gone)
        {
            m_instances.Remove(kv.Key);
            // A view destroyed on its own leaves its ZDO; a persistent one is built again, like a reloaded zone.
            if (!kv.Value) { if (!kv.Key.Persistent) ZDOMan.instance.DestroyZDO(kv.Key); continue; }
            kv.Value.ResetZDO();
            Object.Destroy(kv.Value.gameObject);
        }
    }
}
