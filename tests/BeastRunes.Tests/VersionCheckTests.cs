/*
 * Checks that the plugin's version handshake admits only peers that send the matching version
 * before their peer info, and that a client shows a version mismatch on the failed panel. Each
 * test builds throwaway ZNet objects or raw linked RPC pairs, runs them with World.Frame, then
 * reads peer uids and the static RpcHandlers.ValidatedPeers list. The constructor and Dispose
 * reset that list, the ZNet and ZRoutedRpc singletons and the connection error, so tests in the
 * "Game" collection, which xUnit runs one at a time, leave no state behind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace BeastRunes.Tests
{
    [Collection("Game")]
    public class VersionCheckTests : IDisposable
    {
        /// <summary>
        /// Name of the version-check RPC; Send invokes it before PeerInfo, which is the order the
        /// handshake needs.
        /// </summary>
        private const string Check = BeastRunesPlugin.ModName + "_VersionCheck";
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Kept at construction so Dispose can put the singletons back after a test's own ZNet
        /// objects have run.
        /// </summary>
        private readonly ZNet _net = ZNet.instance;
        private readonly ZRoutedRpc _routed = ZRoutedRpc.instance;
        private readonly string _error = BeastRunesPlugin.ConnectionError;

        /// <summary>
        /// ValidatedPeers is static and shared, so each test starts from an empty list.
        /// </summary>
        public VersionCheckTests(World world) => RpcHandlers.ValidatedPeers.Clear();

        public void Dispose()
        {
            // Destroys everything Net and the panel test registered in _made.
            _made.ForEach(UnityEngine.Object.Destroy);
            RpcHandlers.ValidatedPeers.Clear();
            BeastRunesPlugin.ConnectionError = _error;
            ZNet.ResetConnectionStatus();
            ZNet.instance = _net;
            ZRoutedRpc.instance = _routed;
        }

        private ZNet Net(bool server)
        {
            ZNet net = World.Wake<ZNet>(n => n.m_isServer = server);
            _made.Add(net.gameObject);
            return net;
        }

        /// <summary>A raw peer joined to <paramref name="net"/>; the far end records the errors it gets.</summary>
        private static (ZNetPeer Peer, ZRpc Far, List<int> Errors) Raw(ZNet net)
        {
            // The near end becomes the peer's RPC on net, and the far end plays the remote
            // machine, so "Error" messages sent to the peer arrive in errors.
            ZRpc near = new ZRpc(), far = new ZRpc();
            ZRpc.Link(near, far);
            var errors = new List<int>();
            far.Register<int>("Error", (_, e) => errors.Add(e));
            var peer = new ZNetPeer(near);
            net.OnNewConnection(peer);
            return (peer, far, errors);
        }

        private static void Send(ZRpc far, string version, long uid)
        {
            // A null version skips the check message and imitates a peer without the plugin;
            // PeerInfo is still sent with the given uid.
            if (version != null)
            {
                var v = new ZPackage();
                v.Write(version);
                far.Invoke(Check, v);
            }
            var info = new ZPackage();
            info.Write(uid);
            far.Invoke("PeerInfo", info);
        }

        [Fact]
        public void Server_and_client_with_the_plugin_validate_and_the_server_handles_the_peer_info()
        {
            ZNet server = Net(true), client = Net(false);
            var routed = new List<long>();
            server.GetRoutedRpc().Register("RequestAdminSync", (sender, _) => routed.Add(sender));

            // One frame is enough for both sides to finish the handshake.
            client.Connect(server);
            World.Frame();

            ZNetPeer peer = Assert.Single(server.m_peers);
            Assert.Equal(new[] { peer.m_rpc }, RpcHandlers.ValidatedPeers);
            Assert.Equal(client.GetUID(), peer.m_uid);
            Assert.Single(client.m_peers);
            Assert.Equal(ZNet.ConnectionStatus.None, ZNet.GetConnectionStatus());
            // Exactly one RequestAdminSync arrives, with the server's uid as sender, which shows
            // the server went on to handle the peer info.
            Assert.Equal(new[] { server.GetUID() }, routed);
        }

        [Fact]
        public void Server_refuses_a_peer_with_another_version_or_without_the_check()
        {
            ZNet server = Net(true);
            var other = Raw(server);
            var none = Raw(server);
            Send(other.Far, "1.0.3", 41);
            Send(none.Far, null, 42);
            World.Frame();
            // Far-end Update delivers the queued replies, so the error lists are filled.
            other.Far.Update();
            none.Far.Update();

            var refused = (int)ZNet.ConnectionStatus.ErrorVersion;
            // The wrong-version peer gets ErrorVersion twice and the peer without the check gets
            // it once; both uids stay 0 because PeerInfo was not applied.
            Assert.Equal(new[] { refused, refused }, other.Errors);
            Assert.Equal(new[] { refused }, none.Errors);
            Assert.Equal(0, other.Peer.m_uid);
            Assert.Equal(0, none.Peer.m_uid);
            Assert.Empty(RpcHandlers.ValidatedPeers);
        }

        [Fact]
        public void Client_that_gets_another_version_shows_both_versions_on_the_failed_panel()
        {
            FejdStartup menu = World.Wake<FejdStartup>(_ => { });
            _made.Add(menu.gameObject);
            _made.Add(menu.m_connectionFailedPanel);
            ZNet client = Net(false);
            var server = Raw(client);
            Send(server.Far, "1.0.3", 77);
            // The fake server sends the error itself, since a client never refuses a peer.
            server.Far.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            World.Frame();
            World.Frame();
            server.Far.Update();

            // A client passes peer info through, never refuses nor validates: the server decides.
            Assert.Equal(77, server.Peer.m_uid);
            Assert.Empty(server.Errors);
            Assert.Empty(RpcHandlers.ValidatedPeers);
            Assert.Empty(client.m_peers);
            Assert.True(menu.m_connectionFailedPanel.activeSelf);
            // The panel shows the status name, the locally installed version and the version the
            // server sent, "1.0.3".
            Assert.Equal("Connection failed: ErrorVersion\n" + BeastRunesPlugin.ModName + " Installed: " + BeastRunesPlugin.ModVersion + "\n Needed: 1.0.3",
                menu.m_connectionFailedError.text);
            Assert.Equal(15f, menu.m_connectionFailedError.fontSizeMin);
            Assert.Equal(25f, menu.m_connectionFailedError.fontSizeMax);
        }

        [Fact]
        public void Disconnect_drops_the_validation_so_the_same_connection_must_pass_the_check_again()
        {
            ZNet server = Net(true);
            var first = Raw(server);
            Send(first.Far, BeastRunesPlugin.ModVersion, 51);
            World.Frame();
            Assert.Equal(51, first.Peer.m_uid);
            var kept = Raw(server);
            Send(kept.Far, BeastRunesPlugin.ModVersion, 52);
            World.Frame();

            // Disconnect removes only that peer's RPC from ValidatedPeers, and the kept peer stays
            // validated.
            server.Disconnect(first.Peer);
            Assert.Equal(new[] { kept.Peer.m_rpc }, RpcHandlers.ValidatedPeers);

            // Reuses the same ZRpc object for a new peer. With no check sent, it gets ErrorVersion
            // and uid 0, so the earlier validation did not carry over.
            ZRpc.Link(first.Peer.m_rpc, first.Far);
            var again = new ZNetPeer(first.Peer.m_rpc);
            server.OnNewConnection(again);
            Send(first.Far, null, 53);
            World.Frame();
            first.Far.Update();
            Assert.Equal(0, again.m_uid);
            Assert.Equal(new[] { (int)ZNet.ConnectionStatus.ErrorVersion }, first.Errors);
        }
    }
}
