// Stand-in for the game's object and network layer (ZDO, ZDOID, ZDOMan, ZDOVars, ZPackage,
// ZRoutedRpc, ZNet, ZNetPeer, ZNetScene, ZNetView, ZoneSystem, Vector2s, GetStableHashCode).
// A plain stand-in: only what the plugin and the host's part call. Nothing crosses a network:
// routed calls to the own session run at once, every other call is kept for the host to read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // This hash differs from the game's GetStableHashCode, so the same string gives other
            // values here than in the game. Only agreement within this process and between its
            // runs holds.
            var hash = (int)2166136261;
            foreach (var ch in str) hash = (hash ^ ch) * 16777619;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object obj) => obj is Vector2s o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

public static class ZoneSystem
{
    public const float ZoneSize = 64f;
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));
}

public static class ZDOVars
{
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_ammo = "ammo".GetStableHashCode();
    public static readonly int s_ammoType = "ammoType".GetStableHashCode();
    public static readonly int s_spawnAmount = "SpawnAmount".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_spawnTime = "spawntime".GetStableHashCode();
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

/// <summary>A networked object's data: position, owner, prefab and typed values by key hash.</summary>
public class ZDO
{
    private static uint s_nextId;
    public readonly ZDOID m_uid;
    public uint DataRevision { get; set; }
    private readonly int _prefab;
    private long _owner;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public ZDO(long session, int prefab, Vector3 position)
    {
        m_uid = new ZDOID(session, ++s_nextId);
        _prefab = prefab;
        _position = position;
        _owner = session;
    }

    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => _position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;

    private T Get<T>(int key, T defaultValue) => _values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
    public int GetInt(int key, int defaultValue = 0) => Get(key, defaultValue);
    public int GetInt(string key, int defaultValue = 0) => Get(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int key, float defaultValue = 0f) => Get(key, defaultValue);
    public long GetLong(int key, long defaultValue = 0L) => Get(key, defaultValue);
    public string GetString(int key, string defaultValue = "") => Get(key, defaultValue);
    public string GetString(string key, string defaultValue = "") => Get(key.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int key, byte[] defaultValue = null) => Get(key, defaultValue);

    private void SetValue(int key, object value) { _values[key] = value; DataRevision++; }
    public void Set(int key, int value) => SetValue(key, value);
    public void Set(string key, int value) => SetValue(key.GetStableHashCode(), value);
    public void Set(int key, float value) => SetValue(key, value);
    public void Set(int key, long value) => SetValue(key, value);
    public void Set(int key, string value) => SetValue(key, value);
    public void Set(string key, string value) => SetValue(key.GetStableHashCode(), value);
    public void Set(int key, byte[] value) => SetValue(key, value);
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;
    public int NrOfObjects() => _objects.Count;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : _objects.TryGetValue(id, out var zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(s_sessionID, prefab, position);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (!_objects.Remove(zdo.m_uid)) return;
        var view = ZNetScene.instance?.FindInstance(zdo);
        if (view != null) UnityEngine.Object.Destroy(view.gameObject);
    }

    /// <summary>Every object of one zone (the host's index; the game keeps objects by zone).</summary>
    public void FindObjects(Vector2s zone, List<ZDO> into) =>
        into.AddRange(_objects.Values.Where(z => ZoneSystem.GetZone(z.GetPosition()).Equals(zone)));

    /// <summary>
    /// Run by ZNet every frame: this session gives up the objects it owns outside its area (the
    /// zone of its reference position and the zones around it).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseZDOS(float dt)
    {
        var here = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        foreach (var zdo in _objects.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (zdo.GetOwner() == s_sessionID && (Math.Abs(zone.x - here.x) > 1 || Math.Abs(zone.y - here.y) > 1))
                zdo.SetOwner(0L);
        }
    }
}

/// <summary>A binary package; a reader starts at the beginning and reads back what was written.</summary>
public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _writer.Write(data); _stream.Position = 0; }

    public void Write(int v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v);
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public int ReadInt() => _reader.ReadInt32();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
    public int GetPos() => (int)_stream.Position;
    public int Size() => (int)_stream.Length;
    public byte[] GetArray() => _stream.ToArray();
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    /// <summary>A call that left this session: to another peer, or aimed at an object.</summary>
    public sealed class Call
    {
        public long Target;
        public ZDOID Object;
        public string Method;
        public object[] Args;
        public override string ToString() => $"{Method}({string.Join(", ", Args.Select(a => a is ZPackage p ? $"<{p.Size()} bytes>" : a))}) -> {Target}" + (Object.IsNone() ? "" : $" object {Object}");
    }

    public readonly List<Call> m_sent = new List<Call>();
    private readonly Dictionary<string, Action<long, object[]>> _handlers = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> handler) =>
        _handlers[name] = (sender, args) => handler(sender, (T)args[0]);

    /// <summary>To the server (run here at once when this session is the server).</summary>
    public void InvokeRoutedRPC(string method, params object[] parameters) =>
        InvokeRoutedRPC(ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L, method, parameters);

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        if (target == ZDOMan.GetSessionID()) HandleRoutedRPC(target, method, parameters);
        else m_sent.Add(new Call { Target = target, Object = ZDOID.None, Method = method, Args = parameters });
    }

    /// <summary>
    /// A call aimed at an object is only recorded and never run here, even when the target is this
    /// session, unlike the game, which handles a routed call addressed to itself locally.
    /// </summary>
    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string method, params object[] parameters) =>
        m_sent.Add(new Call { Target = target, Object = targetZDO, Method = method, Args = parameters });

    /// <summary>
    /// A call arriving from <paramref name="sender"/> (the host hands in a peer's call here, as the
    /// network would). Packages are read from the start, as on the receiving side.
    /// </summary>
    public void HandleRoutedRPC(long sender, string method, params object[] parameters)
    {
        if (!_handlers.TryGetValue(method, out var handler)) return;
        handler(sender, parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray());
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    /// <summary>
    /// Always true in this stub, unlike the game, where a peer counts as ready only once it has a
    /// nonzero user id.
    /// </summary>
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long s_nextSession = 1000;

    /// <summary>Set by the host before the ZNet is added, as the game's menu does.</summary>
    public static bool m_isServer = true, m_isDedicated;
    public static string m_worldName = "";

    private bool _server, _dedicated;
    private string _world;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public Vector3 m_referencePosition;
    private float _startTime;

    private void Awake()
    {
        instance = this;
        _server = m_isServer;
        _dedicated = m_isServer && m_isDedicated;
        _world = m_worldName;
        _startTime = Time.time;
        // The server keeps its world's files in worlds_local under the save folder.
        if (_server) Directory.CreateDirectory(Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "worlds_local"));
        new ZDOMan(s_nextSession++);
        new ZRoutedRpc();
    }

    private void Update() => ZDOMan.instance?.ReleaseZDOS(Time.deltaTime);

    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public string GetWorldName() => _world;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => _server ? null : m_peers.FirstOrDefault();
    /// <summary>Game time: one second per second of Time since this session started.</summary>
    public DateTime GetTime() => new DateTime(2000, 1, 1).AddSeconds(Time.time - _startTime + 3600.0);
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;

    /// <summary>The host's part: a peer joins; its character object carries its player id.</summary>
    public ZNetPeer AddPeer(long uid, Vector3 position, long playerID)
    {
        var peer = new ZNetPeer { m_uid = uid, m_refPos = position };
        if (playerID != 0L)
        {
            var character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            character.SetOwner(uid);
            character.Set(ZDOVars.s_playerID, playerID);
            peer.m_characterID = character.m_uid;
        }
        m_peers.Add(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        m_peers.Clear();
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        instance = null;
        Destroy(gameObject);
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>Makes the object's ZDO where it stands, under its prefab's name.</summary>
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.m_instances.Add(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    /// <summary>Registers the game's prefabs (GameContent) by name hash.</summary>
    private void Awake()
    {
        instance = this;
        foreach (var prefab in GameContent.Prefabs) _prefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        foreach (var view in m_instances.Values.ToList()) if (view != null) Destroy(view.gameObject);
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => _prefabs.TryGetValue(hash, out var go) ? go : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out var view) && view != null ? view : null;
}
