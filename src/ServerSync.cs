/*
 * Adds a mod version handshake on top of Valheim's connection flow. When a connection opens, each
 * side registers a version-check RPC and sends its own ModVersion; the receiver records a mismatch
 * message, and the server also rejects a mismatched peer or, on a match, marks it validated. The
 * server then refuses peer info from any connection not in that list and drops connections from it
 * on disconnect, while the connect-failure screen shows the recorded message.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;

namespace BeastRunes
{
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    public static class RegisterAndCheckVersion
    {
        static void Prefix(ZNetPeer peer, ref ZNet __instance)
        {
            peer.m_rpc.Register<ZPackage>($"{BeastRunesPlugin.ModName}_VersionCheck", RpcHandlers.RPC_VersionCheck);

            ZPackage zpackage = new ZPackage();
            zpackage.Write(BeastRunesPlugin.ModVersion);
            peer.m_rpc.Invoke($"{BeastRunesPlugin.ModName}_VersionCheck", zpackage);
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    public static class VerifyClient
    {
        private static bool Prefix(ZRpc rpc, ZPackage pkg, ref ZNet __instance)
        {
            // Returning false skips the original and blocks the login; clients always pass, and
            // the server passes only peers whose version check has already succeeded.
            if (!__instance.IsServer() || RpcHandlers.ValidatedPeers.Contains(rpc)) return true;
            rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            return false;
        }

        private static void Postfix(ZNet __instance)
        {
            // Harmony runs this postfix even when the prefix skipped the original, so the empty
            // RequestAdminSync call goes to the server peer on every peer info.
            ZRoutedRpc.instance!.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), "RequestAdminSync",
                new ZPackage());
        }
    }

    [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
    public class ShowConnectionError
    {
        private static void Postfix(FejdStartup __instance)
        {
            if (__instance.m_connectionFailedPanel.activeSelf)
            {
                __instance.m_connectionFailedError.fontSizeMax = 25f;
                __instance.m_connectionFailedError.fontSizeMin = 15f;
                // Example: with 1.0.2 installed and 1.0.1 received, the appended lines read
                // "ToolOfTheTrade Installed: 1.0.2" and "Needed: 1.0.1".
                __instance.m_connectionFailedError.text +=
                    "\n" +
                    BeastRunesPlugin.ConnectionError;
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
    public static class RemoveDisconnectedPeerFromVerified
    {
        private static void Prefix(ZNetPeer peer, ref ZNet __instance)
        {
            if (!__instance.IsServer()) return;
            // Keeps the list from holding the closed connection's ZRpc; only the server ever adds
            // to it.
            RpcHandlers.ValidatedPeers.Remove(peer.m_rpc);
        }
    }

    public static class RpcHandlers
    {
        public static readonly List<ZRpc> ValidatedPeers = new();

        public static void RPC_VersionCheck(ZRpc rpc, ZPackage pkg)
        {
            string version = pkg.ReadString();
            // Any string other than the exact ModVersion counts as a mismatch; both sides record
            // the message, but only the server sends the version error.
            if (version != BeastRunesPlugin.ModVersion)
            {
                BeastRunesPlugin.ConnectionError =
                    $"{BeastRunesPlugin.ModName} Installed: {BeastRunesPlugin.ModVersion}\n Needed: {version}";
                if (!ZNet.instance.IsServer()) return;
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                return;
            }

            if (!ZNet.instance.IsServer()) return;
            ValidatedPeers.Add(rpc);
        }
    }
}
