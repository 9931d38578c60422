/*
 * Stand-in for the game's ZNetView, the link between a scene instance and its ZDO: the instance's
 * routed RPCs by method hash, run when a routed call names its ZDO.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    ZDO m_zdo;
    public readonly Dictionary<int, ZRoutedRpc.RoutedMethodBase> m_functions = new();

    void Awake() => m_zdo = ZNetScene.s_creating;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register(string name, Action<long> f) => m_functions[ZRoutedRpc.HashOf(name)] = new ZRoutedRpc.RoutedMethodBase(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[ZRoutedRpc.HashOf(name)] = new ZRoutedRpc.RoutedMethodBase(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[ZRoutedRpc.HashOf(name)] = new ZRoutedRpc.RoutedMethodBase(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[ZRoutedRpc.HashOf(name)] = new ZRoutedRpc.RoutedMethodBase(f);

    public void InvokeRPC(long targetID, string method, params object[] parameters) => ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(ZRoutedRpc.Everybody, method, parameters);

    public void HandleRoutedRPC(ZRoutedRpc.RoutedRPCData rpcData)
    {
        if (m_functions.TryGetValue(rpcData.m_methodHash, out var method)) method.Invoke(rpcData.m_senderPeerID, rpcData.m_parameters);
    }
}
