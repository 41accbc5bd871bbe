/*
 * Checks plugin startup end to end. A World whose config holds a too-small TickSeconds and an
 * unknown Language must get every setting written back with usable values, log its load line,
 * patch ZNet.Shutdown under the plugin's Guid, and have request handlers answering. Disposing the
 * world must take that patch away again.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace CyvaRen.Tests;

public class LoadTests
{
    [Fact]
    public void LoaderAddsPlugin_ConfigWrittenClampedPatchedAndUnpatched()
    {
        var world = new World(config: "[Server]\nTickSeconds = 0.1\n[Client]\nLanguage = Klingon\n");
        var shutdown = AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown));
        try
        {
            var cfg = File.ReadAllText(Path.Combine(world.Root, "BepInEx", "config", Plugin.Guid + ".cfg"));
            foreach (var line in new[] { "Enabled = true", "MaxLinkRange = 30", "RevisionBump = 10", "LinkFlowSpeed = 0.6",
                         "ShowAllLinksKey = PageDown", "AchievementCredit = true", "TickSeconds = 0.5", "Language = Auto" })
                Assert.Contains(line, cfg);
            // The 0.1 from the config reads back as 0.5, the same value the file now holds.
            Assert.Equal(0.5f, Plugin.TickSeconds.Value);
            Assert.Equal("Auto", Plugin.Language.Value);
            Assert.Contains("[Info:CyvaRen] CyvaRen 1.5.0 loaded.", world.Log.ToString());
            Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(shutdown).Owners);

            // The ZNet.Awake patch registered the handlers: before the links load, a link request is refused.
            Net.SendRequest(LinkOp.Link, ZDOID.None, ZDOID.None, LinkRole.Input);
            Assert.Equal("Links are still loading, try again in a moment", world.LastShown);
        }
        finally { world.Dispose(); }
        // Runs after Dispose. It passes when no patch info is left or when the Guid is no longer
        // among the owners.
        Assert.True(Harmony.GetPatchInfo(shutdown) is not { } info || !info.Owners.Contains(Plugin.Guid));
    }
}
