/*
 * Exercises the plugin from the player's side on a listen host. Each test builds a World, spawns
 * pieces at given offsets and runs it briefly. It then drives gestures through World.Click and
 * World.Link, or by hand through Input and Frame.Step, and asserts on the last message shown, on
 * LinkStore's entries, on hover texts and on the enabled line renderers and glow values. Input
 * keys, the plugin's config entries, LinkVisuals' root and the glow dictionary are static and
 * shared between tests. So every test releases what it holds and restores any config value it
 * changes, in a finally block where an assert could fail first.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static UnityEngine.KeyCode;

namespace CyvaRen.Tests;

/// <summary>The player's side on a listen host: gestures, hover hints, combat, link lines and show-all.</summary>
public class ClientTests
{
    /// <summary>
    /// Builds the bracketed key label the hover hints use; Key("Alt+LMB") gives
    /// "[&lt;color=yellow&gt;&lt;b&gt;Alt+LMB&lt;/b&gt;&lt;/color&gt;]", so expected texts can be
    /// written without repeating the markup.
    /// </summary>
    private static string Key(string keys) => $"[<color=yellow><b>{keys}</b></color>]";

    /// <summary>The lines drawn now: enabled renderers under the plugin's "CyvaRen_Links" object.</summary>
    private static LineRenderer[] Lines()
    {
        // LinkVisuals keeps its root in a private static field, read here by reflection; null
        // means no line has been made yet, which counts as no lines.
        var root = (GameObject)typeof(LinkVisuals).GetField("_root", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        Assert.True(root == null || root.name == "CyvaRen_Links");
        // Disabled renderers are not counted, so a line that is switched off but still parented
        // under the root does not show up as drawn.
        return root == null ? [] : root.GetComponentsInChildren<LineRenderer>().Where(l => l.enabled).ToArray();
    }

    /// <summary>
    /// The smelter sits at the origin and the chest 4 m along the first axis, which is where the
    /// "(4 m)" in the link messages comes from; the one-second run lets the world settle before any
    /// gesture.
    /// </summary>
    private static World Host(out ZNetView smelter, out ZNetView chest)
    {
        var world = new World();
        smelter = world.Spawn("smelter", 0f);
        chest = world.Spawn("piece_chest_wood", 4f);
        world.Run(1f);
        return world;
    }

    [Fact]
    public void Link_AltClickStationThenChest_LinksInRoleWithDistanceAndLinker()
    {
        using var world = Host(out var smelter, out var chest);
        var cooking = world.Spawn("piece_cookingstation", 0f, 3f);
        world.Run(0.5f);

        // A Click with Mouse0 is an Alt+LMB gesture, as the reply shows; on a station it only
        // selects the role and links nothing yet.
        world.Click(smelter, Mouse0);
        Assert.Equal("Linking input: now Alt+LMB on a chest", world.LastShown);
        world.Click(chest, Mouse0);
        Assert.Equal("Chest linked as input (4 m)", world.LastShown);
        // The link records the id of the player who made it.
        Assert.Equal(world.Player.GetPlayerID(), LinkStore.GetLinker(World.Zdo(smelter).m_uid, LinkRole.Input, World.Zdo(chest).m_uid));

        // Alt+LMB on the smelter's fuel switch selects its fuel side.
        world.Player.m_hovering = smelter.GetComponent<Smelter>().m_addWoodSwitch.gameObject;
        // Done by hand rather than with Click, because the hover target must be the fuel switch
        // rather than the station's own object.
        Input.Hold(LeftAlt);
        Input.Press(Mouse0);
        Frame.Step(0.1f);
        Input.Release(Mouse0, LeftAlt);
        world.Click(chest, Mouse0);
        Assert.Equal("Chest linked as fuel (4 m)", world.LastShown);

        world.Link(cooking, chest);
        // The cooking station is at (0, 3) and the chest at (4, 0), so the distance is 5 m by the
        // 3-4-5 triangle; after an input link the message also prompts for an output chest.
        Assert.Equal("Chest linked as input (5 m); now link an output chest (Alt+RMB) so cooked food is taken off", world.LastShown);
        world.Link(cooking, chest, Mouse1);
        Assert.Equal("Chest linked as output (5 m)", world.LastShown);
        // The counts per role run input, fuel, output: one input and one output. The fuel link
        // made above belongs to the smelter, not the cooking station.
        Assert.Equal(new[] { 1, 0, 1 }, LinkStore.All[World.Zdo(cooking).m_uid].Chests.Select(l => l.Count));
    }

    [Fact]
    public void Link_Refusals_EachShowsItsMessage()
    {
        // A world whose name is not known yet: its links never load.
        using var world = new World(name: "");
        // With an empty world name the links never load, so a gesture is refused before any range
        // or role check.
        world.Link(world.Spawn("smelter", 0f), world.Spawn("piece_chest_wood", 4f));
        Assert.Equal("Links are still loading, try again in a moment", world.LastShown);

        world.Stop();
        // Restarting under a name gives a world whose links load, for the remaining refusals.
        world.Start("host", "Refusals");
        var smelter = world.Spawn("smelter", 0f);
        var chest = world.Spawn("piece_chest_wood", 4f);
        var far = world.Spawn("piece_chest_wood", 40f);
        var fire = world.Spawn("fire_pit", 0f, 6f);
        var hive = world.Spawn("piece_beehive", 0f, -6f);
        world.Run(1f);
        void Expect(string text, ZNetView target, KeyCode button, params KeyCode[] held)
        {
            world.Click(target, button, held);
            Assert.Equal(text, world.LastShown);
        }

        // Mouse1 asks for an output, which the fire pit lacks; Mouse0 on the beehive asks for
        // input or fuel, which it also lacks.
        Expect("This station has no output", fire, Mouse1);
        Expect("This station takes no input or fuel", hive, Mouse0);
        Expect("Linking input: now Alt+LMB on a chest", smelter, Mouse0);
        Expect("Wrong button: for input press Alt+LMB on the chest", chest, Mouse1);
        // Holding Shift as well turns the click into an unlink gesture, which does not match the
        // pending input selection, so it counts as the wrong button.
        Expect("Wrong button: for input press Alt+LMB on the chest", chest, Mouse0, LeftShift);
        // The far chest is 40 m from the smelter, over the 30 m limit.
        Expect("Too far: 40 m (max 30 m)", far, Mouse0);
        // The selection was used by that click; the next chest click has none.
        Expect("Pick a station first: Alt+LMB or Alt+RMB on it", chest, Mouse0);
        // Selects output, then lets 31 s pass; the next chest click finds no selection, so a
        // selection lasts less than 31 s.
        world.Click(smelter, Mouse1);
        world.Run(31f);
        Expect("Pick a station first: Alt+LMB or Alt+RMB on it", chest, Mouse1);
        world.Link(smelter, chest);
        // Linking the same chest in the same role a second time is refused, and the store still
        // holds a single input link.
        world.Link(smelter, chest);
        Assert.Equal("This chest is already linked as input", world.LastShown);
        Assert.Single(LinkStore.All[World.Zdo(smelter).m_uid].Of(LinkRole.Input));

        // What the gestures can't ask for, another client's request can.
        Net.SendRequest(LinkOp.Link, World.Zdo(hive).m_uid, World.Zdo(chest).m_uid, LinkRole.Input);
        Assert.Equal("The beehive has no input", world.LastShown);
        // Here the station is valid but the target is the beehive, which is not a chest.
        Net.SendRequest(LinkOp.Link, World.Zdo(smelter).m_uid, World.Zdo(hive).m_uid, LinkRole.Input);
        Assert.Equal("That is not a chest", world.LastShown);
        // A chest as the station is refused as unsupported even though the far chest is 36 m from
        // it, so the station check comes before the range check.
        Net.SendRequest(LinkOp.Link, World.Zdo(chest).m_uid, World.Zdo(far).m_uid, LinkRole.Input);
        Assert.Equal("This station is not supported", world.LastShown);
    }

    [Fact]
    public void Unlink_ShiftAltStationThenChest_UnlinksOnceThenSaysNotLinked()
    {
        using var world = Host(out var smelter, out var chest);
        // Mouse1 links the chest as output, the role the unlink below names.
        world.Link(smelter, chest, Mouse1);

        world.Click(smelter, Mouse1, LeftShift);
        Assert.Equal("Unlinking output: now Shift+Alt+RMB on a chest", world.LastShown);
        world.Click(chest, Mouse1, LeftShift);
        Assert.Equal("Chest unlinked (output)", world.LastShown);
        // Removing a station's last link drops its whole entry from LinkStore.
        Assert.False(LinkStore.All.ContainsKey(World.Zdo(smelter).m_uid));

        // A second unlink of the same pair finds nothing and says so, naming the role.
        world.Click(smelter, Mouse1, LeftShift);
        world.Click(chest, Mouse1, LeftShift);
        Assert.Equal("This chest was not linked as output", world.LastShown);
    }

    [Fact]
    public void UnlinkAll_ShiftAltMiddleOnStationOrChest_CountsOrNone_MiddleAloneHints()
    {
        using var world = Host(out var smelter, out var a);
        var b = world.Spawn("piece_chest_wood", -4f);
        var kiln = world.Spawn("charcoal_kiln", 0f, 5f);
        world.Run(0.5f);
        world.Link(smelter, a);
        world.Link(smelter, b, Mouse1);

        // The middle button without Shift only hints; the assert below shows both links are still
        // there.
        world.Click(smelter, Mouse2);
        Assert.Equal("Shift+Alt+MMB unlinks all chests from this station", world.LastShown);
        world.Click(a, Mouse2);
        Assert.Equal("Shift+Alt+MMB unlinks this chest from all stations", world.LastShown);
        Assert.Equal(2, LinkStore.All[World.Zdo(smelter).m_uid].Chests.Sum(l => l.Count));

        // Shift on the station removes every chest of every role: one input and one output, so 2.
        world.Click(smelter, Mouse2, LeftShift);
        Assert.Equal("Unlinked chests: 2", world.LastShown);
        world.Click(smelter, Mouse2, LeftShift);
        Assert.Equal("This station has no linked chests", world.LastShown);

        world.Link(smelter, a);
        // Chest a now serves the smelter and the kiln as input, while b is the kiln's output.
        world.Link(kiln, a);
        world.Link(kiln, b, Mouse1);
        // Shift+MMB on a chest removes it from every station: the smelter's only link goes with
        // its entry, and the kiln keeps b alone.
        world.Click(a, Mouse2, LeftShift);
        Assert.Equal("Chest unlinked from stations: 2", world.LastShown);
        Assert.False(LinkStore.All.ContainsKey(World.Zdo(smelter).m_uid));
        Assert.Equal(World.Zdo(b).m_uid, LinkStore.All[World.Zdo(kiln).m_uid].Chests.SelectMany(l => l).Single());
        world.Click(a, Mouse2, LeftShift);
        Assert.Equal("This chest is not linked to any station", world.LastShown);
    }

    [Fact]
    public void HoverTexts_StationFireAndChest_GetHintsCountsAndSelection_OrStockTextWhenOff()
    {
        using var world = Host(out var smelter, out var chest);
        var fire = world.Spawn("fire_pit", 0f, 6f);
        world.Run(0.5f);
        world.Link(smelter, chest);
        var ore = smelter.GetComponent<Smelter>().m_addOreSwitch;
        var container = chest.GetComponent<Container>();
        var rest = $"\n{Key("Shift+Alt+LMB/RMB")} unlink a chest\n{Key("Shift+Alt+MMB")} unlink all chests\n{Key("PageDown")} show all links";

        // The first hover asks the server; the counts show once its reply is in.
        Assert.Equal($"Add CopperOre\n{Key("Alt+LMB")} link input chest\n{Key("Alt+RMB")} link output chest" + rest, ore.GetHoverText());
        // The same hover a second time, after the server's reply, adds the counts line with the
        // hint to hold Alt.
        Assert.Equal($"Add CopperOre\n{Key("Alt+LMB")} link input chest\n{Key("Alt+RMB")} link output chest" + rest
            + "\nChests: input 1 · fuel 0 · output 0  <color=#aaaaaa>(hold Alt to show)</color>", ore.GetHoverText());
        // The smelter's wood switch offers the fuel role on Alt+LMB where the ore switch offers
        // input.
        Assert.StartsWith($"Add Coal\n{Key("Alt+LMB")} link fuel chest\n{Key("Alt+RMB")}", smelter.GetComponent<Smelter>().m_addWoodSwitch.GetHoverText());
        // The fire pit offers only a fuel link, since it has no output, and its text shows no
        // counts line.
        Assert.Equal($"Campfire\n[E] Add fuel\n{Key("Alt+LMB")} link fuel chest" + rest, fire.GetComponent<Fireplace>().GetHoverText());
        // The first chest hover only asks for its counts; its text is not checked.
        container.GetHoverText();
        Assert.Equal($"Chest\n[E] Open\nLinked to stations: input 1  <color=#aaaaaa>(hold Alt to show)</color>\n{Key("Shift+Alt+MMB")} unlink from all stations",
            container.GetHoverText());

        // With output selected, station hovers end with an orange selection line. The fire pit
        // shows none because it has no output role.
        world.Click(smelter, Mouse1);
        Assert.EndsWith("\n<color=orange>Selected: link a chest as output</color>", ore.GetHoverText());
        Assert.DoesNotContain("Selected", fire.GetComponent<Fireplace>().GetHoverText());
        Assert.EndsWith($"\n{Key("Alt+RMB")} link as output", container.GetHoverText());
        // The pending selection is used up here, so later hovers carry no selection line.
        world.Click(chest, Mouse1);

        // The setting is static, so it is put back in finally even if an assert fails.
        Plugin.ShowControlHints.Value = false;
        try
        {
            Assert.Equal("Add CopperOre", ore.GetHoverText());
            Assert.Equal("Chest\n[E] Open", container.GetHoverText());
        }
        finally { Plugin.ShowControlHints.Value = true; }
    }

    [Fact]
    public void Combat_AltGestureOrHeldCapturedClick_ClearsLocalAttackAndBlockOnly()
    {
        using var world = Host(out var smelter, out var chest);
        var player = world.Player;
        // A second player that is not the local one, used to show its controls are left alone.
        var other = new GameObject("Other").AddComponent<Player>();
        try
        {
            // Without Alt a click over the station is an ordinary attack.
            player.m_hovering = smelter.gameObject;
            Input.Press(Mouse0);
            Frame.Step(0.1f);
            Assert.True(player.m_attack);
            Input.Release(Mouse0);

            // The Alt+LMB gesture clears both attack flags for the local player.
            Input.Hold(LeftAlt);
            Input.Press(Mouse0);
            Frame.Step(0.1f);
            Assert.False(player.m_attack || player.m_attackHold);
            // Alt let go while the click is still held: the click stays captured.
            Input.Release(LeftAlt);
            Frame.Step(0.1f);
            Assert.False(player.m_attackHold);
            // Another player's controls pass through untouched, so only the local player's input
            // is filtered.
            other.SetControls(Vector3.zero, true, true, true, true, true, true, false, false, false);
            Assert.True(other.m_attack && other.m_attackHold && other.m_secondaryAttack && other.m_block && other.m_blockHold);
            // Once the captured click is let go, a fresh hold attacks normally again.
            Input.Release(Mouse0);
            Frame.Step(0.1f);
            Input.Hold(Mouse0);
            Frame.Step(0.1f);
            Assert.True(player.m_attackHold);
            Input.Release(Mouse0);

            player.m_hovering = chest.gameObject;
            // Alt+RMB over a chest is a gesture, so the block hold is cleared.
            Input.Hold(LeftAlt, Mouse1);
            Frame.Step(0.1f);
            Assert.False(player.m_blockHold);
            // Alt over nothing is no gesture: the block goes through.
            player.m_hovering = null;
            Frame.Step(0.1f);
            Assert.True(player.m_blockHold);
        }
        finally { Object.Destroy(other.gameObject); }
    }

    [Fact]
    public void LinkLines_AltOverStation_LinePerLinkInRoleColourMovingAndGlow_OffWhenReleasedOrDisabled()
    {
        using var world = Host(out var smelter, out var a);
        var b = world.Spawn("piece_chest_wood", -4f);
        world.Run(0.5f);
        world.Link(smelter, a);
        world.Link(smelter, b, Mouse1);
        // MaterialMan's values hold the glow set on each highlighted object; it empties when the
        // lines go.
        var glow = MaterialMan.instance.m_values;

        world.Player.m_hovering = smelter.gameObject;
        Input.Hold(LeftAlt);
        world.Run(0.5f);
        // One line per link: input, the implicit fuel from the input chest and output, in that
        // order with the colours listed.
        var lines = Lines();
        // Input (blue), the implicit fuel from the input chest (orange, faint), output (green).
        Assert.Equal(new[] { (0.25f, 0.6f, 1f, 0.9f), (1f, 0.55f, 0.1f, 0.35f), (0.3f, 1f, 0.35f, 0.9f) },
            lines.Select(l => (l.startColor.r, l.startColor.g, l.startColor.b, l.startColor.a)));
        // After a further 0.25 s every line's material has a different texture, which is how the
        // moving effect is checked.
        var textures = lines.Select(l => l.sharedMaterial.mainTexture).ToArray();
        Frame.Step(0.25f);
        Assert.All(lines.Zip(textures), p => Assert.NotSame(p.Second, p.First.sharedMaterial.mainTexture));
        Assert.True(glow.ContainsKey(a.gameObject));
        // The output chest b glows with a single colour whose green part is its largest.
        var green = glow[b.gameObject].Values.Single();
        Assert.True(green.g > green.r && green.g > green.b);

        // Letting go of Alt removes both the lines and the glow on the next frame.
        Input.Release(LeftAlt);
        Frame.Step(0.25f);
        Assert.Empty(Lines());
        Assert.Empty(glow);

        // With link lines off, holding Alt over the station draws nothing and sets no glow; the
        // setting is restored in finally.
        Plugin.ShowLinkLines.Value = false;
        try
        {
            Input.Hold(LeftAlt);
            world.Run(0.5f);
            Assert.Empty(Lines());
            Assert.Empty(glow);
        }
        finally { Plugin.ShowLinkLines.Value = true; }
    }

    [Fact]
    public void ShowAll_KeyTogglesNearLinksWithoutAlt_RefreshedEvery3s_IgnoredWhileUiHasFocus()
    {
        using var world = Host(out var smelter, out var a);
        // The kiln and its chest lie 100 m and 104 m out, far from the player near the smelter.
        var kiln = world.Spawn("charcoal_kiln", 100f);
        var b = world.Spawn("piece_chest_wood", 104f);
        world.Run(0.5f);
        world.Link(smelter, a);
        world.Link(kiln, b);
        world.Player.m_hovering = null;
        var glow = MaterialMan.instance.m_values;

        // Each entry opens one kind of UI focus. While it is open, PageDown and a station click
        // must show no message and draw no lines.
        foreach (var focus in new System.Action<bool>[] { v => Chat.instance.m_focused = v, v => global::Console.m_visible = v,
                     v => Menu.m_visible = v, v => InventoryGui.m_visible = v, v => TextInput.m_visible = v, v => Minimap.m_open = v })
        {
            var shown = world.Shown.Count;
            focus(true);
            Input.Press(PageDown);
            Frame.Step(0.1f);
            world.Click(smelter, Mouse0);
            focus(false);
            Assert.Equal(shown, world.Shown.Count);
            Assert.Empty(Lines());
        }

        // Nothing is hovered, so the lines below come from show-all alone, with no Alt held.
        world.Player.m_hovering = null;
        Input.Press(PageDown);
        Frame.Step(0.1f);
        try
        {
            Assert.Equal("All links shown (PageDown to hide)", world.LastShown);
            // The smelter's input line and its implicit fuel line; the kiln is 100 m away.
            Assert.Equal(2, Lines().Length);
            Assert.True(glow.ContainsKey(smelter.gameObject) && glow.ContainsKey(a.gameObject));

            // Walk to the kiln: the next request, 3 s after the last, brings its link instead.
            world.Player.transform.position = new Vector3(100f, 0f, -3f);
            world.Run(2.5f);
            Assert.Equal(2, Lines().Length);
            world.Run(0.5f);
            Assert.Single(Lines());
            Assert.True(glow.ContainsKey(kiln.gameObject) && !glow.ContainsKey(smelter.gameObject));
        }
        finally
        {
            // Show-all is switched off again in finally so later tests do not start with it on.
            Input.Press(PageDown);
            Frame.Step(0.1f);
        }
        Assert.Equal("All links hidden", world.LastShown);
        Assert.Empty(Lines());
        Assert.Empty(glow);
    }
}
