/*
 * Adds Frostwood and Blackwood as charcoal kiln inputs once the prefabs have loaded. A Harmony
 * postfix on ZNetScene.Awake runs Apply, which appends Smelter conversions that give the same
 * output as the kiln's existing ones. FilterFor hides these woods from the kiln's accepted list
 * when the owner's peer lacks the extra-wood feature.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace CyvaRen
{
    /// <summary>Lets the charcoal kiln also take Frostwood and Blackwood.</summary>
    internal static class ExtraConversions
    {
        internal const string KilnPrefab = "charcoal_kiln";
        internal static readonly string[] KilnExtraWood = { "Frostwood", "Blackwood" };

        internal static void Apply()
        {
            var scene = ZNetScene.instance;
            var kiln = scene?.GetPrefab(KilnPrefab)?.GetComponent<Smelter>();
            if (kiln == null)
            {
                Plugin.Log.LogWarning("Charcoal kiln not found: extra wood types not added.");
                return;
            }

            // The output comes from the first conversion with a non-null result; if there is none,
            // nothing is added and no warning is logged.
            var output = kiln.m_conversion.FirstOrDefault(c => c?.m_to != null)?.m_to;
            if (output == null) return;

            var added = new List<string>();
            foreach (var name in KilnExtraWood)
            {
                var item = scene.GetPrefab(name)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    Plugin.Log.LogWarning($"Item {name} not found: not added to the charcoal kiln.");
                    continue;
                }
                // Skips a wood the kiln already converts, so repeated calls add no duplicate
                // entries.
                if (kiln.m_conversion.Any(c => c?.m_from != null && c.m_from.gameObject.name == name)) continue;

                kiln.m_conversion.Add(new Smelter.ItemConversion { m_from = item, m_to = output });
                added.Add(name);
            }
            if (added.Count > 0)
                Plugin.Log.LogInfo($"Charcoal kiln also takes: {string.Join(", ", added)}");
        }

        /// <summary>Drops the extra woods from what the station offers a player without the permission to put in.</summary>
        internal static List<string> FilterFor(StationInfo info, long owner, IEnumerable<string> accepts)
        {
            var list = accepts.ToList();
            // Other stations and permitted owners get the full list, as a new copy.
            if (info.Prefab != KilnPrefab || Net.PeerHas(owner, Net.ExtraWoodFeature)) return list;
            list.RemoveAll(n => KilnExtraWood.Contains(n));
            return list;
        }
    }

    /// <summary>Adds the extra conversions once the prefabs are loaded.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class ZNetScene_Awake_ExtraConversions
    {
        /// <summary>
        /// The duplicate check in Apply makes repeated Awake calls harmless.
        /// </summary>
        private static void Postfix() => ExtraConversions.Apply();
    }
}
