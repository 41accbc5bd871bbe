/*
 * Wires the mod into the game. Awake binds every config entry and applies the Harmony patches in
 * this assembly. Update then runs each frame: the server tick runs on the host, and the client
 * steps (hello, linker, link visuals) run whenever a local player exists. A listen server
 * therefore runs both. The three patch classes at the end hook ZNet.Awake to register the RPC
 * handlers, wrap ZDOMan.ReleaseZDOS with the engine's before/after calls, and stop the engine when
 * ZNet shuts down.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CyvaRen
{
    /// <summary>
    /// BepInEx identifies the plugin by Guid, so changing it makes the game treat it as a different
    /// plugin.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony ID. UnpatchAll(Guid) in OnDestroy removes only the patches made
        /// under it.
        /// </summary>
        public const string Guid = "com.mirebex.production";
        public const string Name = "CyvaRen";
        /// <summary>
        /// Awake logs this version, but the AchievementCredit description spells out 1.5.0 as its
        /// own literal, so changing Version does not update that text.
        /// </summary>
        public const string Version = "1.5.0";

        /// <summary>
        /// Assigned at the start of Awake. Net's warning paths and Verbose use it, so they only log
        /// once Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        // --- configuration ---
        internal static ConfigEntry<bool> Enabled, VerboseLogging;
        /// <summary>
        /// All of these stay null until Awake binds them. Where a range is given, BepInEx keeps the
        /// stored value inside that range.
        /// </summary>
        internal static ConfigEntry<float> TickSeconds, ClaimWaitSeconds, QuietSeconds,
            MaxLinkRange, RefillFraction, DeliveryCooldownSeconds,
            OutputRadius, MinDropAgeSeconds, OutputScanSeconds, FullRetrySeconds;
        /// <summary>
        /// Integer count of extra revisions, limited to 1..1000.
        /// </summary>
        internal static ConfigEntry<int> RevisionBump;
        internal static ConfigEntry<bool> CookingXp;
        internal static ConfigEntry<float> CookingXpRadius;
        internal static ConfigEntry<bool> AchievementCredit;
        internal static ConfigEntry<float> AchievementRadius;

        // Client-side.
        internal static ConfigEntry<string> Language;
        internal static ConfigEntry<bool> ShowControlHints, ShowLinkLines;
        internal static ConfigEntry<float> LinkFlowSpeed;
        internal static ConfigEntry<KeyboardShortcut> ShowAllLinksKey;

        /// <summary>
        /// Before Awake, VerboseLogging is null, so this returns without touching the still-null
        /// Log. After Awake it logs only when the option is true.
        /// </summary>
        internal static void Verbose(string text)
        {
            if (VerboseLogging != null && VerboseLogging.Value) { Log.LogInfo(text); }
        }

        private void Awake()
        {
            // Set before anything else in Awake so that every later step can log.
            Log = Logger;

            // BepInEx stores each entry under its section and key pair, so renaming either one
            // drops the value a user already saved.
            Enabled = Config.Bind("Server", "Enabled", true, "Server: run automatic fuel/input/output for linked stations.");
            TickSeconds = Config.Bind("Server", "TickSeconds", 2.0f,
                new ConfigDescription("Server: how often stations are checked.", new AcceptableValueRange<float>(0.5f, 30f)));
            ClaimWaitSeconds = Config.Bind("Server", "ClaimWaitSeconds", 0.5f,
                new ConfigDescription("Server: after taking a chest/drop over, wait this long for in-flight player changes before editing it.", new AcceptableValueRange<float>(0.3f, 5f)));
            QuietSeconds = Config.Bind("Server", "QuietSeconds", 2.0f,
                new ConfigDescription("Server: a chest whose contents changed within this time is left alone this tick.", new AcceptableValueRange<float>(0f, 30f)));
            MaxLinkRange = Config.Bind("Server", "MaxLinkRange", 30f,
                new ConfigDescription("Server: maximum station-chest distance for a link (m).", new AcceptableValueRange<float>(1f, 100f)));
            RefillFraction = Config.Bind("Server", "RefillFraction", 0.5f,
                new ConfigDescription("Server: refill fuel/input when at least this fraction of capacity is free (or it ran out). Bigger = fewer, larger transfers.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            DeliveryCooldownSeconds = Config.Bind("Server", "DeliveryCooldownSeconds", 5.0f,
                new ConfigDescription("Server: after a delivery, wait this long for the station owner to report the new state.", new AcceptableValueRange<float>(1f, 60f)));
            OutputRadius = Config.Bind("Server", "OutputRadius", 2.0f,
                new ConfigDescription("Server: products lying within this distance of a station's output point go to its output chest (m).", new AcceptableValueRange<float>(0.5f, 6f)));
            MinDropAgeSeconds = Config.Bind("Server", "MinDropAgeSeconds", 0.2f,
                new ConfigDescription("Server: only collect products at least this old.", new AcceptableValueRange<float>(0f, 30f)));
            OutputScanSeconds = Config.Bind("Server", "OutputScanSeconds", 0.5f,
                new ConfigDescription("Server: how often products near stations are looked for (faster than TickSeconds).", new AcceptableValueRange<float>(0.2f, 10f)));
            FullRetrySeconds = Config.Bind("Server", "FullRetrySeconds", 5.0f,
                new ConfigDescription("Server: a full output chest is skipped this long (or until a player changes it); the next output chest is used meanwhile.", new AcceptableValueRange<float>(1f, 120f)));
            RevisionBump = Config.Bind("Server", "RevisionBump", 10,
                new ConfigDescription("Server: extra data revisions added to a chest the server writes, so a late player write cannot leave server and client with different contents.", new AcceptableValueRange<int>(1, 1000)));
            CookingXp = Config.Bind("Server", "CookingXp", true,
                "Server: give cooking skill for food the mod puts on or takes off cooking stations. " +
                "Taken off: to whoever put that food on, if online. Put on from a chest (or that player is offline): to the nearest player within CookingXpRadius, " +
                "otherwise to a random online player.");
            CookingXpRadius = Config.Bind("Server", "CookingXpRadius", 30f,
                new ConfigDescription("Server: how close to a cooking station a player must be to get its cooking skill (m).",
                    new AcceptableValueRange<float>(1f, 200f)));
            AchievementCredit = Config.Bind("Server", "AchievementCredit", true,
                "Server: count achievement stats for work the mod does instead of a player (products stored in output chests count as picked up; honey/sap extracted; " +
                "wisps caught). They go to the player who linked the output chest, if online; otherwise to the nearest player within AchievementRadius of the station, " +
                "otherwise to a random online player. Only players with CyvaRen 1.5.0+ can get them.");
            AchievementRadius = Config.Bind("Server", "AchievementRadius", 30f,
                new ConfigDescription("Server: how close to a station a player must be to get its achievement stats when the player who linked it is offline (m).", new AcceptableValueRange<float>(1f, 500f)));
            VerboseLogging = Config.Bind("Server", "VerboseLogging", false,
                "Server: also log every transfer and station type (for debugging). Links, unlinks and problems are always logged.");

            Language = Config.Bind("Client", "Language", "Auto",
                new ConfigDescription("Client: language of hints and messages. Auto = Ukrainian when the game is in Ukrainian, English otherwise.", new AcceptableValueList<string>("Auto", "English", "Ukrainian")));
            ShowControlHints = Config.Bind("Client", "ShowControlHints", true,
                "Client: show link gestures (Alt+mouse) and linked chest counts on station and chest hover text.");
            ShowLinkLines = Config.Bind("Client", "ShowLinkLines", true,
                "Client: while Alt is held over a station or chest, draw lines to its linked chests/stations and make them glow (blue input, orange fuel, green output).");
            LinkFlowSpeed = Config.Bind("Client", "LinkFlowSpeed", 0.6f,
                new ConfigDescription("Client: how fast the arrows on link lines move toward where the items go (chest to station for input and fuel, station to chest for output), in metres per second. 0 = arrows stand still.",
                    new AcceptableValueRange<float>(0f, 5f)));
            ShowAllLinksKey = Config.Bind("Client", "ShowAllLinksKey", new KeyboardShortcut(KeyCode.PageDown),
                "Client: toggles showing every link around you at once (lines and glow, no Alt needed).");

            // The Harmony ID is Guid. PatchAll applies every [HarmonyPatch] class in this
            // assembly, including the three at the end of this file.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();

            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        private Harmony _harmony;

        /// <summary>
        /// Runs every frame. Nothing happens until ZNet.instance exists, so the main menu costs
        /// only one null check.
        /// </summary>
        private void Update()
        {
            if (ZNet.instance == null)
            {
                return;
            }
            try
            {
                // Only the host ticks the server engine. A dedicated server has no local player,
                // so it skips the client branch below.
                if (ZNet.instance.IsServer())
                {
                    ServerEngine.Tick();
                }
                if (Player.m_localPlayer != null)
                {
                    // This also runs on a listen server, where SendHelloIfNeeded returns at once
                    // because IsServer is true.
                    Net.SendHelloIfNeeded();
                    ClientLinker.Update();
                    LinkVisuals.Update();
                }
                else
                {
                    // With no local player, leftover link lines and glow are removed instead of
                    // being left drawn.
                    LinkVisuals.Clear();
                }
            }
            catch (System.Exception ex)
            {
                Log.LogError("Update failed: " + ex);
            }
        }

        /// <summary>
        /// Stops the engine first and then removes only the patches made under Guid, leaving other
        /// mods' Harmony patches in place.
        /// </summary>
        private void OnDestroy()
        {
            ServerEngine.Shutdown();
            _harmony?.UnpatchAll(Guid);
        }
    }

    /// <summary>
    /// Registers the RPC handlers after ZNet.Awake. Net.Register returns early when
    /// ZRoutedRpc.instance is null or is the same instance it already registered on, so repeat
    /// calls add no duplicate handlers.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNet_Awake_Patch
    {
        private static void Postfix()
        {
            Net.Register();
        }
    }

    /// <summary>
    /// Lets the engine act right before and right after the game's own ReleaseZDOS, in that order.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "ReleaseZDOS")]
    internal static class ZDOMan_ReleaseZDOS_Patch
    {
        private static void Prefix() { ServerEngine.BeforeVanillaRelease(); }
        private static void Postfix() { ServerEngine.AfterVanillaRelease(); }
    }

    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class ZNet_Shutdown_Patch
    {
        /// <summary>
        /// Runs before the game's own shutdown. ServerEngine.Shutdown can be reached both here and
        /// from Plugin.OnDestroy.
        /// </summary>
        private static void Prefix() { ServerEngine.Shutdown(); }
    }
}
