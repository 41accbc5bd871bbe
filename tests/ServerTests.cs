/*
 * Drives the server-side transfer loop in a simulated World. Stations and chests are spawned along
 * the x axis, linked by clicks, filled with GameContent.Put, and time is advanced with world.Run.
 * Results are read back as counts of the game's own station RPCs recorded by World.Sent, and as
 * chest contents. The tests cover fuel, input, output, wisp torches, cooking skill and achievement
 * credit sent to peers, and the kiln's extra woods, which depend on the owner's hello. Peers are
 * added with a position and a player id, and where their features matter they are greeted through
 * FromPeer with forged hello packages.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CyvaRen.Tests;

public class ServerTests
{
    private static ZDO Z(ZNetView view) => view.GetZDO();
    private static int Calls(string method, ZNetView station) => World.Sent(method, Z(station)).Count;
    private static string Contents(ZNetView chest) => GameContent.Contents(Z(chest));
    /// <summary>
    /// The point 0.5 up and 1.5 forward of the kiln. Drops placed here are treated as the kiln's
    /// output.
    /// </summary>
    private static Vector3 KilnOutput(ZNetView kiln) => kiln.transform.position + new Vector3(0f, 0.5f, 1.5f);

    /// <summary>A remote peer's package, handed in as the network would.</summary>
    private static void FromPeer(long uid, string method, params object[] values) =>
        ZRoutedRpc.instance.HandleRoutedRPC(uid, method, RemoteTests.Pkg(values));

    [Fact]
    public void Fuel_FromFuelChestOrElseInputChest_ChestLosesWhatWasSentAndRevisionBumped()
    {
        using var world = new World();
        var pit = world.Spawn("fire_pit", 0f);
        var fuelChest = world.Spawn("piece_chest_wood", 3f);
        var smelter = world.Spawn("smelter", 10f);
        var inputChest = world.Spawn("piece_chest_wood", 13f);
        world.Link(pit, fuelChest);
        world.Link(smelter, inputChest);
        GameContent.Put(Z(fuelChest), "Wood", 15);
        GameContent.Put(Z(inputChest), "Coal", 5);
        var revision = Z(fuelChest).DataRevision;

        // Eleven seconds is long enough for every transfer below to finish.
        world.Run(11f);

        // The pit takes 10 of the 15 wood, leaving 5. The smelter has no fuel chest, so all 5 coal
        // come from its input chest.
        Assert.Equal(10, Calls("RPC_AddFuel", pit));
        Assert.Equal(5, Calls("RPC_AddFuel", smelter));
        // Every AddFuel call targets the server's own session, because the server owns these
        // stations.
        Assert.All(World.Sent("RPC_AddFuel"), c => Assert.Equal(ZDOMan.GetSessionID(), c.Target));
        Assert.Equal("Wood x5", Contents(fuelChest));
        Assert.Equal("(empty)", Contents(inputChest));
        // The chest's DataRevision rose by at least RevisionBump, so clients see the changed
        // contents.
        Assert.True(Z(fuelChest).DataRevision >= revision + Plugin.RevisionBump.Value);
    }

    [Fact]
    public void FuelRules_RefillFractionShieldAtOnceSharedByFillBusyOrChangedChestWaits()
    {
        // With QuietSeconds at 10, a chest whose contents just changed is left alone for 10 s.
        using var world = new World(config: "[Server]\nQuietSeconds = 10\n");
        ZNetView Chest(float x, string item, int count)
        {
            var chest = world.Spawn("piece_chest_wood", x, 5f);
            if (count > 0) GameContent.Put(Z(chest), item, count);
            return chest;
        }
        ZNetView Station(string prefab, float x, float fuel, ZNetView chest)
        {
            var station = world.Spawn(prefab, x);
            Z(station).Set(ZDOVars.s_fuel, fuel);
            world.Link(station, chest);
            return station;
        }
        var shared = Chest(0f, "Wood", 8);
        // A fire pit holds 10 fuel. This pit is empty and the next one starts at 5, and both share
        // one chest of 8 wood.
        var empty = Station("fire_pit", -2f, 0f, shared);
        var half = Station("fire_pit", 2f, 5f, shared);
        var fuller = Station("fire_pit", 8f, 6f, Chest(8f, "Wood", 10));
        var shieldChest = Chest(14f, "Softtissue", 5);
        var shield = Station("piece_shieldgenerator", 14f, 9f, shieldChest);
        var busyChest = Chest(20f, "Wood", 5);
        var busy = Station("fire_pit", 20f, 0f, busyChest);
        var quietChest = Chest(-10f, "Wood", 0);
        var quiet = Station("fire_pit", -10f, 0f, quietChest);
        Z(busyChest).Set(ZDOVars.s_inUse, 1);

        world.Run(11f);

        // Half of the capacity free (5 of 10) is enough, 4 is not; the shield takes 1 at once;
        // the shared chest goes to the emptier pit until both are equally full.
        Assert.Equal(6, Calls("RPC_AddFuel", empty));
        Assert.Equal(2, Calls("RPC_AddFuel", half));
        Assert.Equal(0, Calls("RPC_AddFuel", fuller));
        Assert.Equal(1, Calls("RPC_AddFuel", shield));
        // The shield starts at 9 and takes a single Softtissue, leaving 4 of 5.
        Assert.Equal("Softtissue x4", Contents(shieldChest));
        // The busy chest has s_inUse set, so its pit gets nothing while that flag holds.
        Assert.Equal(0, Calls("RPC_AddFuel", busy));

        Z(busyChest).Set(ZDOVars.s_inUse, 0);
        GameContent.Put(Z(quietChest), "Wood", 5);
        world.Run(5f);
        // Within 5 s of the flag clearing, the busy chest's 5 wood all go in.
        Assert.Equal(5, Calls("RPC_AddFuel", busy));
        // The quiet chest was filled only 5 s ago, so it still waits. By 10 s more it has
        // delivered all 5.
        Assert.Equal(0, Calls("RPC_AddFuel", quiet));
        world.Run(10f);
        Assert.Equal(5, Calls("RPC_AddFuel", quiet));
    }

    [Fact]
    public void Input_OreByNameFoodToAFreeSlotFermenterOneByHashTurretOnlyItsLoadedAmmo()
    {
        using var world = new World();
        (ZNetView, ZNetView) Station(string prefab, float x, string item, int count)
        {
            var station = world.Spawn(prefab, x);
            var chest = world.Spawn("piece_chest_wood", x, 3f);
            world.Link(station, chest);
            GameContent.Put(Z(chest), item, count);
            return (station, chest);
        }
        var (smelter, ore) = Station("smelter", 0f, "CopperOre", 12);
        var (cooking, _) = Station("piece_cookingstation", 8f, "RawMeat", 5);
        var (fermenter, mead) = Station("fermenter", 16f, "MeadBaseHealth", 3);
        var (turret, bolts) = Station("piece_turret", 24f, "TurretBolt", 20);
        GameContent.Put(Z(bolts), "TurretBoltWood", 40);
        // Two of the cooking station's three slots are taken, leaving one free slot.
        Z(cooking).Set("slot0", "RawMeat");
        Z(cooking).Set("slot1", "RawMeat");
        // The turret already holds 10 TurretBoltWood, so only that ammo type may be added.
        Z(turret).Set(ZDOVars.s_ammo, 10);
        Z(turret).Set(ZDOVars.s_ammoType, "TurretBoltWood");

        world.Run(11f);

        // Ten of the 12 ore go in by item name, leaving 2.
        Assert.Equal(10, Calls("RPC_AddOre", smelter));
        Assert.All(World.Sent("RPC_AddOre", Z(smelter)), c => Assert.Equal(new object[] { "CopperOre", false }, c.Args));
        Assert.Equal("CopperOre x2", Contents(ore));
        // The one free slot takes exactly one RawMeat.
        Assert.Equal(new object[] { "RawMeat", false }, Assert.Single(World.Sent("RPC_AddItem", Z(cooking))).Args);
        // The fermenter is sent the item's stable hash rather than its name, and takes one of 3,
        // leaving 2.
        Assert.Equal(new object[] { "MeadBaseHealth".GetStableHashCode(), false }, Assert.Single(World.Sent("RPC_AddItem", Z(fermenter))).Args);
        Assert.Equal("MeadBaseHealth x2", Contents(mead));
        // Thirty TurretBoltWood go in, so 40 becomes 10, and the 20 TurretBolt are untouched.
        Assert.Equal(30, Calls("RPC_AddAmmo", turret));
        Assert.All(World.Sent("RPC_AddAmmo", Z(turret)), c => Assert.Equal("TurretBoltWood", c.Args[0]));
        Assert.Equal("TurretBolt x20, TurretBoltWood x10", Contents(bolts));
    }

    [Fact]
    public void Output_EachKindPulledAndTheDropMovedOntoTheSameItem()
    {
        using var world = new World();
        var kiln = world.Spawn("charcoal_kiln", 0f);
        var emptyChest = world.Spawn("piece_chest_wood", -3f);
        var coalChest = world.Spawn("piece_chest_wood", 3f);
        // A Mouse1 click makes these output links. The kiln has two output chests, one empty and
        // one already holding Coal.
        world.Link(kiln, emptyChest, KeyCode.Mouse1);
        world.Link(kiln, coalChest, KeyCode.Mouse1);
        GameContent.Put(Z(coalChest), "Coal", 1);
        var chest = world.Spawn("piece_chest_wood", 18f, 5f);
        var hive = world.Spawn("piece_beehive", 10f);
        var sap = world.Spawn("piece_sapcollector", 15f);
        var fermenter = world.Spawn("fermenter", 20f);
        var cooking = world.Spawn("piece_cookingstation", 25f);
        foreach (var station in new[] { hive, sap, fermenter, cooking }) world.Link(station, chest, KeyCode.Mouse1);
        // Each station is set up with something to pull: 3 ready in the kiln, hive level 2, sap
        // level 1, fermenter contents started 2500 s ago, and cooked meat in slots 0 and 1 with
        // their status set.
        Z(kiln).Set(ZDOVars.s_spawnAmount, 3);
        Z(hive).Set(ZDOVars.s_level, 2);
        Z(sap).Set(ZDOVars.s_level, 1);
        Z(fermenter).Set(ZDOVars.s_content, 1);
        Z(fermenter).Set(ZDOVars.s_startTime, ZNet.instance.GetTime().AddSeconds(-2500).Ticks);
        for (var i = 0; i < 3; i++) Z(cooking).Set("slot" + i, i < 2 ? "CookedMeat" : "RawMeat");
        Z(cooking).Set("slotstatus0", 1);
        Z(cooking).Set("slotstatus1", 1);

        world.Run(10f);

        Assert.Equal(1, Calls("RPC_EmptyProcessed", kiln));
        Assert.Equal(1, Calls("RPC_Extract", hive));
        Assert.Equal(1, Calls("RPC_Extract", sap));
        Assert.Equal(1, Calls("RPC_Tap", fermenter));
        // Only the two slots marked done are emptied, and the RawMeat in slot 2 stays.
        Assert.Equal(2, Calls("RPC_RemoveDoneItem", cooking));

        var drop = GameContent.Drop("Coal", 3, KilnOutput(kiln));
        world.Run(2f);
        // The 3 coal join the chest already holding 1 coal, making 4, instead of going to the
        // empty chest, and the drop's ZDO is destroyed.
        Assert.Equal("Coal x4", Contents(coalChest));
        Assert.Equal("(empty)", Contents(emptyChest));
        Assert.Null(ZDOMan.instance.GetZDO(drop.m_uid));
    }

    [Fact]
    public void Output_ChestFilledBeforeTheTransferIsSkippedAndTheNextOutputChestUsed()
    {
        // With ClaimWaitSeconds at 5, a claim that cannot be used is given up sooner.
        using var world = new World(config: "[Server]\nClaimWaitSeconds = 5\n");
        var kiln = world.Spawn("charcoal_kiln", 0f);
        var first = world.Spawn("piece_chest_wood", -3f);
        var second = world.Spawn("piece_chest_wood", 3f);
        world.Link(kiln, first, KeyCode.Mouse1);
        world.Link(kiln, second, KeyCode.Mouse1);
        world.Run(11f);

        var drop = GameContent.Drop("Coal", 5, KilnOutput(kiln));
        world.Run(1f);
        // The server has claimed the first chest for the drop; a player fills it meanwhile.
        for (var i = 0; i < 10; i++) GameContent.Put(Z(first), "Wood", 50);
        // The filled first chest is skipped, and all 5 coal end up in the second output chest.
        world.Run(12f);

        Assert.Equal("Coal x5", Contents(second));
        Assert.DoesNotContain("Coal", Contents(first));
        Assert.Null(ZDOMan.instance.GetZDO(drop.m_uid));
    }

    [Fact]
    public void WispTorch_WispOfAnOnlinePeerPickedAndItsItemCollected()
    {
        using var world = new World();
        var torch = world.Spawn("piece_wisplure", 0f);
        var chest = world.Spawn("piece_chest_wood", 3f);
        // The player aims at the torch's spawner part.
        world.Player.m_hovering = torch.GetComponentInChildren<WispSpawner>().gameObject;
        // Holding LeftAlt and pressing Mouse1 on the spawner starts an output link from the torch,
        // and the right-click on the chest completes it.
        Input.Hold(KeyCode.LeftAlt);
        Input.Press(KeyCode.Mouse1);
        Frame.Step(0.1f);
        Input.Release(KeyCode.Mouse1, KeyCode.LeftAlt);
        world.Click(chest, KeyCode.Mouse1);
        // Peer 42 at x 5 owns the wisp, so RPC_Pick must target that peer rather than the server.
        ZNet.instance.AddPeer(42, new Vector3(5f, 0f, 0f), 4200);
        var wisp = world.Spawn("LuredWisp", 1f);
        Z(wisp).SetOwner(42);

        world.Run(11f);

        Assert.Equal(42L, Assert.Single(World.Sent("RPC_Pick", Z(wisp))).Target);
        GameContent.Drop("Wisp", 1, new Vector3(1f, 0.5f, 0f));
        world.Run(2f);
        Assert.Equal("Wisp x1", Contents(chest));
        // The collected Wisp is credited to the local player's pickable stats.
        Assert.Equal(1f, Game.instance.m_playerProfile.m_pickableStats["Wisp"]);
    }

    [Fact]
    public void CookingSkill_PutInToTheNearestPlayer_TakenOutToThePlayerWhoPutItOn()
    {
        using var world = new World();
        var station = world.Spawn("piece_cookingstation", 0f);
        var input = world.Spawn("piece_chest_wood", 3f);
        var output = world.Spawn("piece_chest_wood", -3f);
        world.Link(station, input);
        world.Link(station, output, KeyCode.Mouse1);
        ZNet.instance.AddPeer(77, new Vector3(60f, 0f, 60f), 7700);
        GameContent.Put(Z(input), "RawMeat", 2);
        Z(station).Set("slot0", "CookedMeat");
        Z(station).Set("slotstatus0", 1);
        // Peer 77 is far away but is recorded as the player who put the meat on.
        Z(station).Set(ZDOVars.s_playerID, 77L);

        world.Run(11f);

        // The two RawMeat put in give 0.8 Cooking to the nearest player, the local one.
        Assert.Equal(0.8f, world.Player.m_skillRaised[Skills.SkillType.Cooking], 3);
        var call = Assert.Single(World.Sent(Net.SkillRpc));
        Assert.Equal(77L, call.Target);
        // The argument is a ZPackage. Building a new one from its array lets the test read it
        // without moving the recorded package's position.
        var skill = new ZPackage(((ZPackage)call.Args[0]).GetArray());
        // The fields are read in the order type, amount, item name. Taking out the CookedMeat is
        // worth 0.6, sent to peer 77.
        Assert.Equal((int)Skills.SkillType.Cooking, skill.ReadInt());
        Assert.Equal(0.6f, skill.ReadSingle(), 3);
        Assert.Equal("CookedMeat", skill.ReadString());
    }

    [Fact]
    public void AchievementCredit_StoredStacksOnceHiveLevelsAndSap()
    {
        using var world = new World();
        var kiln = world.Spawn("charcoal_kiln", 0f);
        var hive = world.Spawn("piece_beehive", 8f);
        var sap = world.Spawn("piece_sapcollector", -8f);
        var chest = world.Spawn("piece_chest_wood", 3f, -3f);
        foreach (var station in new[] { kiln, hive, sap }) world.Link(station, chest, KeyCode.Mouse1);
        Z(hive).Set(ZDOVars.s_level, 3);
        Z(sap).Set(ZDOVars.s_level, 2);
        GameContent.Drop("Coal", 3, KilnOutput(kiln));
        // A stack that was already counted when a player picked it up.
        ItemDrop.SaveToZDO(new ItemDrop.ItemData { m_stack = 2, m_pickedUp = true }, GameContent.Drop("Coal", 2, KilnOutput(kiln)));

        world.Run(11f);
        // The game empties the hive and the collector.
        Z(hive).Set(ZDOVars.s_level, 0);
        Z(sap).Set(ZDOVars.s_level, 0);
        // Hive and sap stats are credited only once the game has emptied them to level 0.
        world.Run(1f);

        var profile = Game.instance.m_playerProfile;
        Assert.Equal("Coal x5", Contents(chest));
        // The chest gets all 5 coal, but only the fresh stack of 3 counts: one ItemsPickedUp and 3
        // for $item_coal.
        Assert.Equal(1f, profile.m_playerStats[PlayerStatType.ItemsPickedUp]);
        Assert.Equal(3f, profile.m_itemPickupStats["$item_coal"]);
        // The hive at level 3 adds 3 BeesHarvested, while the sap collector at level 2 adds only
        // 1.
        Assert.Equal(3f, profile.m_playerStats[PlayerStatType.BeesHarvested]);
        Assert.Equal(1f, profile.m_playerStats[PlayerStatType.SapHarvested]);
    }

    [Fact]
    public void AchievementCredit_LinkerThenNearestThenRandom_OnlyPeersWithTheStatsBit_OffWhenDisabled()
    {
        using var world = new World(mode: "server");
        var kiln = world.Spawn("charcoal_kiln", 0f);
        var chest = world.Spawn("piece_chest_wood", 3f);
        // 601 has the stats bit and sits at x 5. 602 has all client features, is far away, and
        // makes the link. 603 is the nearest but has only the text bit.
        var near = ZNet.instance.AddPeer(601, new Vector3(5f, 0f, 0f), 61);
        var linker = ZNet.instance.AddPeer(602, new Vector3(60f, 0f, 60f), 62);
        ZNet.instance.AddPeer(603, new Vector3(1f, 0f, 1f), 63);
        FromPeer(601, Net.HelloRpc, Net.Protocol, Net.StatsFeature);
        FromPeer(602, Net.HelloRpc, Net.Protocol, Net.ClientFeatures);
        FromPeer(603, Net.HelloRpc, Net.Protocol, Net.TextFeature);
        world.Run(0.5f);
        FromPeer(602, Net.RequestRpc, Net.Protocol, (int)LinkOp.Link, Z(kiln).m_uid, Z(chest).m_uid, (int)LinkRole.Output);
        world.Run(10f);
        // Drops one coal, runs 2 s, and returns the target of the single new StatRpc, or 0 when
        // none was sent.
        long Credited()
        {
            var before = World.Sent(Net.StatRpc).Count;
            GameContent.Drop("Coal", 1, KilnOutput(kiln));
            world.Run(2f);
            var sent = World.Sent(Net.StatRpc);
            return sent.Count == before ? 0 : Assert.Single(sent.Skip(before)).Target;
        }

        Assert.Equal(602L, Credited());
        ZNet.instance.m_peers.Remove(linker);
        // With the linker gone, 601 is chosen over the nearer 603, which lacks the stats bit.
        Assert.Equal(601L, Credited());
        near.m_refPos = new Vector3(90f, 0f, 0f);
        // Moved to x 90, 601 is still the only peer with the bit, so the random pick can land only
        // on it.
        Assert.Equal(601L, Credited());
        Plugin.AchievementCredit.Value = false;
        Assert.Equal(0L, Credited());
        // All four drops were still collected, including the one sent with credit turned off.
        Assert.Equal("Coal x4", Contents(chest));
    }

    [Fact]
    public void Kiln_TakesFrostwoodAndBlackwoodOnce_OnlyWhereTheOwnerHasThePlugin()
    {
        using var world = new World();
        var kiln = world.Spawn("charcoal_kiln", 0f);
        var chest = world.Spawn("piece_chest_wood", 3f);
        var foreign = world.Spawn("charcoal_kiln", 10f);
        var foreignChest = world.Spawn("piece_chest_wood", 13f);
        world.Link(kiln, chest);
        world.Link(foreign, foreignChest);
        // The foreign kiln's owner joined without the plugin: no hello.
        ZNet.instance.AddPeer(88, new Vector3(10f, 0f, 5f), 880);
        // The foreign kiln is owned by peer 88, so its deliveries must target that peer.
        Z(foreign).SetOwner(88);
        GameContent.Put(Z(chest), "Frostwood", 2);
        GameContent.Put(Z(chest), "Blackwood", 2);
        GameContent.Put(Z(foreignChest), "Wood", 3);
        GameContent.Put(Z(foreignChest), "Frostwood", 3);

        world.Run(11f);

        // The local kiln takes its Frostwood and Blackwood in that order, two of each.
        Assert.Equal("Frostwood,Frostwood,Blackwood,Blackwood", string.Join(",", World.Sent("RPC_AddOre", Z(kiln)).Select(c => c.Args[0])));
        Assert.Equal(3, Calls("RPC_AddOre", foreign));
        // Peer 88 has sent no hello, so only the 3 Wood go to that kiln and the Frostwood stays in
        // the chest.
        Assert.All(World.Sent("RPC_AddOre", Z(foreign)), c => { Assert.Equal(88L, c.Target); Assert.Equal("Wood", c.Args[0]); });
        Assert.Equal("Frostwood x3", Contents(foreignChest));
        // A hello with the text bit alone grants no extra wood; the plugin's own hello does.
        FromPeer(88, Net.HelloRpc, Net.Protocol, Net.TextFeature);
        world.Run(40f); // past the wait for the wood already sent
        Assert.Equal("Frostwood x3", Contents(foreignChest));
        FromPeer(88, Net.HelloRpc, Net.Protocol, Net.ClientFeatures);
        world.Run(11f);
        // After 88's full-feature hello, the remaining Frostwood is taken too.
        Assert.Equal("(empty)", Contents(foreignChest));

        world.Stop();
        world.Start();
        var conversions = ZNetScene.instance.GetPrefab("charcoal_kiln").GetComponent<Smelter>().m_conversion;
        // After a restart, the prefab's conversion list holds each wood exactly once, so the extra
        // entries are not added a second time.
        Assert.Equal("Wood,Frostwood,Blackwood", string.Join(",", conversions.Select(c => c.m_from.gameObject.name)));
    }
}
