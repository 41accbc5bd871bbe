using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyvaRen;

// Append hints to the stock station hover text. Labels are resolved when the
// hint is built so a language change applies immediately.
[HarmonyPatch]
internal static class Station_GetHoverText_Patch
{
    /// <summary>
    /// Types that lack a parameterless GetHoverText are skipped, not treated as an error.
    /// </summary>
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        foreach (var type in new[]
        {
            typeof(Switch), typeof(Fireplace), typeof(Beehive), typeof(SapCollector),
            typeof(Fermenter), typeof(CookingStation), typeof(ShieldGenerator), typeof(Turret),
            typeof(WispSpawner),
        })
        {
            var method = AccessTools.Method(type, "GetHoverText", System.Type.EmptyTypes);
            if (method is not null) yield return method;
        }
    }

    /// <summary>
    /// Runs last, so the hints follow text that other mods add.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("shudnal.MyLittleUI")]
    private static void Postfix(Component __instance, ref string __result)
    {
        // An empty result means the stock text hides this hover; it stays empty.
        if (!Plugin.ShowControlHints.Value || ZNet.instance == null || __instance == null || string.IsNullOrEmpty(__result)) return;
        __result += ClientLinker.StationHint(__instance.gameObject);
    }
}

[HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
internal static class Container_GetHoverText_Patch
{
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("shudnal.MyLittleUI")]
    private static void Postfix(Container __instance, ref string __result)
    {
        if (!Plugin.ShowControlHints.Value || ZNet.instance == null) return;
        __result += ClientLinker.ContainerHint(__instance);
    }
}

// While a gesture targets a station or chest, or a click is still captured,
// the weapon must not swing or block.
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
internal static class Player_SetControls_Patch
{
    private static void Prefix(Player __instance,
        ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold,
        ref bool block, ref bool blockHold)
    {
        // Only the local player's own controls are cleared.
        if (__instance != Player.m_localPlayer || !ClientLinker.ShouldSuppressCombat()) return;
        attack = attackHold = secondaryAttack = secondaryAttackHold =
            block = blockHold = false;
    }
}
