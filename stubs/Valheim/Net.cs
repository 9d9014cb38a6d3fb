// Stand-in for Valheim's networking: ZDO key/value store with revision and owner, ZDOMan, ZNet's clock,
// ZNetView with RPCs that reach the ZDO's owner (this machine, else nobody), ZNetScene's prefabs and Destroy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_worldTimeHash = "lastWorldTime".GetStableHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private long _owner;
    public uint DataRevision;
    public Vector3 m_position;
    public bool Valid = true;

    public void SetOwner(long owner) { _owner = owner; }
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    private void Put(int key, object value)
    {
        if (_values.TryGetValue(key, out var old) && Equals(old, value)) return;
        _values[key] = value;
        DataRevision++;
    }

    public void Set(int key, string value) => Put(key, value);
    public void Set(int key, long value) => Put(key, value);
    public void Set(int key, int value, bool okForNotOwner = false) => Put(key, value);
    public void Set(int key, float value) => Put(key, value);
    public void Set(int key, bool value) => Put(key, value);

    public string GetString(int key, string defaultValue = "") => _values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public long GetLong(int key, long defaultValue = 0L) => _values.TryGetValue(key, out var v) ? Convert.ToInt64(v) : defaultValue;
    public int GetInt(int key, int defaultValue = 0) => _values.TryGetValue(key, out var v) ? Convert.ToInt32(v) : defaultValue;
    public float GetFloat(int key, float defaultValue = 0f) => _values.TryGetValue(key, out var v) ? Convert.ToSingle(v) : defaultValue;
    public bool GetBool(int key, bool defaultValue = false) => _values.TryGetValue(key, out var v) ? Convert.ToBoolean(v) : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();
    /// <summary>
    /// Fixed at 1 in this stub, while the game's session ID is this peer's own identifier.
    /// </summary>
    private static readonly long SessionId = 1L;
    public static long GetSessionID() => SessionId;

    public ZDO CreateNewZDO(Vector3 position) => new ZDO { m_position = position, DataRevision = 1 };

    // Hands the ZDOs of zones this peer left to others; one peer here, so it keeps them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition) { }
}

public class ZNetPeer { }

public class ZNet
{
    public static ZNet instance { get; } = new ZNet();
    private static readonly DateTime Epoch = new DateTime(2026, 1, 1);
    public DateTime GetTime() => Epoch.AddSeconds(Time.time);
    /// <summary>
    /// Always a server with no peers in this stub, while the game's answers depend on how the
    /// session was started.
    /// </summary>
    public bool IsServer() => true;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>();
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }
    public static void ResetServerHost() { }
}

public class ZNetView : MonoBehaviour
{
    // Set while a placement ghost is made, so it gets no ZDO.
    public static bool m_forceDisableInit;
    [NonSerialized] public ZDO m_zdo;
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZNetScene.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.Valid;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => _rpcs[name] = f;
    public void Register<T>(string name, Action<long, T> f) => _rpcs[name] = f;

    // Delivered to the ZDO's owner: on this machine when it owns it, else to nobody here.
    public void InvokeRPC(string method, params object[] args)
    {
        if (!IsValid() || !m_zdo.IsOwner() || !_rpcs.TryGetValue(method, out var f)) return;
        var all = new object[args.Length + 1];
        all[0] = ZDOMan.GetSessionID();
        args.CopyTo(all, 1);
        f.DynamicInvoke(all);
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    [NonSerialized] public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var p in m_prefabs.Concat(m_nonNetViewPrefabs)) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.m_zdo != null)
        {
            view.m_zdo.Valid = false;
            view.m_zdo = null;
        }
        UnityEngine.Object.Destroy(go);
    }
}
