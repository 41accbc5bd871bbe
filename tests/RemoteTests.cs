/*
 * Tests the routed-RPC protocol between client and server by recording what one side sends and
 * replaying those argument packages into the other side's HandleRoutedRPC. World.Stop and Start
 * switch the mode but keep the world name, so packages recorded in one session reach a fresh
 * session of the other kind. Pkg forges raw packages in the sender's field order, which lets tests
 * hand in foreign, oversized or hand-built messages. ClientLinker.NearLinks is static and outlives
 * a World, so each test saves it first and restores it in finally.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CyvaRen.Tests;

public class RemoteTests
{
    /// <summary>
    /// ServerUid is the server as the client sees it, ClientUid is the client as the server sees
    /// it, and Stranger is any other peer whose packages the client must ignore.
    /// </summary>
    private const long ServerUid = 900, ClientUid = 901, Stranger = 555;

    /// <summary>A package holding the given values in order, as the sending side writes it.</summary>
    internal static ZPackage Pkg(params object[] values)
    {
        var package = new ZPackage();
        foreach (var value in values)
        {
            // Only these five types are written. A value of any other type, such as a long, is
            // skipped without error and leaves no field.
            switch (value)
            {
                case int i: package.Write(i); break;
                case float f: package.Write(f); break;
                case bool b: package.Write(b); break;
                case string s: package.Write(s); break;
                case ZDOID id: package.Write(id); break;
            }
        }
        return package;
    }

    [Fact]
    public void ClientRequestsThroughServer_RepliesAppliedOnClient()
    {
        var world = new World(mode: "client", config: "[Client]\nLanguage = Ukrainian\n", name: "Remote");
        var near = ClientLinker.NearLinks;
        try
        {
            // Client: the hello waits for the server peer, then goes out once; a request reaches the server peer.
            world.Run(0.5f);
            Assert.Empty(World.Sent(Net.HelloRpc));
            ZNet.instance.AddPeer(ServerUid, Vector3.zero, 0);
            world.Run(1f);
            var hello = World.Sent(Net.HelloRpc).Single();
            Net.SendRequest(LinkOp.NearInfo, ZDOID.None, ZDOID.None, LinkRole.Input);
            var request = World.Sent(Net.RequestRpc).Single();
            // The hello and the request are both addressed to the server peer's uid, not
            // broadcast.
            Assert.Equal((ServerUid, ServerUid), (hello.Target, request.Target));

            // Server: keeps the peer's hello, answers a link request and the client's near request; a peer
            // that left has no features.
            world.Stop();
            world.Start("server", "Remote");
            var peer = ZNet.instance.AddPeer(ClientUid, new Vector3(0f, 0f, -3f), 7);
            var smelter = World.Zdo(world.Spawn("smelter", 0f));
            var chest = World.Zdo(world.Spawn("piece_chest_wood", 4f));
            world.Run(1f);
            // The peer is connected but has no feature bits until its hello is handed in.
            Assert.False(Net.PeerHas(ClientUid, Net.StatsFeature));
            ZRoutedRpc.instance.HandleRoutedRPC(ClientUid, Net.HelloRpc, hello.Args);
            Assert.True(Net.PeerHas(ClientUid, Net.StatsFeature));
            // A hand-built Link request with fields in the order protocol, op, station uid, chest
            // uid, role, features. The server answers with a TextRpc and a LinksRpc for the
            // smelter, and the replayed NearInfo request then adds a NearRpc.
            ZRoutedRpc.instance.HandleRoutedRPC(ClientUid, Net.RequestRpc,
                Pkg(Net.Protocol, (int)LinkOp.Link, smelter.m_uid, chest.m_uid, (int)LinkRole.Input, Net.TextFeature));
            ZRoutedRpc.instance.HandleRoutedRPC(ClientUid, Net.RequestRpc, request.Args);
            // Only calls targeted at ClientUid are kept, in sending order, so each reply can be
            // replayed by index below.
            var replies = ZRoutedRpc.instance.m_sent.Where(c => c.Target == ClientUid).ToList();
            Assert.Equal(new[] { Net.TextRpc, Net.LinksRpc, Net.NearRpc }, replies.Select(c => c.Method));
            // Removing the peer from m_peers is enough for PeerHas to forget its features.
            ZNet.instance.m_peers.Remove(peer);
            Assert.False(Net.PeerHas(ClientUid, Net.StatsFeature));

            // Client again, a new connection: a new hello; the replies are applied.
            world.Stop();
            world.Start("client", "Remote");
            ZNet.instance.AddPeer(ServerUid, Vector3.zero, 0);
            world.Run(0.5f);
            Assert.Single(World.Sent(Net.HelloRpc));
            // The TextRpc is rendered on the client in its configured language, here Ukrainian.
            // The 4 m is the chest's distance from the smelter (x 4 against x 0).
            ZRoutedRpc.instance.HandleRoutedRPC(ServerUid, replies[0].Method, replies[0].Args);
            Assert.Equal("Скриню прив'язано як вхід (4 м)", world.LastShown);
            ZRoutedRpc.instance.HandleRoutedRPC(ServerUid, replies[1].Method, replies[1].Args);
            // LinksRpc fills the client's cached lists for that station, and the lists are indexed
            // by LinkRole.
            Assert.Equal(new[] { chest.m_uid }, ClientLinker.StationLinks(smelter.m_uid).Lists[(int)LinkRole.Input]);
            ZRoutedRpc.instance.HandleRoutedRPC(ServerUid, replies[2].Method, replies[2].Args);
            // NearRpc replaces NearLinks with exactly one station entry whose input list holds the
            // chest.
            var (station, lists) = ClientLinker.NearLinks.Single();
            Assert.Equal((smelter.m_uid, chest.m_uid), (station, lists[(int)LinkRole.Input].Single()));
        }
        finally
        {
            // Put the static back so a later test does not see this test's near links.
            ClientLinker.NearLinks = near;
            world.Dispose();
        }
    }

    [Fact]
    public void Client_DropsPackagesFromOthersOrOutOfRange_AppliesServers()
    {
        var world = new World(mode: "client");
        var near = ClientLinker.NearLinks;
        try
        {
            ZNet.instance.AddPeer(ServerUid, Vector3.zero, 0);
            world.Run(0.5f);
            // Both ids carry the server's uid and are never spawned, because only the client's
            // caches are checked.
            ZDOID station = new(ServerUid, 4242), other = new(ServerUid, 4243);
            // Each package is laid out as its handler reads it. LinksRpc holds a flag, the
            // station, then a count-prefixed list per role: one input (station) and two empty
            // lists. NearRpc holds a count of 1 entry for other, with lists of 0, 0 and 1 id, so
            // station lands in the output list. TextRpc holds a key, an argument count of 1 and
            // the argument "2". StatRpc holds kind, item key, amount 3 and a flag.
            var packages = new (string Method, object Arg)[]
            {
                (Net.MessageRpc, "as sent"),
                (Net.TextRpc, Pkg("srv.unlinked_all", 1, "2")),
                (Net.LinksRpc, Pkg(false, station, 1, station, 0, 0)),
                (Net.NearRpc, Pkg(1, other, 0, 0, 1, station)),
                (Net.SkillRpc, Pkg((int)Skills.SkillType.Cooking, 0.4f, "CookedMeat")),
                (Net.StatRpc, Pkg((int)StatKind.ItemPickup, "$item_copper", 3, false)),
            };
            void Hand(long sender, string method, object arg) => ZRoutedRpc.instance.HandleRoutedRPC(sender, method, arg);
            // Checks every place a package could land: shown text, station links, near links,
            // raised skills and pickup stats.
            void NothingApplied()
            {
                Assert.Empty(world.Shown);
                Assert.Null(ClientLinker.StationLinks(station));
                Assert.Same(near, ClientLinker.NearLinks);
                Assert.Empty(world.Player.m_skillRaised);
                Assert.Empty(Game.instance.m_playerProfile.m_itemPickupStats);
            }

            // A peer that is not the server gets nothing applied, whatever the package.
            foreach (var (method, arg) in packages) Hand(Stranger, method, arg);
            NothingApplied();
            // Oversized counts from the real server: 17 text arguments, 1001 link ids and 5001
            // near entries. Each whole package is dropped rather than partly applied.
            Hand(ServerUid, Net.TextRpc, Pkg(new object[] { "srv.unlinked_all", 17 }.Concat(Enumerable.Repeat<object>("2", 17)).ToArray()));
            Hand(ServerUid, Net.LinksRpc, Pkg(new object[] { false, station, 1001 }.Concat(Enumerable.Repeat<object>(station, 1001)).Concat(new object[] { 0, 0 }).ToArray()));
            Hand(ServerUid, Net.NearRpc, Pkg(new object[] { 5001 }.Concat(Enumerable.Repeat(new object[] { station, 0, 0, 0 }, 5001).SelectMany(s => s)).ToArray()));
            NothingApplied();

            // The same packages from the server are applied. MessageRpc is shown verbatim, and the
            // text key is rendered with its argument.
            foreach (var (method, arg) in packages) Hand(ServerUid, method, arg);
            Assert.Equal(new[] { "as sent", "Unlinked chests: 2" }, world.Shown);
            Assert.Equal(new[] { station }, ClientLinker.StationLinks(station).Lists[(int)LinkRole.Input]);
            Assert.Equal(new[] { station }, ClientLinker.NearLinks.Single().Item2[(int)LinkRole.Output]);
            Assert.Equal(0.4f, world.Player.m_skillRaised[Skills.SkillType.Cooking]);
            // The StatRpc amount 3 goes to the per-item pickup stat, while ItemsPickedUp rises by
            // only 1 for the one package.
            Assert.Equal(3f, Game.instance.m_playerProfile.m_itemPickupStats["$item_copper"]);
            Assert.Equal(1f, Game.instance.m_playerProfile.m_playerStats[PlayerStatType.ItemsPickedUp]);
        }
        finally
        {
            ClientLinker.NearLinks = near;
            world.Dispose();
        }
    }

    [Fact]
    public void ServerKeepsClaimedChestThroughRelease_ShutdownReleasesSavesAndClears()
    {
        var world = new World(mode: "server", name: "Own");
        try
        {
            // Far from the server's reference position: the game's release would take the chests away.
            ZNet.instance.AddPeer(ClientUid, new Vector3(200f, 0f, -3f), 7);
            var smelter = World.Zdo(world.Spawn("smelter", 200f));
            var input = World.Zdo(world.Spawn("piece_chest_wood", 204f));
            var fuel = World.Zdo(world.Spawn("piece_chest_wood", 196f));
            // The client owns all three, so the server must claim a chest before it can move that
            // chest's items.
            foreach (var zdo in new[] { smelter, input, fuel }) zdo.SetOwner(ClientUid);
            world.Run(1f);
            // Sends a hand-built request from the client for the smelter and the given chest.
            void Ask(LinkOp op, ZDO chest, LinkRole role) => ZRoutedRpc.instance.HandleRoutedRPC(ClientUid, Net.RequestRpc,
                Pkg(Net.Protocol, (int)op, smelter.m_uid, chest.m_uid, (int)role, Net.TextFeature));
            Ask(LinkOp.Link, input, LinkRole.Input);
            Ask(LinkOp.Link, fuel, LinkRole.Fuel);
            var self = ZDOMan.GetSessionID();
            // Steps up to 60 quarter-seconds (15 s) until the server owns the chest. One more step
            // follows, after which the server must still own it, so the game's release did not
            // take it back despite the distance.
            void RunUntilClaimed(ZDO chest)
            {
                for (var i = 0; i < 60 && chest.GetOwner() != self; i++) Frame.Step(0.25f);
                Frame.Step(0.25f);
                Assert.Equal(self, chest.GetOwner());
            }

            GameContent.Put(input, "CopperOre", 10);
            RunUntilClaimed(input);
            world.Run(1f);
            // Once the ore has gone to the smelter, the claim is handed back to the client that
            // owned the chest.
            Assert.Equal(ClientUid, input.GetOwner());
            Assert.NotEmpty(World.Sent("RPC_AddOre", smelter));

            // Shut down while the fuel chest is claimed and an unlink is not saved yet.
            GameContent.Put(fuel, "Coal", 10);
            RunUntilClaimed(fuel);
            // Queues an unlink that has not been written to disk when the world stops.
            Ask(LinkOp.Unlink, input, LinkRole.Input);
            world.Stop();
            // Stopping releases the still-claimed fuel chest back to its previous owner.
            Assert.Equal(ClientUid, fuel.GetOwner());
            // The file starts with a header line, then one line per link: station prefab@position,
            // a tab, the role as a number, a tab, and the chest prefab@position. Only the fuel
            // link at x 196 is left, as role 1, so the pending unlink was saved during shutdown.
            Assert.Equal(new[] { "# CyvaRen links v2", "smelter@200.00,0.00,0.00\t1\tpiece_chest_wood@196.00,0.00,0.00" },
                File.ReadAllLines(Path.Combine(world.Root, "worlds_local", "Own.cyvaren.txt")));
            Assert.False(LinkStore.Loaded);
            Assert.Empty(LinkStore.All);
        }
        finally { world.Dispose(); }
        // After Dispose, the ReleaseZDOS patch must no longer list the plugin among its owners.
        var release = AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.ReleaseZDOS));
        Assert.True(Harmony.GetPatchInfo(release) is not { } info || !info.Owners.Contains(Plugin.Guid));
    }
}
