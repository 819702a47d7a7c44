// A stand-in for the host game: the network as plain state on this machine. Each object's ZDO
// holds its values; the host plays any other peer by writing to that peer's ZDOs.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected }

    /// <summary>The peer id of this machine.</summary>
    public const long LocalPeer = 1;
    public static ZNet instance;
    /// <summary>Whether this machine is a dedicated server.</summary>
    public bool dedicated;

    private void Awake() => instance = this;
    public bool IsDedicated() => dedicated;
    /// <summary>Connected while a world is open.</summary>
    public static ConnectionStatus GetConnectionStatus() => instance ? ConnectionStatus.Connected : ConnectionStatus.None;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab && prefab.name == name);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    /// <summary>An object made while a world is open gets a ZDO that this machine owns.</summary>
    private void Awake()
    {
        if (ZNet.instance) m_zdo = new ZDO(ZNet.LocalPeer, Utils.GetPrefabName(gameObject).GetStableHashCode());
    }

    private void OnDestroy()
    {
        if (m_zdo != null) m_zdo.valid = false;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    private readonly Dictionary<int, object> values = new();
    private readonly int prefab;
    /// <summary>The peer that owns and writes this object.</summary>
    public long owner;
    public bool valid = true;

    public ZDO(long owner, int prefab)
    {
        this.owner = owner;
        this.prefab = prefab;
    }

    public bool IsValid() => valid;
    public bool IsOwner() => owner == ZNet.LocalPeer;
    public int GetPrefab() => prefab;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public string GetString(int hash, string defaultValue = "") => values.TryGetValue(hash, out var value) && value is string text ? text : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => values.TryGetValue(hash, out var value) && value is bool flag ? flag : defaultValue;

    public bool GetVec3(int hash, out Vector3 value)
    {
        var found = values.TryGetValue(hash, out var stored) && stored is Vector3;
        value = found ? (Vector3)stored : Vector3.zero;
        return found;
    }
}

public static class ZDOVars
{
    public static readonly int s_emote = "emote".GetStableHashCode();
}

public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same in every run, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char letter in text) hash = hash * 33 ^ letter;
            return hash;
        }
    }
}
