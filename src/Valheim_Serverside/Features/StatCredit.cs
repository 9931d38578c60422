/*
 * Moves tree and rock hits that the server owns over to the attacking player's client, so that
 * client runs the hit instead of the server. Harmony prefixes on the damage RPCs call TakeOver.
 * TakeOver either lets the original run or records the object's new owner and queues a Pending
 * entry. The ZDOMan.Update postfix then calls Flush on every update. Flush forwards each queued
 * hit by routed RPC once the target peer has been sent the current owner revision. If the owner
 * has left, or GiveUpSeconds pass first, Flush replays the hit on the server through RunHere. The
 * static s_replaying flag lets those replays past the prefixes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    /// <summary>
    /// Gives skill progression to the player who does the work.
    ///
    /// A hit on a tree, a rock and so on runs where the object's owner is. When that is the
    /// server, no player gets credit for it.
    ///
    /// This moves ownership to the attacker and passes the hit on to the owning client,
    /// which then runs the hit itself.
    /// </summary>
    public class StatCredit : FeaturesLib.IFeature
    {
        // A peer that doesn't show up in time has gone without going through the disconnect path
        // (the game closed) and will never acknowledge anything.
        private const float GiveUpSeconds = 10f;

        // Set while a hit is replayed on the server, so the prefixes let it through.
        private static bool s_replaying;
        /// <summary>
        /// One queued hit. It holds the object, the peer to forward to, the component type and
        /// method name for a server replay, the RPC name for forwarding, the hit arguments without
        /// the sender, and the Time.time when it was queued.
        /// </summary>
        private class Pending { public ZDOID id; public long target; public Type component; public string method; public string rpc; public object[] args; public float since; }

        /// <summary>
        /// Entries stay in arrival order, and Flush relies on that order for hits on the same
        /// object.
        /// </summary>
        private static readonly List<Pending> s_pending = new();
        // Objects with a hit still waiting in this pass, so later hits on them keep their order.
        private static readonly HashSet<ZDOID> s_waiting = new();

        public bool FeatureEnabled() => PluginConfiguration.Configuration.fixStatCredit.Value;

        /// <summary>
        /// Returns true when the patched method should no longer run here.
        /// </summary>
        private static bool TakeOver(ZNetView nview, Type component, string method, string rpc, HitData hit, params object[] args)
        {
            // Returning false lets the original handler run unchanged: for replays, a null hit, a
            // client, or an invalid view.
            if (s_replaying || hit == null || !ZNet.instance || !ZNet.instance.IsServer()
                || nview == null || !nview.IsValid())
            {
                return false;
            }

            ZDO zdo = nview.GetZDO();
            long me = ZNet.GetUID();
            long owner = zdo.GetOwner();

            long target;
            if (owner == me)
            {
                // Nobody has touched this before, or whoever owned it has left. The attacker's
                // client then does the work.
                target = AttackerPeer(hit);
                // The attacker is not a Player, or is not a connected client that owns its own
                // character, so the server keeps the hit.
                if (target == 0)
                {
                    return false;
                }
                // Hand the object to the attacker; the hit is passed on once that client knows it owns it.
                zdo.SetOwner(target);
            }
            else if (owner != 0 && ZNet.instance.GetPeer(owner) != null)
            {
                // Another connected client owns it already, so the hit goes there.
                target = owner;
            }
            else
            {
                // The owner is 0, or is a peer that is no longer connected, so the hit runs where
                // it arrived.
                return false;
            }

            // Pushing the object into the peer's forced-send set gets the ownership change out
            // promptly, and Flush waits for it. Returning true skips the original handler.
            ForceSend(target, zdo.m_uid);
            s_pending.Add(new Pending { id = zdo.m_uid, target = target, component = component, method = method, rpc = rpc, args = args, since = Time.time });
            return true;
        }

        private static long AttackerPeer(HitData hit)
        {
            Player attacker = hit.GetAttacker() as Player;
            if (!attacker || !attacker.m_nview || !attacker.m_nview.IsValid())
            {
                return 0;
            }
            long owner = attacker.m_nview.GetZDO().GetOwner();
            // A player's character is owned by that player's client. The result is 0 when the
            // server owns it or the owner is not connected.
            return owner != ZNet.GetUID() && ZNet.instance.GetPeer(owner) != null ? owner : 0;
        }

        private static ZDOMan.ZDOPeer FindZDOPeer(long uid)
        {
            foreach (ZDOMan.ZDOPeer peer in ZDOMan.instance.m_peers)
            {
                if (peer.m_peer != null && peer.m_peer.m_uid == uid)
                {
                    return peer;
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing when the peer has no sync entry.
        /// </summary>
        private static void ForceSend(long uid, ZDOID id) => FindZDOPeer(uid)?.m_forceSend.Add(id);

        private static bool KnowsOwner(long uid, ZDO zdo)
        {
            ZDOMan.ZDOPeer peer = FindZDOPeer(uid);
            // The owner revision recorded for this peer must equal the ZDO's current one. Only
            // then has the peer been sent the latest ownership, and the forwarded RPC reaches a
            // client that knows it owns the object.
            return peer != null && peer.m_zdos.TryGetValue(zdo.m_uid, out ZDOMan.ZDOPeer.PeerZDOInfo info)
                && info.m_ownerRevision == zdo.OwnerRevision;
        }

        private static void Flush()
        {
            // Checking peers here is not free, and the list is almost always empty.
            if (s_pending.Count == 0)
            {
                return;
            }

            long me = ZNet.GetUID();
            s_waiting.Clear();

            for (int i = 0; i < s_pending.Count; i++)
            {
                Pending p = s_pending[i];
                // Say hits A and B are queued on one tree and A is still waiting. B is skipped
                // this pass, so it can never reach the client before A.
                if (s_waiting.Contains(p.id))
                {
                    continue;
                }

                ZDO zdo = ZDOMan.instance.GetZDO(p.id);
                // An object that no longer exists drops its entry.
                bool done = true;
                if (zdo != null)
                {
                    if (zdo.GetOwner() == me || zdo.GetOwner() == 0)
                    {
                        // The owner left in the meantime and we are running the hit ourselves.
                        RunHere(zdo, p);
                    }
                    else
                    {
                        // Ownership may have moved since queuing, so the hit follows the current
                        // owner.
                        p.target = zdo.GetOwner();
                        if (KnowsOwner(p.target, zdo))
                        {
                            ZRoutedRpc.instance.InvokeRoutedRPC(p.target, p.id, p.rpc, p.args);
                        }
                        else if (ZNet.instance.GetPeer(p.target) == null || Time.time - p.since > GiveUpSeconds)
                        {
                            // The owner is gone or never caught up, so the server takes the
                            // object back and does the work.
                            ServersidePlugin.logger.LogDebug($"StatCredit: {p.method} for {p.id} could not be passed on to {p.target}; run on the server");
                            // The server takes ownership back first, so the replayed handler runs
                            // as the owner.
                            zdo.SetOwner(me);
                            RunHere(zdo, p);
                        }
                        else
                        {
                            // Kept for the next pass, and its id blocks later entries for the same
                            // object.
                            done = false;
                        }
                    }
                }

                if (done)
                {
                    // The decrement makes up for the shift after removal, so the next entry is not
                    // skipped.
                    s_pending.RemoveAt(i--);
                }
                else
                {
                    s_waiting.Add(p.id);
                }
            }
        }

        private static void RunHere(ZDO zdo, Pending p)
        {
            // If the object is not loaded on the server, nothing runs and Flush still drops the
            // entry.
            ZNetView nview = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
            Component component = nview ? nview.GetComponent(p.component) : null;
            MethodInfo method = AccessTools.Method(p.component, p.method, null, null);
            if (!component || method == null)
            {
                return;
            }

            // The RPC handlers take the sender first. The prefixes let this call pass while
            // s_replaying is set.
            object[] args = new object[p.args.Length + 1];
            // The server's own UID fills the sender slot. For example, MineRock args {hit, 3}
            // become {uid, hit, 3}.
            args[0] = ZNet.GetUID();
            Array.Copy(p.args, 0, args, 1, p.args.Length);

            // The finally block clears the flag even if the handler throws, so later hits are not
            // let through by mistake.
            s_replaying = true;
            try
            {
                method.Invoke(component, args);
            }
            finally
            {
                s_replaying = false;
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "Update")]
        public static class ZDOMan_Update_Patch
        {
            private static void Postfix()
            {
                // Runs only on the server, after ZDOMan's own update for that frame.
                if (ZNet.instance && ZNet.instance.IsServer() && ZDOMan.instance != null)
                {
                    Flush();
                }
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        public static class TreeBase_RPC_Damage_Patch
        {
            /// <summary>
            /// A prefix returning false makes Harmony skip the original. Here the RPC name is the
            /// same as the method name.
            /// </summary>
            private static bool Prefix(TreeBase __instance, HitData hit)
                => !TakeOver(__instance.m_nview, typeof(TreeBase), nameof(TreeBase.RPC_Damage), nameof(TreeBase.RPC_Damage), hit, hit);
        }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        public static class TreeLog_RPC_Damage_Patch
        {
            private static bool Prefix(TreeLog __instance, HitData hit)
                => !TakeOver(__instance.m_nview, typeof(TreeLog), nameof(TreeLog.RPC_Damage), nameof(TreeLog.RPC_Damage), hit, hit);
        }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        public static class MineRock_RPC_Hit_Patch
        {
            /// <summary>
            /// MineRock's RPC is registered as "Hit", unlike its method name, so the two are passed
            /// separately. hitAreaIndex is carried along after the hit.
            /// </summary>
            private static bool Prefix(MineRock __instance, HitData hit, int hitAreaIndex)
                => !TakeOver(__instance.m_nview, typeof(MineRock), nameof(MineRock.RPC_Hit), "Hit", hit, hit, hitAreaIndex);
        }

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        public static class MineRock5_RPC_Damage_Patch
        {
            private static bool Prefix(MineRock5 __instance, HitData hit, int hitAreaIndex)
                => !TakeOver(__instance.m_nview, typeof(MineRock5), nameof(MineRock5.RPC_Damage), nameof(MineRock5.RPC_Damage), hit, hit, hitAreaIndex);
        }
    }
}
