// Stand-in for the game's network and world-object layer, which no registry serves: ZDOs (the world's objects
// as data), the ZDO manager, zones, packages, RPC connections, peers, ZNet and the scene that gives ZDOs their
// instances. There is one machine here: the other end of a connection is played by the host's part.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>
    /// FNV-1a over the UTF-16 code units: the same number on every run, unlike string.GetHashCode.
    /// </summary>
    public static int GetStableHashCode(this string text)
    {
        var hash = 2166136261u;
        foreach (var c in text) hash = (hash ^ c) * 16777619u;
        return (int)hash;
    }
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;

    public bool IsNone() => this == None;
}

public sealed class ZDO(ZDOID id, Vector3 position, int prefab)
{
    public readonly ZDOID m_uid = id;
    private readonly Dictionary<(Type, int), object> values = new();
    private Vector3 position = position;
    private Quaternion rotation = Quaternion.identity;
    private long owner;

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion value) => rotation = value;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool HasOwner() => owner != 0L;
    public bool IsOwner() => owner == ZNet.GetUID();

    /// <summary>
    /// Values of each type are kept apart, so one hash may hold a bool and a long at once.
    /// </summary>
    public void Set<T>(int hash, T value) => values[(typeof(T), hash)] = value;

    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash) => Get<byte[]>(hash, null);

    public bool GetVec3(int hash, out Vector3 value)
    {
        value = Get(hash, default(Vector3));
        return Has(typeof(Vector3), hash);
    }

    internal bool Has(Type type, int hash) => values.ContainsKey((type, hash));

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue((typeof(T), hash), out var value) ? (T)value : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnPoint".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyVelHash = "body_vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum Type
    {
        Int,
        Long
    }

    /// <summary>
    /// Every ZDO of the world that holds a value of that type under the hash, loaded or not.
    /// </summary>
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash) =>
        ZDOMan.instance.Objects.Where(zdo => zdo.Has(type == Type.Long ? typeof(long) : typeof(int), hash))
            .Select(zdo => zdo.m_uid).ToList();
}

public sealed class SimulationDistance(int area, int distantArea, bool includeDistant)
{
    internal readonly int Area = area;
    internal readonly int DistantArea = includeDistant ? distantArea : 0;
}

public readonly record struct Vector2i(int x, int y);

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new();
    private readonly long sessionID;
    private uint nextID;

    public ZDOMan(long sessionID)
    {
        this.sessionID = sessionID;
        instance = this;
    }

    internal IEnumerable<ZDO> Objects => objects.Values;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(sessionID, ++nextID), position, prefab);
        zdo.SetOwner(sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.GetValueOrDefault(id);
    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);

    /// <summary>
    /// The ZDOs within the area's zones of the sector, and those of the ring beyond it up to the distant area.
    /// </summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects,
        List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in objects.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            var distance = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (distance <= area.Area) sectorObjects.Add(zdo);
            else if (distance <= area.Area + area.DistantArea) distantSectorObjects?.Add(zdo);
        }
    }

    /// <summary>
    /// One call walks the whole world here, so it reports the walk done at once.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        var hash = prefab.GetStableHashCode();
        zdos.AddRange(objects.Values.Where(zdo => zdo.GetPrefab() == hash));
        index = objects.Count;
        return true;
    }

    /// <summary>
    /// The other machines are played by the host's part and read the ZDOs here, so there is nothing to push.
    /// </summary>
    public void ForceSendZDO(ZDOID id)
    {
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    private const float ZoneSize = 64f;
    public static ZoneSystem instance;

    private void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) =>
        new((int)MathF.Floor(point.x / ZoneSize + 0.5f), (int)MathF.Floor(point.z / ZoneSize + 0.5f));
}

public sealed class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data);
        stream.Position = 0;
    }

    public void Write(int value) => writer.Write(value);
    public void Write(ushort value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);

    public void Write(Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public int ReadInt() => reader.ReadInt32();
    public ushort ReadUShort() => reader.ReadUInt16();
    public long ReadLong() => reader.ReadInt64();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public void SetPos(int pos) => stream.Position = pos;
    public int Size() => (int)stream.Length;
    public byte[] GetArray() => stream.ToArray();
}

/// <summary>
/// One end of a connection: Invoke runs the handler registered under that name on the other end, at once.
/// Connections last as long as the world here.
/// </summary>
public sealed class ZRpc
{
    private readonly Dictionary<string, Action<object[]>> handlers = new();
    private ZRpc other;

    public static (ZRpc, ZRpc) Pair()
    {
        var first = new ZRpc();
        var second = new ZRpc { other = first };
        first.other = second;
        return (first, second);
    }

    public void Register(string method, Action<ZRpc> handler) => handlers[method] = _ => handler(this);
    public void Register<T>(string method, Action<ZRpc, T> handler) => handlers[method] = a => handler(this, (T)a[0]);

    public void Register<T, U>(string method, Action<ZRpc, T, U> handler) =>
        handlers[method] = a => handler(this, (T)a[0], (U)a[1]);

    public void Register<T, U, V>(string method, Action<ZRpc, T, U, V> handler) =>
        handlers[method] = a => handler(this, (T)a[0], (U)a[1], (V)a[2]);

    public void Invoke(string method, params object[] parameters)
    {
        if (other.handlers.TryGetValue(method, out var handler)) handler(parameters);
    }

    public bool IsConnected() => true;
}

public sealed class ZSocket(string hostName)
{
    public string GetHostName() => hostName;
}

public sealed class ZNetPeer(ZRpc rpc, long uid, string hostName)
{
    public readonly ZRpc m_rpc = rpc;
    public readonly ZSocket m_socket = new(hostName);
    public long m_uid = uid;
    public bool m_server;
    public ZDOID m_characterID;

    /// <summary>
    /// Ready once the handshake has given it an id.
    /// </summary>
    public bool IsReady() => m_uid != 0L;

    public Vector3 GetRefPos() => ZDOMan.instance.GetZDO(m_characterID)?.GetPosition() ?? default;
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long uid;
    public readonly List<string> m_adminList = new();
    private readonly List<ZNetPeer> peers = new();
    private bool server;
    private string hostName;

    /// <summary>
    /// World time in seconds; a new world starts on the morning of day 1.
    /// </summary>
    private double netTime = 2040.0;

    private void Awake() => instance = this;
    private void Update() => netTime += Time.deltaTime;

    internal void Setup(bool isServer, string localHostName, long sessionID)
    {
        server = isServer;
        hostName = localHostName;
        uid = sessionID;
    }

    public static long GetUID() => uid;
    public bool IsServer() => server;
    public ZRpc GetServerRPC() => peers.Find(peer => peer.m_server)?.m_rpc;
    public List<ZNetPeer> GetPeers() => peers;
    public ZNetPeer GetPeer(long peerUID) => peers.Find(peer => peer.m_uid == peerUID);
    public bool IsAdmin(string peerHostName) => m_adminList.Contains(peerHostName);

    /// <summary>
    /// On a client, m_adminList holds the list that the server sent when it joined.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => server || IsAdmin(hostName);

    public DateTime GetTime() => new(TimeSpan.FromSeconds(netTime).Ticks);
    public double GetTimeSeconds() => netTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) => peers.Add(peer);
}

public sealed class ZNetScene : MonoBehaviour
{
    /// <summary>
    /// Zones around the local player's whose ZDOs have instances.
    /// </summary>
    private const int ActiveArea = 2;
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> prefabs = new();
    private readonly Dictionary<ZDO, ZNetView> instances = new();

    private void Awake()
    {
        instance = this;
        foreach (var prefab in Game.Prefabs) prefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => prefabs.GetValueOrDefault(hash);
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public ZNetView FindInstance(ZDO zdo) => instances.GetValueOrDefault(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        var zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && instances.TryGetValue(zdo, out var view) ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => instances.Remove(zdo);

    private GameObject CreateObject(ZDO zdo)
    {
        var prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.s_initZDO = zdo;
        return Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
    }

    /// <summary>
    /// Gives an instance to each ZDO near the local player, and removes those whose ZDO went away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!Player.m_localPlayer || ZDOMan.instance is null) return;
        // The player's ZDO, not its transform: the two agree after LateUpdate, and the player's own ZDO is
        // then always within the area, so the player is never unloaded.
        var zone = ZoneSystem.GetZone(ZDOMan.instance.GetZDO(Player.m_localPlayer.GetZDOID()).GetPosition());
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(ActiveArea, 0, false), near, null);
        foreach (var zdo in near.Where(zdo => !instances.ContainsKey(zdo))) CreateObject(zdo);
        var inArea = near.ToHashSet();
        foreach (var (_, view) in instances.Where(pair => !inArea.Contains(pair.Key)).ToList())
            UnityEngine.Object.Destroy(view.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() => instances.Clear();

    /// <summary>
    /// Removes an object from the world: its ZDO and its instance.
    /// </summary>
    public void Destroy(GameObject gameObject)
    {
        var view = gameObject.GetComponent<ZNetView>();
        if (view && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(gameObject);
    }
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Handed over by ZNetScene.CreateObject for the instance it makes; any other new instance gets a new ZDO.
    /// </summary>
    internal static ZDO s_initZDO;
    private ZDO zdo;

    private void Awake()
    {
        zdo = s_initZDO;
        s_initZDO = null;
        if (zdo == null)
        {
            zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(zdo, this);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(zdo);
    }

    public bool IsValid() => zdo != null && ZDOMan.instance?.GetZDO(zdo.m_uid) == zdo;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => IsValid() && zdo.IsOwner();
}

/// <summary>
/// The owner writes the transform's pose into the ZDO; everyone else shows the ZDO's pose.
/// </summary>
public sealed class ZSyncTransform : MonoBehaviour
{
    private ZNetView view;

    private void Awake() => view = GetComponent<ZNetView>();

    private void LateUpdate()
    {
        if (!view.IsValid()) return;
        var zdo = view.GetZDO();
        if (zdo.IsOwner())
        {
            zdo.SetPosition(transform.position);
            zdo.SetRotation(transform.rotation);
        }
        else transform.SetPositionAndRotation(zdo.GetPosition(), zdo.GetRotation());
    }
}
