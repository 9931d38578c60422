/*
 * Stand-in for the game's ZRpc, one end of a peer connection. Invoke writes the method's hash and
 * its arguments into a package and hands it to the other end (m_send); HandlePackage reads a
 * received package's method hash and runs the method registered under it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZRpc
{
    public class RpcMethodBase(Delegate action)
    {
        public readonly Delegate m_action = action;

        public void Invoke(ZRpc rpc, ZPackage pkg)
        {
            var types = m_action.Method.GetParameters().Skip(1).Select(p => p.ParameterType);
            var args = new object[] { rpc }.Concat(types.Select(t => ReadParameter(pkg, t))).ToArray();
            m_action.DynamicInvoke(args);
        }
    }

    public readonly Dictionary<int, RpcMethodBase> m_functions = new();

    /// <summary>Where this end's packages go: the other end's HandlePackage, or a simulated player's record.</summary>
    public Action<ZPackage> m_send;
    public ISocket m_socket;

    public ZRpc(ISocket socket) => m_socket = socket;


    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = new RpcMethodBase(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethodBase(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethodBase(f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RpcMethodBase(f);

    public void Invoke(string method, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (var p in parameters) WriteParameter(pkg, p);
        m_send?.Invoke(pkg);
    }

    public void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (m_functions.TryGetValue(hash, out var method)) method.Invoke(this, package);
    }

    public static void WriteParameter(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case Vector2s v: pkg.Write(v); break;
            case HitData v: v.Serialize(pkg); break;
            case Enum v: pkg.Write(Convert.ToInt32(v)); break;
            default: throw new ArgumentException($"ZRpc: no way to send a {p?.GetType().Name ?? "null"}");
        }
    }

    public static object ReadParameter(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(Vector2s)) return pkg.ReadVector2s();
        if (t == typeof(HitData)) { var hit = new HitData(); hit.Deserialize(ref pkg); return hit; }
        if (t.IsEnum) return Enum.ToObject(t, pkg.ReadInt());
        throw new ArgumentException($"ZRpc: no way to read a {t.Name}");
    }
}

/// <summary>Stand-in for the game's socket: here only the platform id (host name) of the other end.</summary>
public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    /// <summary>Bytes waiting to go out on this connection.</summary>
    int GetSendQueueSize();
}

public static class StringExtensionMethods
{
    /// <summary>A string hash that is the same on every machine and every run (FNV-1a over the UTF-16 units).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (var c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }

    /// <summary>The text without its rich-text tags (<size=..>, <b>, ...).</summary>
    public static string RemoveRichTextTags(this string str) => System.Text.RegularExpressions.Regex.Replace(str, "<[^<>]*>", "");
}
