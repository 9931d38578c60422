/*
 * Stand-in for the game's ZDO, the saved and networked state of one object: typed fields by hash,
 * owner with its revision, prefab, position and sector, rotation, data revision, and Serialize /
 * Deserialize of the fields through a ZPackage. Plus ZDOID, the object's id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID(long userID, uint id) : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new(0, 0);
    public long UserID { get; } = userID;
    public uint ID { get; } = id;
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public int CompareTo(ZDOID other) => UserID != other.UserID ? UserID.CompareTo(other.UserID) : ID.CompareTo(other.ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    int m_prefab;
    long m_owner;
    Vector3 m_position;
    Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, float> m_floats = new();
    readonly Dictionary<int, int> m_ints = new();
    readonly Dictionary<int, long> m_longs = new();
    readonly Dictionary<int, string> m_strings = new();
    readonly Dictionary<int, byte[]> m_byteArrays = new();
    readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new();

    public ushort OwnerRevision { get; set; }
    public uint DataRevision { get; set; }
    public bool Persistent { get; set; } = true;
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public bool Created { get; set; }

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        OwnerRevision++;
    }

    public void SetOwnerInternal(long uid) => m_owner = uid;

    public Vector3 GetPosition() => m_position;
    public Vector2s GetSector() => ZoneSystem.GetZone(m_position);

    public void InternalSetPosition(Vector3 pos)
    {
        var old = GetSector();
        m_position = pos;
        ZDOMan.instance?.ZDOSectorInvalidated(this, old);
    }

    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) { m_rotation = rot; IncreaseDataRevision(); }

    public void IncreaseDataRevision() => DataRevision++;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out var target) ? target : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) { SetConnectionInternal(type, target); IncreaseDataRevision(); }

    internal void SetConnectionInternal(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
    }

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats.TryGetValue(hash, out var v) ? v : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out var v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out var v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out var v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;

    public void Set(int hash, float value) { m_floats[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, int value, bool okForNotOwner = false) { m_ints[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, long value) { m_longs[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(int hash, string value) { m_strings[hash] = value; IncreaseDataRevision(); }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; IncreaseDataRevision(); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void RemoveLong(int hash) { if (m_longs.Remove(hash)) IncreaseDataRevision(); }

    /// <summary>Writes the object's fields: what a peer is sent and what is saved.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((byte)Type);
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        pkg.Write(m_floats.Count); foreach (var (k, v) in m_floats) { pkg.Write(k); pkg.Write(v); }
        pkg.Write(m_ints.Count); foreach (var (k, v) in m_ints) { pkg.Write(k); pkg.Write(v); }
        pkg.Write(m_longs.Count); foreach (var (k, v) in m_longs) { pkg.Write(k); pkg.Write(v); }
        pkg.Write(m_strings.Count); foreach (var (k, v) in m_strings) { pkg.Write(k); pkg.Write(v); }
        pkg.Write(m_byteArrays.Count); foreach (var (k, v) in m_byteArrays) { pkg.Write(k); pkg.Write(v); }
        pkg.Write(m_connections.Count); foreach (var (k, v) in m_connections) { pkg.Write((byte)k); pkg.Write(v); }
    }

    /// <summary>Reads the fields that Serialize wrote, replacing the object's own.</summary>
    public void Deserialize(ZPackage pkg)
    {
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadByte();
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        m_floats.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        m_ints.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        m_longs.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        m_strings.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        m_byteArrays.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        m_connections.Clear(); for (int n = pkg.ReadInt(); n > 0; n--) m_connections[(ZDOExtraData.ConnectionType)pkg.ReadByte()] = pkg.ReadZDOID();
    }

    public override string ToString() => m_uid.ToString();
}
