// Stand-in for the game's network objects: ZDO (a key-value record), its ids and manager, ZNetView and ZPackage.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None { get { return new ZDOID(0L, 0u); } }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public partial class ZDO
{
    private static uint s_nextId;
    public ZDOID m_uid = new ZDOID(1L, ++s_nextId);
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner = 1L;
    public bool Persistent = true;
    public uint DataRevision;
    /// <summary>
    /// One dictionary holds values of every type, so setting a key as an int and then as a float
    /// keeps only the float, and GetInt on that key then gives its fallback; the game keeps a
    /// separate store for each type.
    /// </summary>
    public readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public int GetPrefab() { return m_prefab; }
    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }
    public bool HasOwner() { return m_owner != 0L; }

    private void Put(int hash, object value) { m_values[hash] = value; DataRevision++; }
    private T Get<T>(int hash, T fallback) { return m_values.TryGetValue(hash, out object v) && v is T t ? t : fallback; }

    public void Set(string name, int value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, float value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Put(name.GetStableHashCode(), value ? 1 : 0); }
    public void Set(string name, Vector3 value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Put(name.GetStableHashCode(), value); }
    public void Set(string name, ZDOID value) { Put(name.GetStableHashCode(), value); }
    public void Set(int hash, int value) { Put(hash, value); }
    public void Set(int hash, float value) { Put(hash, value); }
    public void Set(int hash, long value) { Put(hash, value); }
    public void Set(int hash, string value) { Put(hash, value); }
    public void Set(int hash, bool value) { Put(hash, value ? 1 : 0); }
    public void Set(int hash, Vector3 value) { Put(hash, value); }
    public void Set(int hash, Quaternion value) { Put(hash, value); }
    public void Set(int hash, byte[] value) { Put(hash, value); }

    public int GetInt(string name, int defaultValue = 0) { return Get(name.GetStableHashCode(), defaultValue); }
    public float GetFloat(string name, float defaultValue = 0f) { return Get(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return Get(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return Get(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return Get(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0; }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return Get(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return Get(name.GetStableHashCode(), defaultValue); }
    public ZDOID GetZDOID(string name) { return Get(name.GetStableHashCode(), ZDOID.None); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Get(hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(hash, defaultValue); }
    public string GetString(int hash, string defaultValue = "") { return Get(hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(hash, defaultValue ? 1 : 0) != 0; }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(hash, defaultValue); }
}

// The hashes of the ZDO keys that the game itself uses.
public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorName = "creatorName".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_eventCreature = "eventCreature".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_spread = "spread".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_data = "data".GetStableHashCode();
}

public partial class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    /// <summary>
    /// Always 1 here, the same value that new ZDOs take as m_owner and as the user part of their
    /// id, so every ZDO counts as this session's own; the game's manager has an id made for each
    /// session.
    /// </summary>
    public static long GetSessionID() { return 1L; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_position = position, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) { return m_objectsByID.TryGetValue(id, out ZDO z) ? z : null; }
    /// <summary>
    /// Removes the record whoever owns it and tells no peer; the game's manager acts only on a ZDO
    /// it owns and sends the removal to the others.
    /// </summary>
    public void DestroyZDO(ZDO zdo) { m_objectsByID.Remove(zdo.m_uid); }
    /// <summary>
    /// Sends nothing here; the game's manager queues the ZDO to go out to connected peers at once.
    /// </summary>
    public void ForceSendZDO(ZDOID id) { }
}

public partial class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public ZDO m_zdo;
    private Dictionary<string, Delegate> m_rpcs = new Dictionary<string, Delegate>();

    public void Awake()
    {
        // A copy's handlers are its own, not its original's.
        m_rpcs = new Dictionary<string, Delegate>();
        if (m_forceDisableInit) { return; }
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject.name).GetStableHashCode());
        // The scene knows each object by its ZDO, and takes it out of the world when the ZDO goes.
        if (ZNetScene.instance != null) { ZNetScene.instance.m_instances[m_zdo] = this; }
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public void ClaimOwnership() { if (m_zdo != null) { m_zdo.SetOwner(ZDOMan.GetSessionID()); } }
    public void Register(string name, Action<long> f) { m_rpcs[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_rpcs[name] = f; }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_rpcs[name] = f; }

    // One machine: an RPC reaches this object's own handler.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!m_rpcs.TryGetValue(method, out Delegate d)) { return; }
        var args = new object[parameters.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        parameters.CopyTo(args, 1);
        // A package arrives as the network delivers it: a copy read from its start.
        for (int i = 1; i < args.Length; i++) { if (args[i] is ZPackage p) { args[i] = new ZPackage(p.GetArray()); } }
        d.DynamicInvoke(args);
    }

    /// <summary>
    /// The target is ignored and the call runs the local handler; the game's view routes it to the
    /// given peer.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) { InvokeRPC(method, parameters); }
}

public partial class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() { return m_stream.ToArray(); }
    public int Size() { return (int)m_stream.Length; }
    public int GetPos() { return (int)m_stream.Position; }
    public void SetPos(int pos) { m_stream.Position = pos; }
    public void Write(int v) { m_writer.Write(v); }
    public void Write(uint v) { m_writer.Write(v); }
    public void Write(long v) { m_writer.Write(v); }
    public void Write(ulong v) { m_writer.Write(v); }
    public void Write(float v) { m_writer.Write(v); }
    public void Write(double v) { m_writer.Write(v); }
    public void Write(bool v) { m_writer.Write(v); }
    public void Write(byte v) { m_writer.Write(v); }
    public void Write(short v) { m_writer.Write(v); }
    public void Write(string v) { m_writer.Write(v ?? ""); }
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
    public void Write(ZDOID v) { Write(v.UserID); Write(v.ID); }
    public void Write(ZPackage v) { Write(v.GetArray()); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }
    public string ReadString() { return m_reader.ReadString(); }
    public byte[] ReadByteArray() { return m_reader.ReadBytes(m_reader.ReadInt32()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(ReadLong(), ReadUInt()); }
}

public static partial class Utils
{
    // The prefab name of an instance: the name without "(Clone)" and anything after it.
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static string GetPrefabName(GameObject go) { return GetPrefabName(go.name); }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public static partial class StringExtensionMethods
{
    // A hash that is the same on every machine and every run (FNV-1a).
    public static int GetStableHashCode(this string s)
    {
        // The values differ from the game's own stable hash, which is a different function, so
        // keys hashed here won't match data the game wrote.
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in s) { h = (h ^ c) * 16777619; }
            return (int)h;
        }
    }
}
