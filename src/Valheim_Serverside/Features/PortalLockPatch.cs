using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using Valheim_Serverside.FeatureConfig;

namespace Valheim_Serverside.Features
{
	public partial class PortalLock
	{
		// Sending: ZDOMan::SendZDOs serializes the objects for one peer at a time. A portal that
		// a client may not use is sent with its partner taken away, so that the connection
		// renders as unconnected on that client.
		[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SendZDOs))]
		public static class ZDOMan_SendZDOs_Patch
		{
			/// <summary>
			/// A null peer leaves the sending peer unset, and every portal is then sent unchanged.
			/// </summary>
			static void Prefix(ZDOMan.ZDOPeer peer) =>
				s_sendingTo = peer?.m_peer;

			/// <summary>
			/// A finalizer, so the sending peer is cleared even when SendZDOs throws.
			/// </summary>
			static void Finalizer() =>
				s_sendingTo = null;
		}
		public struct Swapped
		{
			public bool swapped;
			public ZDOID target;
		}
		[HarmonyPatch(typeof(ZDO), nameof(ZDO.Serialize), new Type[] { typeof(ZPackage) })]
		public static class ZDO_Serialize_Patch
		{
			// Removes the connection just for this serialization; the finalizer restores it.
			static void Prefix(ZDO __instance, out Swapped __state)
			{
				__state = default;
				var peer = s_sendingTo;
				if (peer == null || !PluginConfiguration.Configuration.portalLockEnabled.Value)
					return;
				try
				{
					if (!Ready() || !s_portalPrefabs.Contains(__instance.GetPrefab()))
						return;
					var connection = __instance.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
					bool hide = !connection.IsNone() && !MayUse(__instance, peer);
					// Records every portal sent, hidden or not, so that Tick can resend it when
					// the answer changes.
					s_sent[new KeyValuePair<long, ZDOID>(peer.m_uid, __instance.m_uid)] = new Sent
					{
						hidden = hide,
						revision = __instance.DataRevision
					};
					if (hide)
					{
						ZDOExtraData.SetConnection(__instance.m_uid, ZDOExtraData.ConnectionType.Portal, ZDOID.None);
						__state = new Swapped { swapped = true, target = connection };
					}
				}
				catch (Exception e)
				{
					Fault(e);
				}
			}

			// Runs even when Serialize throws, so the server's own connection is never left
			// cleared.
			static void Finalizer(ZDO __instance, Swapped __state)
			{
				if (__state.swapped)
					ZDOExtraData.SetConnection(__instance.m_uid, ZDOExtraData.ConnectionType.Portal, __state.target);
			}
		}

		// Matching: a portal is only paired with an unconnected portal of the same name
		// whose people are compatible with its own (Compatible).
		[HarmonyPatch(typeof(Game), nameof(Game.FindRandomUnconnectedPortal))]
		public static class Game_FindRandomUnconnectedPortal_Patch
		{
			/// <summary>
			/// Replaces the game's matching with a candidate list filtered by Compatible. The
			/// random pick stays as before. If not ready, or on a fault, the original method runs.
			/// </summary>
			static bool Prefix(Game __instance, List<ZDO> portals, ZDO skip, string tag, ref ZDO __result)
			{
				if (!PluginConfiguration.Configuration.portalLockEnabled.Value || !ZNet.instance || !ZNet.instance.IsServer())
					return true;
				try
				{
					if (!Ready())
						return true;
					var candidates = new List<ZDO>();
					bool rejected = false; // whether a candidate was turned away as incompatible
					foreach (var portal in portals)
					{
						if (portal == skip || portal.GetString(ZDOVars.s_tag, "") != tag)
							continue;
						if (portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None)
							continue; // already connected
						if (s_isConnecting != null && (bool)s_isConnecting.Invoke(__instance, new object[] { portal }))
							continue;
						if (!Compatible(skip, portal))
						{
							rejected = true;
							if (s_logged.Add($"pair/{skip.m_uid}/{portal.m_uid}"))
								ServersidePlugin.logger.LogInfo("Portal lock: the portals named '" + tag + "' at " + Where(skip) + " and " + Where(portal) + " have no person in common (builder or ward list); not connected");
							continue;
						}
						candidates.Add(portal);
					}
					// Recorded only when every candidate was refused for incompatibility, not when
					// there were none at all.
					if (rejected && candidates.Count == 0)
						s_unlinked[skip.m_uid] = Time.time; // the people who manage it are told when they stand at it (Tick)
					__result = candidates.Count == 0 ? null : candidates[UnityEngine.Random.Range(0, candidates.Count)];
					return false;
				}
				catch (Exception e)
				{
					Fault(e);
					return true;
				}
			}
		}

		// TeleportWorld::SetText's write (RPC_SetTag): refusing the call keeps the old name.
		[HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.RPC_SetTag))]
		public static class TeleportWorld_RPC_SetTag_Patch
		{
			static bool Prefix(TeleportWorld __instance, long sender, string tag)
			{
				if (!PluginConfiguration.Configuration.portalLockEnabled.Value || !ZNet.instance || !ZNet.instance.IsServer())
					return true;
				try
				{
					var nview = __instance.m_nview;
					var zdo = nview && nview.IsValid() ? nview.GetZDO() : null;
					var peer = ZNet.instance.GetPeer(sender);
					if (!Ready() || zdo == null || peer == null)
						return true;
					if (!MayManage(zdo, peer))
					{
						Refuse(peer, zdo, "change its name");
						return false;
					}
					// The new name is checked only after the management check has passed.
					return !RefuseKeepClear(peer, zdo, tag);
				}
				catch (Exception e)
				{
					Fault(e);
					return true;
				}
			}
		}
		// A renaming routed through the server is checked the same way before it is passed on.
		[HarmonyPatch(typeof(ZRoutedRpc), nameof(ZRoutedRpc.RouteRPC))]
		public static class ZRoutedRpc_RouteRPC_Patch
		{
			static bool Prefix(ZRoutedRpc.RoutedRPCData rpcData)
			{
				if (rpcData.m_methodHash != s_setTag || rpcData.m_targetZDO.IsNone()
					|| ZDOMan.instance == null || !ZNet.instance || !ZNet.instance.IsServer()
					|| !PluginConfiguration.Configuration.portalLockEnabled.Value)
					return true;
				try
				{
					var zdo = ZDOMan.instance.GetZDO(rpcData.m_targetZDO);
					var peer = ZNet.instance.GetPeer(rpcData.m_senderPeerID);
					if (!Ready() || !IsPortal(zdo) || peer == null)
						return true;
					if (!MayManage(zdo, peer))
					{
						Refuse(peer, zdo, "change its name");
						return false;
					}
					// The parameters are read from a copy, so the package that is passed on still
					// starts at the name.
					return !RefuseKeepClear(peer, zdo, new ZPackage(rpcData.m_parameters.GetArray()).ReadString());
				}
				catch (Exception e)
				{
					Fault(e);
					return true;
				}
			}
		}

		[HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.RPC_ZDOData))]
		public static class ZDOMan_RPC_ZDOData_Patch
		{
			static void Prefix(ZDOMan __instance, ZRpc rpc) =>
				s_receivingFrom = ZNet.instance && ZNet.instance.IsServer() && PluginConfiguration.Configuration.portalLockEnabled.Value ? __instance.FindPeer(rpc)?.m_peer : null;

			static void Finalizer() =>
				s_receivingFrom = null;
		}

		// Data for a portal from a peer that may not manage it is not taken: the portal is
		// handed back to the server, so that its data is sent again to everyone.
		[HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
		public static class ZDO_Deserialize_Patch
		{
			static bool Prefix(ZDO __instance)
			{
				var peer = s_receivingFrom;
				if (peer == null || !IsPortal(__instance))
					return true;
				try
				{
					if (MayManage(__instance, peer))
						return true;
					// The data is not read. Ownership goes back to the server, and the new
					// revision makes everyone receive the server's copy again.
					__instance.SetOwner(ZDOMan.GetSessionID());
					__instance.IncreaseDataRevision();
					if (s_logged.Add($"data/{peer.m_uid}/{__instance.m_uid}"))
						ServersidePlugin.logger.LogWarning("Portal lock: " + peer.m_playerName + " sent data for the portal at " + Where(__instance) + ", which they may not manage; not taken");
					return false;
				}
				catch (Exception e)
				{
					Fault(e);
					return true;
				}
			}
		}

		// Everything that reaches SetOwner is refused where the new owner may not manage a portal.
		[HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwner))]
		public static class ZDO_SetOwner_Patch
		{
			static bool Prefix(ZDO __instance, long uid)
			{
				// Giving ownership to the server itself, or to no one, is never refused.
				if (uid == 0 || s_portalPrefabs == null || !PluginConfiguration.Configuration.portalLockEnabled.Value
					|| !ZNet.instance || !ZNet.instance.IsServer() || uid == ZDOMan.GetSessionID() || !s_portalPrefabs.Contains(__instance.GetPrefab()))
					return true;
				try
				{
					// A peer that the server does not know is not refused.
					var owner = ZNet.instance.GetPeer(uid);
					// Refusing leaves the current owner in place.
					return owner == null || !Ready() || MayManage(__instance, owner);
				}
				catch (Exception e)
				{
					Fault(e);
					return true;
				}
			}
		}
	}
}
