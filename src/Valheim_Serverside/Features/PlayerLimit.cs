/*
 * Changes how many players the server admits by rewriting the game's join check to call MaxPlayers
 * in place of its fixed limit. It also reports the same value to Steam once the server registers
 * its listing. Both patches read the configuration through MaxPlayers, so the join check and the
 * listing always agree.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using FeaturesLib;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace Valheim_Serverside.Features
{
    public class PlayerLimit : IFeature
    {
        public const int VanillaMaxPlayers = 10;

        /// <summary>
        /// Enabled whenever the configured value is not 10. A configured 0 or 100 still enables it,
        /// and MaxPlayers then clamps that value.
        /// </summary>
        public bool FeatureEnabled() => PluginConfiguration.Configuration.maxPlayers.Value != VanillaMaxPlayers;

        /// <summary>
        /// Kept within 1 to 64, so a configured 100 gives 64 and a configured 0 gives 1.
        /// </summary>
        public static int MaxPlayers() => Mathf.Clamp(PluginConfiguration.Configuration.maxPlayers.Value, 1, 64);

        /* the game refuses a connection once as many players have joined as its fixed limit allows;
         * that limit is replaced by the configured one */
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        public static class ZNet_RPC_PeerInfo_Patch
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var GetNrOfPlayers = AccessTools.Method(typeof(ZNet), "GetNrOfPlayers");
                var MaxPlayers = AccessTools.Method(typeof(PlayerLimit), nameof(PlayerLimit.MaxPlayers));
                var code = new List<CodeInstruction>(instructions);
                var replaced = 0;
                for (var i = 0; i + 1 < code.Count; i++)
                {
                    /* asking how many have joined, then comparing that with the most that may join */
                    if (!code[i].Calls(GetNrOfPlayers) || !code[i + 1].LoadsConstant(VanillaMaxPlayers)) continue;

                    // Calling this static, argument-free method leaves one int on the stack, just
                    // as the constant load did, so the comparison that follows is unchanged.
                    var maxPlayers = new CodeInstruction(OpCodes.Call, MaxPlayers);
                    // Moving the labels and exception blocks of the replaced load onto the new
                    // instruction keeps branches that targeted it valid.
                    maxPlayers.labels.AddRange(code[i + 1].labels);
                    maxPlayers.blocks.AddRange(code[i + 1].blocks);
                    code[i + 1] = maxPlayers;
                    replaced++;
                }

                // Any count other than one aborts patching, rather than keeping the fixed limit or
                // rewriting more than one comparison.
                if (replaced != 1) throw new System.InvalidOperationException(
                    $"ZNet.RPC_PeerInfo: found {replaced} player limit check(s), expected 1. The game changed this method; the patch needs reviewing.");

                ServersidePlugin.logger.LogInfo(
                    $"Player limit: {PlayerLimit.MaxPlayers()} players may be in the game at once (the game: {VanillaMaxPlayers})");
                return code;
            }
        }

        /* the server's listing tells the matchmaking service the configured limit */
        [HarmonyPatch(typeof(ZSteamMatchmaking), "RegisterServer")]
        public static class ZSteamMatchmaking_RegisterServer_Patch
        {
            /// <summary>
            /// Runs after RegisterServer, so Steam's listed maximum is set last, to the clamped
            /// value.
            /// </summary>
            static void Postfix() =>
                SteamGameServer.SetMaxPlayerCount(PlayerLimit.MaxPlayers());
        }
    }
}
