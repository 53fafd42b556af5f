/*
 * Stand-in for the game's networking (its types sit in the global namespace): ZNet, ZDOMan, ZDO,
 * ZDOID, ZNetView, ZNetScene and the stable string hash. Not the game's server: every peer runs in
 * this one process and shares the same ZDOs. A peer is known by its session id; the acting session
 * decides ownership. An RPC goes to the ZDO's owner and is delivered on a later frame to the
 * handler registered under its name for that ZDO, acting as the owner's session; a call to a peer
 * that is not connected is lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process and run (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str) { hash ^= c; hash *= 16777619; }
        return unchecked((int)hash);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static ZDOID None => default;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public ZDOID m_uid;
    long owner;
    internal int prefab;
    internal Vector3 position;

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();

    T Get<T>(string key, T fallback) => values.TryGetValue(key, out object v) && v is T t ? t : fallback;
    public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
    public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
    public float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
    public string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
    public bool GetBool(string key, bool defaultValue = false) => Get(key, defaultValue);
    public void Set(string key, int value) => values[key] = value;
    public void Set(string key, long value) => values[key] = value;
    public void Set(string key, float value) => values[key] = value;
    public void Set(string key, string value) => values[key] = value;
    public void Set(string key, bool value) => values[key] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    /// <summary>The session that is acting now: this client's, or an owner's while its RPC runs.</summary>
    internal long m_sessionID;
    uint nextID;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => instance?.m_sessionID ?? 0;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, ++nextID), prefab = prefabHash, position = position };
        zdo.SetOwner(m_sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out var z) ? z : null;
    /// <summary>Pushes the ZDO to a peer. In one process both peers share the ZDO itself, so there
    /// is nothing to copy.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) { m_uid = uid; }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly DateTime Epoch = new DateTime(2026, 1, 1);
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    readonly List<(int frame, long target, long sender, ZNetView view, string method, object[] args)> queue =
        new List<(int, long, long, ZNetView, string, object[])>();
    /// <summary>The local client's own session, which acts outside RPC handlers.</summary>
    public long m_localSession = 1;

    private void Awake()
    {
        instance = this;
        new ZDOMan(m_localSession);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Network time: game time since the session began.</summary>
    public DateTime GetTime() => Epoch.AddSeconds(Time.time);
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    /// <summary>Stand-in's own entry: a peer joins this session.</summary>
    public void Connect(long uid) { if (GetPeer(uid) == null) m_peers.Add(new ZNetPeer(uid)); }

    internal void Send(ZNetView view, string method, object[] args)
    {
        long target = view.GetZDO().GetOwner();
        queue.Add((Time.frameCount, target, ZDOMan.GetSessionID(), view, method, args));
    }

    /// <summary>Delivers the calls sent on earlier frames, each as its target's session.</summary>
    private void Update()
    {
        var due = queue.Where(c => c.frame < Time.frameCount).ToList();
        queue.RemoveAll(c => c.frame < Time.frameCount);
        foreach (var call in due)
        {
            if (call.target != m_localSession && GetPeer(call.target) == null) continue;
            if (!call.view) continue;
            var man = ZDOMan.instance;
            long acting = man.m_sessionID;
            man.m_sessionID = call.target;
            try { call.view.HandleRPC(call.sender, call.method, call.args); }
            finally { man.m_sessionID = acting; }
        }
    }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;
    readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();

    /// <summary>Creates the object's ZDO, owned by the acting session, named after the prefab.</summary>
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        string prefab = gameObject.name.Replace("(Clone)", "").Trim();
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo);
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => handlers[name] = handler;

    /// <summary>Sends the call to the ZDO's owner; it runs on a later frame.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null && ZNet.instance) ZNet.instance.Send(this, method, parameters);
    }

    internal void HandleRPC(long sender, string method, object[] args)
    {
        if (handlers.TryGetValue(method, out Delegate handler))
            handler.DynamicInvoke(new object[] { sender }.Concat(args).ToArray());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }
}
