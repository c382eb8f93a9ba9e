/*
 * Runs a server and a client in one process by stepping each ZNet's Update alternately. Before
 * each step, ZNet.instance and the static plugin flag are switched to that side. Join starts a
 * world as server on a free loopback port, records its heights, and connects a client until it
 * stops connecting. The tests then check the connection status, the log, the peer counts and
 * whether the client generated the server's heights. Leave destroys both sides and turns the
 * plugin back on.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace OpenWaters.Tests;

/// <summary>
/// A started world served on this machine and a client joining it, in one process: each side runs
/// its frames with its own ZNet as the instance and the plugin on or off as that side has it.
/// </summary>
public class MultiplayerTests
{
    /// <summary>
    /// ZNet's Update is not public, so it is called through reflection to step each side by hand.
    /// </summary>
    private static readonly MethodInfo Update = typeof(ZNet).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

    [Fact]
    public void AClientWithThePluginReceivesTheServerSettingsAndGeneratesTheSameWorld()
    {
        Game.CreateWorld("NetFew", "net-seed", WorldSettings.FewIslands, 1, true);
        (ZNet server, ZNet client) = Join("NetFew", true, true, out float[] serverHeights);
        try
        {
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            WorldSettings settings = GenerationSession.Current.Settings;
            Assert.Equal((WorldSettings.FewIslands, 1, true), (settings.IslandAmount, settings.StartBiomeLimit, settings.ExcludeMountains));
            // The client's generator now runs with the received settings, so its heights must
            // equal the ones recorded on the server.
            Assert.Equal(serverHeights, JobTests.Heights(500f));
        }
        finally
        {
            Leave(server, client);
        }
    }

    [Fact]
    public void AClientWithoutThePluginIsRefusedWithTheVersionErrorAndKicked()
    {
        Game.CreateWorld("NetRefused", "net-seed", WorldSettings.MediumIslands);
        (ZNet server, ZNet client) = Join("NetRefused", false, true, out _);
        try
        {
            Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.GetConnectionStatus());
            // The server must have dropped the refused client's peer as well.
            Assert.Equal(0, server.GetPeerConnections());
            Assert.Contains("Kicked a client without Open Waters.", Game.TakeLog());
        }
        finally
        {
            Leave(server, client);
        }
    }

    [Fact]
    public void AClientWithThePluginJoiningAServerWithoutItPlaysVanilla()
    {
        Game.CreateWorld("NetPlainServer", "net-seed", WorldSettings.VanillaIslands);
        Game.CreateWorld("NetPlainFew", "net-seed", WorldSettings.FewIslands);
        Game.StartWorld("NetPlainFew");
        float[] few = JobTests.Heights(500f);
        (ZNet server, ZNet client) = Join("NetPlainServer", true, false, out float[] serverHeights);
        try
        {
            Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
            Assert.Contains("Server does not use Open Waters; playing a vanilla world.", Game.TakeLog());
            Assert.Equal(serverHeights, JobTests.Heights(500f));
            // The server world uses the same seed as the Few world. Matching the server while
            // differing from Few shows that the client's plugin did not reshape the terrain.
            Assert.NotEqual(few, serverHeights);
        }
        finally
        {
            Leave(server, client);
        }
    }

    /// <summary>
    /// The first three payloads are strings written where the settings text goes. The last is an
    /// int written in the string's place.
    /// </summary>
    public static IEnumerable<object[]> Unacceptable => new[]
    {
        new object[] { "OWS2:islandAmount=0" },
        new object[] { "OWS1:islandAmount=0" },
        new object[] { "OWS1:" + WorldSettingsCodec.Serialize(new WorldSettings(0, 10000, 0, 0, false, generatorVersion: 2), "net-seed") },
        // A length prefix of 127 with 11 bytes left.
        new object[] { 127 }
    };

    [Theory]
    [MemberData(nameof(Unacceptable))]
    public void AClientThatCannotAcceptThePayloadTellsTheServerShowsAPopupAndLeaves(object payload)
    {
        Game.CreateWorld("NetBadPayload", "net-seed", WorldSettings.VanillaIslands);
        (ZNet server, ZNet client) = Join("NetBadPayload", true, true, out _);
        try
        {
            // This builds a PeerInfo package in the order the handler reads it: world name, seed
            // name, seed, generator version, payload and a double. SetPos(0) rewinds it for
            // reading.
            var pkg = new ZPackage();
            pkg.Write("NetBadPayload");
            pkg.Write("net-seed");
            pkg.Write(ZNet.m_world.m_seed);
            pkg.Write(ZNet.m_world.m_worldGenVersion);
            if (payload is string text) pkg.Write(text);
            else pkg.Write((int)payload);
            pkg.Write(1.0);
            pkg.SetPos(0);
            // The client's private peer list is read through reflection. Its first peer is the
            // link to the server.
            var peers = (List<ZNetPeer>)typeof(ZNet).GetField("m_peers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client);
            // The handler runs as the client, so the client must be the instance while it runs.
            ZNet.instance = client;
            Game.TakeLog();
            client.RPC_PeerInfo(peers[0].m_rpc, pkg);
            // Only the server is stepped, at most 200 times, until it has dropped the client.
            for (int i = 0; i < 200 && server.GetPeerConnections() > 0; i++) Step(server);

            string log = Game.TakeLog();
            Assert.Contains("[Popup] Open Waters: incompatible world settings: ", log);
            Assert.Contains("A client rejected the world settings: ", log);
            Assert.Equal(0, server.GetPeerConnections());
            Assert.Equal(0, client.GetPeerConnections());
        }
        finally
        {
            Leave(server, client);
        }
    }

    /// <summary>
    /// Starts the world as its server, notes its heights, then connects a client to it and runs
    /// both until the client is no longer connecting.
    /// </summary>
    private static (ZNet Server, ZNet Client) Join(string world, bool clientPlugin, bool serverPlugin, out float[] serverHeights)
    {
        OpenWatersSettings.Enabled = serverPlugin;
        Game.StartWorld(world);
        serverHeights = JobTests.Heights(500f);
        ZNet server = ZNet.instance;
        // Listening on port 0 makes the OS choose a free port. The probe is stopped so that the
        // server can open that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server.OpenServer(port);

        ZNet client = new GameObject("Client").AddComponent<ZNet>();
        // The plugin flag is one static value shared by both sides, so it is switched before each
        // side's step.
        OpenWatersSettings.Enabled = clientPlugin;
        client.Connect("127.0.0.1", port);
        for (int i = 0; i < 500 && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connecting; i++)
        {
            OpenWatersSettings.Enabled = serverPlugin;
            Step(server);
            OpenWatersSettings.Enabled = clientPlugin;
            Step(client);
        }
        // The flag is put back to on so that later tests start with the plugin enabled.
        OpenWatersSettings.Enabled = true;
        return (server, client);
    }

    private static void Step(ZNet side)
    {
        // Code run by Update reads the static instance, so it must point to the side being
        // stepped.
        ZNet.instance = side;
        Update.Invoke(side, null);
        // The short sleep gives the loopback sockets time to deliver between steps.
        Thread.Sleep(2);
    }

    private static void Leave(ZNet server, ZNet client)
    {
        UnityEngine.Object.Destroy(client.gameObject);
        UnityEngine.Object.Destroy(server.gameObject);
        OpenWatersSettings.Enabled = true;
    }
}
