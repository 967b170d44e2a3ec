// Stand-in for the game's networking: one local peer that owns every object.
// ZNet (time), ZRoutedRpc (routed calls), ZPackage (serialized arguments), ZDOID/ZDO (an
// object's shared data), ZNetView (a networked object), ZNetScene (prefabs and live
// instances), ZSyncTransform, and the string hash that names prefabs.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The network session: here it only creates the routed calls and tells the time.
public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    // Network time follows the frame loop's time.
    public double GetTimeSeconds()
    {
        return Time.time;
    }
}

// Routed calls between peers. There is only this peer, so a call to everybody runs here at once.
public class ZRoutedRpc
{
    // The id of the only peer, the one that sends and receives every call.
    private const long LocalPeer = 1L;

    public static ZRoutedRpc instance;

    // The handlers by name; each takes one package.
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, pkg) => f(sender, (T)(object)pkg);
    }

    // Every call goes to everybody, this peer included: the handler gets its own copy of the
    // package, read from its start, as if it came over the wire.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage pkg = (ZPackage)parameters[0];
        m_functions[methodName](LocalPeer, new ZPackage(pkg.GetArray()));
    }
}

// A buffer of written values that reads them back in the same order.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data)
        : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Write(int data)
    {
        m_writer.Write(data);
    }

    public void Write(float data)
    {
        m_writer.Write(data);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt()
    {
        return m_reader.ReadInt32();
    }

    public float ReadSingle()
    {
        return m_reader.ReadSingle();
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }
}

// The id of a networked object: the peer that made it and a number.
public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.UserID == b.UserID && a.ID == b.ID;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && this == other;
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ID.GetHashCode();
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

// The shared data of one networked object: values by key and a revision that grows with each change.
public class ZDO
{
    private static uint s_nextId;

    public ZDOID m_uid;

    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public ZDO()
    {
        m_uid = new ZDOID(1L, ++s_nextId);
    }

    public uint DataRevision { get; private set; }

    public int GetInt(string name, int defaultValue = 0)
    {
        return m_values.TryGetValue(name, out object value) && value is int i ? i : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return m_values.TryGetValue(name, out object value) && value is float f ? f : defaultValue;
    }

    public long GetLong(string name, long defaultValue = 0L)
    {
        return m_values.TryGetValue(name, out object value) && value is long l ? l : defaultValue;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return m_values.TryGetValue(name, out object value) && value is string s ? s : defaultValue;
    }

    public void Set(string name, int value)
    {
        SetValue(name, value);
    }

    public void Set(string name, float value)
    {
        SetValue(name, value);
    }

    public void Set(string name, long value)
    {
        SetValue(name, value);
    }

    public void Set(string name, string value)
    {
        SetValue(name, value);
    }

    // Only a real change makes a new revision.
    private void SetValue(string name, object value)
    {
        if (m_values.TryGetValue(name, out object old) && Equals(old, value))
        {
            return;
        }
        m_values[name] = value;
        DataRevision++;
    }
}

// Makes its object networked: it gets a ZDO when it wakes and is known to the ZNetScene.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO();
        ZNetScene.instance.m_instances[m_zdo.m_uid] = this;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    // The only peer owns everything.
    public bool IsOwner()
    {
        return IsValid();
    }

    public void ClaimOwnership()
    {
    }
}

// Keeps the networked prefabs (by name hash) and the networked objects (by ZDOID; a destroyed one
// compares equal to null).
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject prefab) ? prefab : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        return m_instances.TryGetValue(id, out ZNetView view) && view != null ? view.gameObject : null;
    }

    // Forgets the networked object and destroys it (at the end of the frame).
    public void Destroy(GameObject go)
    {
        m_instances.Remove(go.GetComponent<ZNetView>().GetZDO().m_uid);
        UnityEngine.Object.Destroy(go);
    }
}

// Keeps a networked object's transform in step between peers; nothing to do with one peer.
public class ZSyncTransform : MonoBehaviour
{
}

// The game's deterministic string hash, used to name prefabs across runs and machines.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        // 32-bit FNV-1a over the UTF-16 code units.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
