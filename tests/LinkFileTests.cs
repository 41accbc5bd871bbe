using System.IO;
using UnityEngine;
using Xunit;

namespace CyvaRen.Tests;

public class LinkFileTests
{
    private const string Smelter = "smelter@0.00,0.00,0.00", ChestA = "piece_chest_wood@4.00,0.00,0.00",
        ChestB = "piece_chest_wood@-4.00,0.00,-1.50", ChestC = "piece_chest_wood@0.00,0.00,4.00";

    [Fact]
    public void LinksSaved_ResolvedAfterRestart_AbsentKeptAndRetried_GoneDropped()
    {
        var world = new World(name: "Links");
        try
        {
            // A v1 file is set aside as .v1.bak; the links are then written as v2 with their linker.
            var file = Path.Combine(world.Root, "worlds_local", "Links.cyvaren.txt");
            File.WriteAllText(file, "# CyvaRen links v1\n1:2\t0\t3:4\n");
            var smelter = world.Spawn("smelter", 0f);
            var a = world.Spawn("piece_chest_wood", 4f);
            var b = world.Spawn("piece_chest_wood", -4f, -1.5f);
            world.Run(1f);
            Assert.Equal("# CyvaRen links v1\n1:2\t0\t3:4\n", File.ReadAllText(file + ".v1.bak"));
            Assert.Contains("[Warning:CyvaRen] Link file is v1", world.Log.ToString());
            world.Link(smelter, a);
            world.Link(smelter, b, KeyCode.Mouse1);
            world.Run(1f);
            string lineA = Smelter + "\t0\t" + ChestA, lineB = Smelter + "\t2\t" + ChestB, lineC = Smelter + "\t2\t" + ChestC;
            Assert.Equal(new[] { "# CyvaRen links v2", lineA, lineB }, File.ReadAllLines(file));
            Assert.Contains(lineA + "\t1", File.ReadAllLines(file + ".linkers"));

            // The next start finds the same objects at the same places under new ZDOIDs; chest B is not
            // there yet, and a malformed line is skipped with a warning.
            world.Stop();
            File.AppendAllText(file, "smelter@0,0\t0\t" + ChestA + "\n");
            world.Start(name: "Links");
            smelter = world.Spawn("smelter", 0f);
            a = world.Spawn("piece_chest_wood", 4f);
            world.Run(11f);
            Assert.Contains("[Warning:CyvaRen] Skipping bad link line: smelter@0,0\t0\t" + ChestA, world.Log.ToString());
            var links = LinkStore.All[World.Zdo(smelter).m_uid];
            Assert.Equal(new[] { World.Zdo(a).m_uid }, links.Of(LinkRole.Input));
            Assert.Empty(links.Of(LinkRole.Output));
            GameContent.Put(World.Zdo(a), "CopperOre", 5);
            world.Run(5f);
            Assert.NotEmpty(World.Sent("RPC_AddOre", World.Zdo(smelter)));

            // A save while B is missing keeps its line; B resolves at the next retry once it is there.
            var c = world.Spawn("piece_chest_wood", 0f, 4f);
            world.Link(smelter, c, KeyCode.Mouse1);
            world.Run(1f);
            Assert.Equal(new[] { "# CyvaRen links v2", lineA, lineC, lineB }, File.ReadAllLines(file));
            b = world.Spawn("piece_chest_wood", -4f, -1.5f);
            world.Run(12f);
            Assert.Equal(new[] { World.Zdo(c).m_uid, World.Zdo(b).m_uid }, links.Of(LinkRole.Output));

            // A chest gone for over 30 s is dropped from its stations and from the file.
            var gone = World.Zdo(c);
            ZDOMan.instance.DestroyZDO(gone);
            world.Run(20f);
            Assert.Contains(gone.m_uid, links.Of(LinkRole.Output));
            world.Run(25f);
            Assert.Equal(new[] { World.Zdo(b).m_uid }, links.Of(LinkRole.Output));
            Assert.Equal(new[] { "# CyvaRen links v2", lineA, lineB }, File.ReadAllLines(file));
        }
        finally { world.Dispose(); }
    }

    [Fact]
    public void ObjKey_TextRoundTripWithNegativeCoordinates_MalformedRefused()
    {
        var world = new World(name: "Keys");
        try
        {
            var key = ObjKey.Of(World.Zdo(world.Spawn("piece_chest_wood", -0.05f, -12.3449f)));
            Assert.Equal("piece_chest_wood@-0.05,0.00,-12.34", key.ToString());
            Assert.True(ObjKey.TryParse(key.ToString(), out var back));
            Assert.Equal(key, back);
            Assert.Equal(new Vector3(-0.05f, 0f, -12.34f), back.Position);
            foreach (var bad in new[] { "chest", "@1.00,2.00,3.00", "chest@1.00,2.00", "chest@1.234,0,0", "chest@x,0,0", "chest@1e3,0,0" })
                Assert.False(ObjKey.TryParse(bad, out _), bad);
        }
        finally { world.Dispose(); }
    }
}
