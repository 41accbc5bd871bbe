/*
 * Describes the game's production and defence stations by inspecting their prefab components, and
 * reads and drives each placed instance through its networked ZDO. Stations.Get builds one
 * StationInfo per prefab hash with Describe and caches it. A StationInfo holds only per-prefab
 * facts; each method takes the instance's ZDO to read live fuel, queued input or finished output.
 * Sends go as routed RPCs to the ZDO owner, which adds fuel or input or drops output. FindStation
 * maps a hovered object to its station's view, and LeftRole picks whether that control stands for
 * fuel or input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyvaRen
{
    /// <summary>
    /// Kind chooses which ZDO keys, RPCs and cooldowns the StationInfo methods use.
    /// </summary>
    internal enum StationKind { Smelter, Fireplace, Cooking, Fermenter, Beehive, Sap, Shield, Turret, Wisp }

    /// <summary>
    /// Filled in once per prefab by Stations.Describe and shared by every placed instance of that
    /// prefab, so nothing here is per-instance state.
    /// </summary>
    internal sealed class StationInfo
    {
        public StationKind Kind;
        public string Prefab;
        public string Name;
        public float FuelCapacity;       // units
        public int InputCapacity;        // units
        public bool EagerInput;          // refill the moment there's room (cooking, fermenter)
        public bool EagerFuel;           // refill the moment there's room (shield)
        /// <summary>
        /// Output point in the prefab's local space; OutputPoint turns it into world space using
        /// the instance's position and rotation.
        /// </summary>
        public Vector3 LocalOutput;
        public float OutputRadius;
        public bool SpawnStack;

        /// <summary>
        /// Entries are item prefab object names, which SendInput passes on as they are; Describe
        /// may replace these lists with new ones.
        /// </summary>
        public List<string> FuelNames = new List<string>();
        public List<string> InputNames = new List<string>();
        /// <summary>
        /// Stable hashes of output item prefab names.
        /// </summary>
        public HashSet<int> OutputHashes = new HashSet<int>();
        /// <summary>
        /// Raised to 12 for sap collectors and 8 for wisp spawners; every other kind keeps 3.
        /// </summary>
        public float OutputDrop = 3f;

        /// <summary>
        /// Number of cooking slots; FreeSlots and PullCount read the ZDO keys "slot0" up to "slot"
        /// plus CookingSlots minus one.
        /// </summary>
        public int CookingSlots;
        public float FermentSeconds;
        public float StartFuel;          // the shield arrives charged rather than empty
        /// <summary>
        /// The four Wisp fields are set only for the Wisp kind.
        /// </summary>
        public int WispHash;
        public float WispRadius;
        public string WispItem;
        public PlayerStatType WispStat = PlayerStatType.Null;

        /// <summary>
        /// Both a fuel name and a positive capacity are needed, so a cooking station that does not
        /// use fuel reports no fuel.
        /// </summary>
        public bool HasFuel { get { return this.FuelNames.Count > 0 && this.FuelCapacity > 0f; } }
        public bool HasInput { get { return this.InputNames.Count > 0 && this.InputCapacity > 0; } }
        public bool HasOutput { get { return this.OutputHashes.Count > 0; } }
        /// <summary>
        /// Any role other than Fuel or Input is answered as output.
        /// </summary>
        public bool Has(LinkRole role) { return role == LinkRole.Fuel ? this.HasFuel : role == LinkRole.Input ? this.HasInput : this.HasOutput; }

        public string KindKey
        {
            get
            {
                switch (this.Kind)
                {
                    case StationKind.Smelter: return "kind.smelter";
                    case StationKind.Fireplace: return "kind.fireplace";
                    case StationKind.Cooking: return "kind.cooking";
                    case StationKind.Fermenter: return "kind.fermenter";
                    case StationKind.Beehive: return "kind.beehive";
                    case StationKind.Sap: return "kind.sap";
                    case StationKind.Shield: return "kind.shield";
                    case StationKind.Wisp: return "kind.wisp";
                    // Turret shares the default branch, so any kind not listed above also gets the
                    // turret key.
                    default: return "kind.turret";
                }
            }
        }

        // A fireplace's fuel level is rounded up, so it never claims room for part of an item.

        public float FuelLevel(ZDO zdo)
        {
            // A shield with no stored fuel value reads as StartFuel and is not clamped; every
            // other kind defaults to 0 and negative values are clamped to 0.
            return this.Kind == StationKind.Shield ? zdo.GetFloat(ZDOVars.s_fuel, this.StartFuel) : Mathf.Max(0f, zdo.GetFloat(ZDOVars.s_fuel, 0f));
        }

        /// units it would take to top up
        public int FuelRoom(ZDO zdo)
        {
            float level = this.FuelLevel(zdo);
            // Example with capacity 10 and level 0.5: a fireplace gives 10 - ceil(0.5) = 9, while
            // other kinds give floor(9.5) = 9. With level 3.2 the fireplace gives 10 - 4 = 6 and
            // others give floor(6.8) = 6. Neither result drops below 0.
            return this.Kind == StationKind.Fireplace
                ? Mathf.Max(0, Mathf.FloorToInt(this.FuelCapacity) - Mathf.CeilToInt(level))
                : Mathf.Max(0, Mathf.FloorToInt(this.FuelCapacity - level));
        }

        public float InputLevel(ZDO zdo)
        {
            // A fermenter counts as full (1) while it holds any content. Kinds without input, such
            // as beehive, sap collector, shield, fireplace and wisp spawner, report 0.
            switch (this.Kind)
            {
                case StationKind.Smelter: return zdo.GetInt(ZDOVars.s_queued, 0);
                case StationKind.Cooking: return this.CookingSlots - this.FreeSlots(zdo);
                case StationKind.Fermenter: return zdo.GetInt(ZDOVars.s_content, 0) != 0 ? 1 : 0;
                case StationKind.Turret: return zdo.GetInt(ZDOVars.s_ammo, 0);
                default: return 0f;
            }
        }

        /// <summary>
        /// Level is rounded before subtracting and the result is clamped to 0. Example: a turret
        /// with capacity 50 holding 48 ammo gives 2; a cooking station's room always equals its
        /// free slot count.
        /// </summary>
        public int InputRoom(ZDO zdo) { return Mathf.Max(0, this.InputCapacity - Mathf.RoundToInt(this.InputLevel(zdo))); }

        /// What the station will accept right now. A turret with ammo in it only takes more of that.
        public IList<string> InputAccepts(ZDO zdo)
        {
            // A loaded turret accepts only the loaded ammo type. If that type is not in
            // InputNames, an empty array is returned and nothing is accepted.
            if (this.Kind == StationKind.Turret && zdo.GetInt(ZDOVars.s_ammo, 0) > 0)
            {
                string loaded = zdo.GetString(ZDOVars.s_ammoType, "");
                return this.InputNames.Contains(loaded) ? new[] { loaded } : Array.Empty<string>();
            }
            // The shared InputNames list itself is returned, not a copy.
            return this.InputNames;
        }

        /// <summary>
        /// Turrets and fermenters hold a single type of input at a time.
        /// </summary>
        public bool LocksInputType { get { return this.Kind == StationKind.Turret || this.Kind == StationKind.Fermenter; } }

        public int FreeSlots(ZDO zdo)
        {
            int free = 0;
            for (int i = 0; i < this.CookingSlots; i++)
            {
                // A slot with an empty or missing item name counts as free.
                if (string.IsNullOrEmpty(zdo.GetString("slot" + i.ToString(), ""))) free++;
            }
            return free;
        }

        /// <summary>
        /// The item argument is unused; the RPC carries no parameters.
        /// </summary>
        public void SendFuel(long owner, ZDO zdo, string item) { ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_AddFuel", Array.Empty<object>()); }

        /// <summary>
        /// Each kind uses its own station RPC. The fermenter is sent the stable hash of the item
        /// name rather than the name. Kinds not listed, such as a fireplace, send nothing.
        /// </summary>
        public void SendInput(long owner, ZDO zdo, string item)
        {
            switch (this.Kind)
            {
                case StationKind.Smelter: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_AddOre", item, false); break;
                case StationKind.Cooking: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_AddItem", item, false); break;
                case StationKind.Fermenter: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_AddItem", item.GetStableHashCode(), false); break;
                case StationKind.Turret: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_AddAmmo", item); break;
            }
        }

        /// units the station can drop right now.
        public int PullCount(ZDO zdo)
        {
            switch (this.Kind)
            {
                case StationKind.Smelter:
                    // A smelter reports output only when it spawns its results as a stack and
                    // something has been processed; otherwise it reports 0.
                    return this.SpawnStack && zdo.GetInt(ZDOVars.s_spawnAmount, 0) > 0 ? 1 : 0;
                case StationKind.Beehive:
                case StationKind.Sap:
                    return zdo.GetInt(ZDOVars.s_level, 0) > 0 ? 1 : 0;
                case StationKind.Fermenter:
                {
                    if (zdo.GetInt(ZDOVars.s_content, 0) == 0) return 0;
                    long started = zdo.GetLong(ZDOVars.s_startTime, 0L);
                    // A start time of 0 means fermentation never started, so nothing is ready.
                    if (started == 0) return 0;
                    // The start time is stored as DateTime ticks. Output is ready once the elapsed
                    // time exceeds the duration plus one second; with a 2400-second duration that
                    // is after 2401 seconds.
                    return (ZNet.instance.GetTime() - new DateTime(started)).TotalSeconds > this.FermentSeconds + 1 ? 1 : 0;
                }
                case StationKind.Cooking:
                {
                    int done = 0;
                    for (int i = 0; i < this.CookingSlots; i++)
                    {
                        // A slot counts as done when it holds an item and its status is nonzero.
                        if (!string.IsNullOrEmpty(zdo.GetString("slot" + i.ToString(), "")) && zdo.GetInt("slotstatus" + i.ToString(), 0) != 0) done++;
                    }
                    return done;
                }
                default: return 0;
            }
        }

        /// seconds between two updates that find something to take.
        public float PullCooldown
        {
            get
            {
                switch (this.Kind)
                {
                    case StationKind.Smelter: return 15f;
                    case StationKind.Fermenter: return 10f;
                    case StationKind.Wisp: return 3f;
                    case StationKind.Cooking: return 2f;
                    // Beehives, sap collectors, turrets, shields and fireplaces all fall through
                    // to 10 seconds.
                    default: return 10f;
                }
            }
        }

        /// <summary>
        /// Sends one RPC per unit requested. Only the cooking RPC uses towards, and it removes one
        /// item per call. Kinds not listed send nothing.
        /// </summary>
        public void Pull(long owner, ZDO zdo, int count, Vector3 towards)
        {
            for (int i = 0; i < count; i++)
            {
                switch (this.Kind)
                {
                    case StationKind.Smelter: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_EmptyProcessed"); break;
                    case StationKind.Beehive:
                    case StationKind.Sap: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_Extract"); break;
                    case StationKind.Fermenter: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_Tap"); break;
                    case StationKind.Cooking: ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_RemoveDoneItem", towards, 1); break;
                }
            }
        }

        /// <summary>
        /// Rotates the prefab-local output offset by the instance's rotation, then adds its
        /// position.
        /// </summary>
        public Vector3 OutputPoint(ZDO zdo) { return zdo.GetPosition() + zdo.GetRotation() * this.LocalOutput; }
    }

    /// <summary>
    /// Builds and caches StationInfo per prefab hash, and resolves hovered objects to stations.
    /// </summary>
    internal static class Stations
    {
        /// <summary>
        /// Holds null entries as well as results, so a prefab that is not a station, or that failed
        /// to describe, is not inspected again.
        /// </summary>
        private static readonly Dictionary<int, StationInfo> Cache = new Dictionary<int, StationInfo>();

        internal static StationInfo Get(int prefabHash)
        {
            StationInfo cached;
            if (Cache.TryGetValue(prefabHash, out cached)) return cached;

            StationInfo info = null;
            try
            {
                // If the scene is not loaded yet, info stays null, and that null is cached for
                // this hash like any other.
                GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
                if (go != null) info = Describe(go);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not describe station prefab " + prefabHash + ": " + ex.Message); }

            // Results are cached even when an exception was caught above.
            Cache[prefabHash] = info;
            if (info != null)
            {
                Plugin.Verbose("Station type " + info.Prefab + " (" + info.Kind + "): fuel [" + string.Join(",", info.FuelNames) + "] x" + info.FuelCapacity
                    + ", input [" + string.Join(",", info.InputNames) + "] x" + info.InputCapacity
                    + ", outputs " + info.OutputHashes.Count);
            }
            return info;
        }

        internal static StationInfo Get(ZNetView view)
        {
            // Returns null for a null view or one that is not valid.
            return view != null && view.IsValid() ? Get(view.GetZDO().GetPrefab()) : null;
        }

        /// <summary>
        /// Name tolerates null. Hash does not check for null; every call in Describe passes an item
        /// already checked to be non-null.
        /// </summary>
        private static string Name(ItemDrop item) { return item != null ? item.gameObject.name : null; }
        private static int Hash(ItemDrop item) { return item.gameObject.name.GetStableHashCode(); }

        private static Vector3 Local(GameObject prefab, Transform point)
        {
            // Converts the point's world position into prefab-local space; a missing point gives
            // the local origin.
            return point != null ? prefab.transform.InverseTransformPoint(point.position) : Vector3.zero;
        }

        /// <summary>
        /// Tries the station components in a fixed order, and the first match wins, so a prefab
        /// with both a Smelter and a Fireplace is described as a smelter. Returns null when no
        /// branch matches. OutputRadius starts from the config value, and some kinds raise it to a
        /// minimum.
        /// </summary>
        private static StationInfo Describe(GameObject prefab)
        {
            StationInfo info = new StationInfo { Prefab = prefab.name, OutputRadius = Plugin.OutputRadius.Value };

            Smelter smelter = prefab.GetComponent<Smelter>();
            if (smelter != null)
            {
                info.Kind = StationKind.Smelter;
                info.Name = smelter.m_name;
                if (smelter.m_fuelItem != null)
                {
                    info.FuelNames.Add(Name(smelter.m_fuelItem));
                    info.FuelCapacity = smelter.m_maxFuel;
                }
                // Input names are deduplicated, since several conversions can share one source
                // item.
                info.InputNames = smelter.m_conversion.Where(c => c.m_from != null).Select(c => Name(c.m_from)).Distinct().ToList();
                info.InputCapacity = smelter.m_maxOre;
                foreach (Smelter.ItemConversion conversion in smelter.m_conversion.Where(c => c.m_to != null))
                {
                    info.OutputHashes.Add(Hash(conversion.m_to));
                }
                info.LocalOutput = Local(prefab, smelter.m_outputPoint);
                info.SpawnStack = smelter.m_spawnStack;
                return info;
            }

            CookingStation cooking = prefab.GetComponent<CookingStation>();
            if (cooking != null)
            {
                info.Kind = StationKind.Cooking;
                info.Name = cooking.m_name;
                if (cooking.m_useFuel && cooking.m_fuelItem != null)
                {
                    info.FuelNames.Add(Name(cooking.m_fuelItem));
                    info.FuelCapacity = cooking.m_maxFuel;
                }
                info.CookingSlots = cooking.m_slots != null ? cooking.m_slots.Length : 0;
                info.InputNames = cooking.m_conversion.Where(c => c.m_from != null).Select(c => Name(c.m_from)).Distinct().ToList();
                info.InputCapacity = info.CookingSlots; // one slot per item
                info.EagerInput = true;
                foreach (CookingStation.ItemConversion conversion in cooking.m_conversion.Where(c => c.m_to != null))
                {
                    info.OutputHashes.Add(Hash(conversion.m_to));
                }
                // The overcooked result is counted as output too, so it can be pulled like a
                // finished item.
                if (cooking.m_overCookedItem != null) info.OutputHashes.Add(Hash(cooking.m_overCookedItem));
                info.LocalOutput = Local(prefab, cooking.m_spawnPoint);
                info.OutputRadius = Mathf.Max(info.OutputRadius, 3f);
                return info;
            }

            Fermenter fermenter = prefab.GetComponent<Fermenter>();
            if (fermenter != null)
            {
                info.Kind = StationKind.Fermenter;
                info.Name = fermenter.m_name;
                info.InputNames = fermenter.m_conversion.Where(c => c.m_from != null).Select(c => Name(c.m_from)).Distinct().ToList();
                // A fermenter takes one batch at a time, which matches InputLevel reporting 0 or
                // 1.
                info.InputCapacity = 1;
                info.EagerInput = true;
                foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion.Where(c => c.m_to != null))
                {
                    info.OutputHashes.Add(Hash(conversion.m_to));
                }
                info.LocalOutput = Local(prefab, fermenter.m_outputPoint);
                info.FermentSeconds = fermenter.m_fermentationDuration;
                info.OutputRadius = Mathf.Max(info.OutputRadius, 2f);
                return info;
            }

            Beehive hive = prefab.GetComponent<Beehive>();
            // A beehive without a honey item falls through to the later checks.
            if (hive != null && hive.m_honeyItem != null)
            {
                info.Kind = StationKind.Beehive;
                info.Name = hive.m_name;
                info.OutputHashes.Add(Hash(hive.m_honeyItem));
                info.LocalOutput = Local(prefab, hive.m_spawnPoint);
                info.OutputRadius = Mathf.Max(info.OutputRadius, 2f);
                return info;
            }

            SapCollector sap = prefab.GetComponent<SapCollector>();
            if (sap != null && sap.m_spawnItem != null)
            {
                info.Kind = StationKind.Sap;
                info.Name = sap.m_name;
                info.OutputHashes.Add(Hash(sap.m_spawnItem));
                info.LocalOutput = Local(prefab, sap.m_spawnPoint);
                info.OutputRadius = Mathf.Max(info.OutputRadius, 3f);
                info.OutputDrop = 12f;
                return info;
            }

            ShieldGenerator shield = prefab.GetComponent<ShieldGenerator>();
            // A shield generator without fuel items falls through and is not described as a
            // shield.
            if (shield != null && shield.m_fuelItems.Count > 0)
            {
                info.Kind = StationKind.Shield;
                info.Name = shield.m_name;
                // Replaces the default empty list with every distinct, non-null fuel item name.
                info.FuelNames = shield.m_fuelItems.Where(i => i != null).Select(Name).Distinct().ToList();
                info.FuelCapacity = shield.m_maxFuel;
                info.StartFuel = shield.m_defaultFuel;
                info.EagerFuel = true;
                return info;
            }

            Turret turret = prefab.GetComponent<Turret>();
            // A turret whose maximum ammo is 0 or less is not treated as a station.
            if (turret != null && turret.m_maxAmmo > 0)
            {
                info.Kind = StationKind.Turret;
                info.Name = turret.m_name;
                info.InputNames = turret.m_allowedAmmo.Where(a => a.m_ammo != null).Select(a => Name(a.m_ammo)).Distinct().ToList();
                info.InputCapacity = turret.m_maxAmmo;
                return info;
            }

            // The spawner may sit on a child object, and inactive children are searched too.
            WispSpawner wisp = prefab.GetComponentInChildren<WispSpawner>(true);
            Pickable wispPickable = wisp != null && wisp.m_wispPrefab != null ? wisp.m_wispPrefab.GetComponent<Pickable>() : null;
            // Qualifies only if the wisp prefab can be picked and yields an item carrying an
            // ItemDrop.
            if (wispPickable != null && wispPickable.m_itemPrefab != null && wispPickable.m_itemPrefab.GetComponent<ItemDrop>() != null)
            {
                info.Kind = StationKind.Wisp;
                info.Name = wisp.m_name;
                info.WispHash = wisp.m_wispPrefab.name.GetStableHashCode();
                info.WispRadius = 3f;
                info.WispItem = wispPickable.m_itemPrefab.name;
                info.WispStat = wispPickable.m_harvestStat;
                info.OutputHashes.Add(wispPickable.m_itemPrefab.name.GetStableHashCode());
                // Extra drops that are real items are added as outputs too.
                foreach (DropTable.DropData drop in wispPickable.m_extraDrops.m_drops)
                {
                    if (drop.m_item != null && drop.m_item.GetComponent<ItemDrop>() != null) info.OutputHashes.Add(drop.m_item.name.GetStableHashCode());
                }
                info.LocalOutput = Local(prefab, wisp.m_spawnPoint);
                info.OutputRadius = Mathf.Max(info.OutputRadius, 3f);
                info.OutputDrop = 8f;
                return info;
            }

            Fireplace fireplace = prefab.GetComponent<Fireplace>();
            // Only refillable, finite fireplaces with a fuel item and a capacity of at least 1
            // qualify.
            if (fireplace != null && fireplace.m_canRefill && !fireplace.m_infiniteFuel && fireplace.m_fuelItem != null && fireplace.m_maxFuel >= 1f)
            {
                info.Kind = StationKind.Fireplace;
                info.Name = fireplace.m_name;
                info.FuelNames.Add(Name(fireplace.m_fuelItem));
                info.FuelCapacity = fireplace.m_maxFuel;
                return info;
            }

            return null;
        }

        /// The deployed station a hover target belongs to, plus whether the hovered switch controls its fuel.
        internal static ZNetView FindStation(GameObject hover, out StationInfo info, out bool fuelControl)
        {
            info = null;
            fuelControl = false;
            if (hover == null) return null;

            Switch lever = hover.GetComponentInParent<Switch>();

            // Checks run in the same order as Describe, and the first component found decides the
            // station.
            Component piece = hover.GetComponentInParent<Smelter>()
                ?? hover.GetComponentInParent<CookingStation>()
                ?? hover.GetComponentInParent<Fermenter>()
                ?? hover.GetComponentInParent<Beehive>()
                ?? hover.GetComponentInParent<SapCollector>()
                ?? hover.GetComponentInParent<ShieldGenerator>()
                ?? hover.GetComponentInParent<Turret>()
                ?? hover.GetComponentInParent<WispSpawner>()
                ?? (Component)hover.GetComponentInParent<Fireplace>();
            if (piece == null) return null;

            ZNetView view = piece.GetComponentInParent<ZNetView>();
            info = Get(view);
            if (info == null) return null;

            if (lever != null)
            {
                Smelter smelter = piece as Smelter;
                if (smelter != null) fuelControl = lever == smelter.m_addWoodSwitch;
                else
                {
                    CookingStation cooking = piece as CookingStation;
                    if (cooking != null) fuelControl = lever == cooking.m_addFuelSwitch;
                    else
                    {
                        ShieldGenerator shield = piece as ShieldGenerator;
                        if (shield != null) fuelControl = lever == shield.m_addFuelSwitch;
                    }
                }
            }

            // Fireplaces and shields only take fuel, so any control on them counts as fuel.
            if (info.Kind == StationKind.Fireplace || info.Kind == StationKind.Shield) fuelControl = true;
            return view;
        }

        /// The role the hovered control stands for: fuel on a fuel switch or a fuel-only station, otherwise input.
        internal static LinkRole? LeftRole(StationInfo info, bool fuelControl)
        {
            if (info.HasFuel && (fuelControl || !info.HasInput)) return LinkRole.Fuel;
            return info.HasInput ? LinkRole.Input : (LinkRole?)null;
        }
    }
}
