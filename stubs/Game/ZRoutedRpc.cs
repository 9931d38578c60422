/*
 * Stand-in for the game's routed RPCs: a call from any peer to one peer, to everybody, or to the
 * object a ZDO stands for. The server runs the calls meant for it (by method hash, on no object
 * through m_functions, on an object through that object's ZNetView) and passes the others on
 * through RouteRPC to the peers they are meant for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;

    public class RoutedRPCData
    {
        public long m_msgID;
        public long m_senderPeerID;
        public long m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID);
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong();
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    public class RoutedMethodBase(Delegate action)
    {
        public readonly Delegate m_action = action;

        public void Invoke(long sender, ZPackage pkg)
        {
            var types = m_action.Method.GetParameters().Skip(1).Select(p => p.ParameterType);
            m_action.DynamicInvoke(new object[] { sender }.Concat(types.Select(t => ZRpc.ReadParameter(pkg, t))).ToArray());
        }
    }

    public readonly Dictionary<int, RoutedMethodBase> m_functions = new();
    /// <summary>The stand-in's: the name of each method registered here or on an object, by its hash.</summary>
    public static readonly Dictionary<int, string> s_names = new();
    readonly List<ZNetPeer> m_peers = new();
    readonly bool m_server;
    long m_rpcMsgID = 1;

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    /// <summary>The method's hash, its name kept in s_names.</summary>
    public static int HashOf(string name)
    {
        int hash = name.GetStableHashCode();
        s_names[hash] = name;
        return hash;
    }

    public void Register(string name, Action<long> f) => m_functions[HashOf(name)] = new RoutedMethodBase(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[HashOf(name)] = new RoutedMethodBase(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[HashOf(name)] = new RoutedMethodBase(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[HashOf(name)] = new RoutedMethodBase(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData
        {
            m_msgID = ZNet.GetUID() + m_rpcMsgID++,
            m_senderPeerID = ZNet.GetUID(),
            m_targetPeerID = targetPeerID,
            m_targetZDO = targetZDO,
            m_methodHash = methodName.GetStableHashCode(),
        };
        foreach (var p in parameters) ZRpc.WriteParameter(data.m_parameters, p);
        if (targetPeerID == ZNet.GetUID() || targetPeerID == Everybody) HandleRoutedRPC(data);
        if (targetPeerID != ZNet.GetUID()) RouteRPC(data);
    }

    /// <summary>A routed call that a peer sent: run here when meant for the server or everybody, passed on otherwise.</summary>
    public void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        if (data.m_targetPeerID == ZNet.GetUID() || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        if (data.m_targetPeerID != ZNet.GetUID()) RouteRPC(data);
    }

    /// <summary>Sends a routed call to the peers it is meant for, never back to its sender.</summary>
    public void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        foreach (var peer in m_peers.ToList())
            if (peer.IsReady() && peer.m_uid != rpcData.m_senderPeerID && (rpcData.m_targetPeerID == Everybody || peer.m_uid == rpcData.m_targetPeerID))
                peer.m_rpc.Invoke("RoutedRPC", pkg);
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var method)) method.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        var zdo = ZDOMan.instance.GetZDO(data.m_targetZDO);
        var view = zdo == null || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(zdo);
        if (view) view.HandleRoutedRPC(data);
    }
}
