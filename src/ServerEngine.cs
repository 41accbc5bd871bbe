/*
 * Runs a loop that moves items between linked chests and stations by briefly taking network
 * ownership of chests and ground drops, editing chest inventories directly, then handing ownership
 * back. Tick drives it. Claimed chests whose wait has passed are executed on every call, while a
 * slower plan cycle decides which chests to claim for fuel, input or output and which nearby drops
 * to reserve. A drop claim names the chest it will go into, and that chest's execution later
 * stores the drop and destroys it. Per-station cooldowns, in-flight levels and chest revision
 * snapshots stop work from repeating, and HandleRequest answers link edits and queries from peers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyvaRen;

internal static class ServerEngine
{
    /// <summary>
    /// One held ownership, keyed by the claimed ZDO's Id and stamped with the time it was taken;
    /// Station and Chest are filled in only for drop claims, naming where the drop is meant to be
    /// stored.
    /// </summary>
    private sealed class Claim
    {
        public ZDOID Id;
        /// <summary>
        /// Session that owned the ZDO before the claim; Release hands ownership back to it if that
        /// peer is still online, otherwise to 0.
        /// </summary>
        public long PrevOwner;
        /// <summary>
        /// Time.time of the claim; execution waits ClaimWaitSeconds after it, and ExpireClaims
        /// drops chest claims after 15 s and drop claims after 20 s.
        /// </summary>
        public float At;
        public ZDOID Station;
        public ZDOID Chest;
    }

    /// <summary>
    /// Snapshot of one output chest for a single planning pass; Full means a recent full mark still
    /// holds, Usable means not full and either already claimed by us or claimable now.
    /// </summary>
    private sealed class OutChest
    {
        public ZDO Zdo = null!;
        public bool Full;
        public bool Usable;
        private Inventory? _inv;
        private bool _read;

        /// <summary>
        /// The inventory is read on first access and cached, a null result included, so only
        /// inspected chests are deserialized; items PlanOutput adds go into this copy only, to make
        /// later drops in the same pass see the reduced space.
        /// </summary>
        public Inventory? Inv
        {
            get
            {
                if (!_read)
                {
                    _read = true;
                    _inv = ReadInventory(Zdo);
                }
                return _inv;
            }
        }
    }

    /// <summary>
    /// At most one claim per chest, keyed by chest ID; this also means a chest is never executed
    /// twice at once.
    /// </summary>
    private static readonly Dictionary<ZDOID, Claim> ChestClaims = [];
    /// <summary>
    /// Keyed by drop ID; FindDrops skips anything in here, so a drop is never reserved for two
    /// chests.
    /// </summary>
    private static readonly Dictionary<ZDOID, Claim> DropClaims = [];
    /// <summary>
    /// Per-station Time.time before which the next fuel delivery, input delivery or pull is not
    /// allowed; a missing key means ready.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> FuelReady = [];
    private static readonly Dictionary<ZDOID, float> InputReady = [];
    private static readonly Dictionary<ZDOID, float> PullReady = [];
    /// <summary>
    /// After a delivery, the level the station is expected to reach and a deadline; until one
    /// holds, Settled blocks further deliveries, so items already sent but not yet reflected in the
    /// station level are not counted as free room.
    /// </summary>
    private static readonly Dictionary<(ZDOID, LinkRole), (float Level, float Until)> InFlight = [];
    /// <summary>
    /// Revision a chest had when found full and when to retry; any revision change clears the mark
    /// early.
    /// </summary>
    private static readonly Dictionary<ZDOID, (uint Rev, float Until)> ChestFull = [];
    /// <summary>
    /// Last seen revision of each chest and the time it has been unchanged since, which CanClaim
    /// uses to leave recently changed chests alone.
    /// </summary>
    private static readonly Dictionary<ZDOID, (uint Rev, float QuietSince)> ChestActivity = [];
    /// <summary>
    /// When a linked ZDO was first found missing; its links are removed once it has been missing
    /// for 30 s.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> MissingSince = [];
    /// <summary>
    /// Per wisp ZDO, the time before which it will not be picked again.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> WispPicked = [];
    /// <summary>
    /// Filled by BeforeVanillaRelease and emptied by AfterVanillaRelease.
    /// </summary>
    private static readonly List<ZDO> HeldBeforeRelease = [];

    private static float _nextPlan;
    private static float _nextOutput;
    private static string? _world;

    private static long Self => ZDOMan.GetSessionID();

    private static void Verbose(string text) => Plugin.Verbose(text);

    /// <summary>
    /// Nothing runs until the plugin is enabled and the game singletons exist. On a world change it
    /// returns all claims, reloads the link store for the new world and delays the first plan by 10
    /// s. A full plan with supplies runs every TickSeconds, and output-only scans run in between
    /// every OutputScanSeconds.
    /// </summary>
    internal static void Tick()
    {
        if (!Plugin.Enabled.Value || ZDOMan.instance == null || ZNetScene.instance == null || ObjectDB.instance == null)
            return;
        var world = ZNet.instance.GetWorldName();
        if (string.IsNullOrEmpty(world))
            return;
        if (_world != world)
        {
            // With no objects loaded yet it returns without setting _world, so the switch is
            // retried on later ticks.
            if (ZDOMan.instance.NrOfObjects() == 0)
                return;
            ReleaseAll();
            LinkStore.Unload();
            LinkStore.Load(world);
            _world = world;
            _nextPlan = _nextOutput = Time.time + 10f;
        }

        var now = Time.time;
        // Due claims are executed on every tick, not only on plan ticks, so a claim runs about
        // ClaimWaitSeconds after it is made.
        ExecuteReadyChests(now);

        if (now >= _nextPlan)
        {
            // A full plan also pushes back the output timer. With TickSeconds 5 and
            // OutputScanSeconds 2, a plan at t gives output scans at t+2 and t+4, and the plan at
            // t+5 moves the next scan to t+7.
            _nextPlan = now + Plugin.TickSeconds.Value;
            _nextOutput = now + Plugin.OutputScanSeconds.Value;
            ExpireClaims(now);
            SweepDestroyed(now);
            Plan(now, supplies: true);
        }
        else if (now >= _nextOutput)
        {
            _nextOutput = now + Plugin.OutputScanSeconds.Value;
            Plan(now, supplies: false);
        }
        LinkStore.SaveIfDirty();
    }

    /// <summary>
    /// Best-effort cleanup: any exception is logged rather than thrown, and _world is cleared
    /// either way so the next Tick reloads from scratch.
    /// </summary>
    internal static void Shutdown()
    {
        try
        {
            ReleaseAll();
            LinkStore.Unload();
            CookingXp.Clear();
            Credit.Clear();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("Shutdown cleanup failed: " + ex.Message);
        }
        _world = null;
    }

    /// <summary>
    /// Hands back every held chest and drop where possible, then forgets all claims; without a ZDO
    /// manager the claims are only cleared.
    /// </summary>
    private static void ReleaseAll()
    {
        if (ZDOMan.instance != null)
        {
            foreach (var claim in ChestClaims.Values.ToList()) Release(claim);
            foreach (var claim in DropClaims.Values.ToList()) Release(claim);
        }
        ChestClaims.Clear();
        DropClaims.Clear();
    }

    private static string RoleArg(LinkRole role) => L.Ref(L.RoleKey(role));

    /// <summary>
    /// Whole-number text in invariant culture, e.g. 12.6 becomes "13".
    /// </summary>
    private static string Num(float v) => v.ToString("0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Dispatch order matters. Until links are loaded, modifying ops get a loading reply and
    /// queries are dropped. Near and chest ops need no station; every other op needs a known
    /// station prefab. Info and UnlinkAll need only the station. Unlink needs a real container
    /// chest but skips the role and range checks, so an out-of-range link can still be removed.
    /// Linking checks role and distance. Every station op ends by sending the station's current
    /// links back.
    /// </summary>
    internal static void HandleRequest(long sender, LinkOp op, ZDOID stationId, ZDOID chestId, LinkRole role)
    {
        if (!LinkStore.Loaded)
        {
            if (op != LinkOp.Info && op != LinkOp.NearInfo && op != LinkOp.ChestInfo)
                Net.SendMessage(sender, "srv.loading");
            return;
        }
        if (op == LinkOp.NearInfo)
        {
            SendNearLinks(sender);
            return;
        }
        if (op == LinkOp.ChestInfo || op == LinkOp.ChestUnlinkAll)
        {
            HandleChestRequest(sender, op, chestId);
            return;
        }
        var stationZdo = ZDOMan.instance.GetZDO(stationId);
        var info = stationZdo != null ? Stations.Get(stationZdo.GetPrefab()) : null;
        if (info == null)
        {
            if (op != LinkOp.Info)
                Net.SendMessage(sender, "srv.unsupported");
            return;
        }
        if (op == LinkOp.Info)
        {
            SendStationLinks(sender, stationId);
            return;
        }
        if (op == LinkOp.UnlinkAll)
        {
            // Counts links over all roles before removal, for the reply text.
            var count = LinkStore.All.TryGetValue(stationId, out var current) ? current.Chests.Sum(list => list.Count) : 0;
            LinkStore.RemoveStation(stationId);
            if (count > 0)
                Net.SendMessage(sender, "srv.unlinked_all", count.ToString());
            else
                Net.SendMessage(sender, "srv.no_links");
            if (count > 0)
                Plugin.Log.LogInfo($"Unlink all ({count}) station {info.Prefab} {stationId} by {sender}");
            SendStationLinks(sender, stationId);
            return;
        }
        var chestZdo = ZDOMan.instance.GetZDO(chestId);
        // The chest must resolve to a prefab that has a Container component.
        if (chestZdo == null || ZNetScene.instance.GetPrefab(chestZdo.GetPrefab())?.GetComponent<Container>() == null)
        {
            Net.SendMessage(sender, "srv.not_chest");
            return;
        }
        if (op == LinkOp.Unlink)
        {
            var removed = LinkStore.Remove(stationId, role, chestId);
            Net.SendMessage(sender, removed ? "srv.unlinked" : "srv.was_not_linked", RoleArg(role));
            if (removed)
                Plugin.Log.LogInfo($"Unlink {role} station {info.Prefab} {stationId} chest {chestId} by {sender}");
            SendStationLinks(sender, stationId);
            return;
        }
        if (!info.Has(role))
        {
            Net.SendMessage(sender, "srv.no_role", L.Ref(info.KindKey), RoleArg(role));
            return;
        }
        var d = Vector3.Distance(stationZdo!.GetPosition(), chestZdo.GetPosition());
        if (d > Plugin.MaxLinkRange.Value)
        {
            Net.SendMessage(sender, "srv.too_far", Num(d), Num(Plugin.MaxLinkRange.Value));
            return;
        }

        var added = LinkStore.Add(stationZdo, role, chestZdo);
        // The linker is recorded whenever the sender maps to a nonzero player, whether the link is
        // new or already existed.
        var linker = Credit.PlayerIdOf(sender);
        if (linker != 0)
            LinkStore.SetLinker(stationId, role, chestId, linker);
        // A new Input link on a cooking station that has no Output link yet gets a different
        // message key.
        var firstCooking = added && info.Kind == StationKind.Cooking && role == LinkRole.Input
            && LinkStore.All.TryGetValue(stationId, out var afterLink) && afterLink.Of(LinkRole.Output).Count == 0;
        if (added)
            Net.SendMessage(sender, firstCooking ? "srv.linked_cooking" : "srv.linked", RoleArg(role), Num(d));
        else
            Net.SendMessage(sender, "srv.already_linked", RoleArg(role));
        if (added)
            Plugin.Log.LogInfo($"Link {role} station {info.Prefab} {stationId} chest {chestId} ({d:0.0} m) by {sender}");
        SendStationLinks(sender, stationId);
    }

    /// <summary>
    /// Copies the three per-role lists so the sent lists are detached from the store; an unlinked
    /// station sends three empty lists. The false flag marks a station-keyed reply, while
    /// SendChestLinks passes true.
    /// </summary>
    private static void SendStationLinks(long peer, ZDOID stationId)
    {
        LinkStore.All.TryGetValue(stationId, out var links);
        var chests = new List<ZDOID>[3];
        for (var i = 0; i < 3; i++)
            chests[i] = links != null ? [.. links.Chests[i]] : [];
        Net.SendLinks(peer, false, stationId, chests);
    }

    private const float NearRadius = 80f;

    /// <summary>
    /// The host uses its own reference position and other peers use their m_refPos; an unknown peer
    /// gets no reply. Every station whose ZDO is loaded and within NearRadius of that point is
    /// sent, with its links copied.
    /// </summary>
    private static void SendNearLinks(long peer)
    {
        Vector3 pos;
        if (peer == Self)
        {
            pos = ZNet.instance.GetReferencePosition();
        }
        else
        {
            var p = ZNet.instance.GetPeer(peer);
            if (p == null) return;
            pos = p.m_refPos;
        }
        var near = new List<(ZDOID Station, List<ZDOID>[])>();
        foreach (var links in LinkStore.All.Values)
        {
            var zdo = ZDOMan.instance.GetZDO(links.Station);
            if (zdo == null || Vector3.Distance(zdo.GetPosition(), pos) > NearRadius) continue;
            var chests = new List<ZDOID>[3];
            for (var i = 0; i < 3; i++)
                chests[i] = [.. links.Chests[i]];
            near.Add((links.Station, chests));
        }
        Net.SendNearLinks(peer, near);
    }

    /// <summary>
    /// Reverse lookup over every station: for each role index, lists the stations that link this
    /// chest in that role.
    /// </summary>
    private static void SendChestLinks(long peer, ZDOID chestId)
    {
        var stations = new List<ZDOID>[] { [], [], [] };
        foreach (var links in LinkStore.All.Values)
        {
            for (var i = 0; i < 3; i++)
            {
                if (links.Chests[i].Contains(chestId))
                    stations[i].Add(links.Station);
            }
        }
        Net.SendLinks(peer, true, chestId, stations);
    }

    private static void HandleChestRequest(long sender, LinkOp op, ZDOID chestId)
    {
        if (op == LinkOp.ChestInfo)
        {
            SendChestLinks(sender, chestId);
            return;
        }
        // Counts the affected stations before the chest is removed everywhere, for the log and the
        // reply.
        var stationsTouched = LinkStore.All.Values.Count(l => l.Chests.Any(list => list.Contains(chestId)));
        if (stationsTouched > 0)
        {
            LinkStore.RemoveChestEverywhere(chestId);
            Plugin.Log.LogInfo($"Unlink chest {chestId} from all {stationsTouched} stations by {sender}");
        }
        if (stationsTouched > 0)
            Net.SendMessage(sender, "srv.chest_unlinked_all", stationsTouched.ToString());
        else
            Net.SendMessage(sender, "srv.chest_not_linked");
        SendChestLinks(sender, chestId);
    }

    /// <summary>
    /// Runs at most every 10 s. Each distinct station or chest ID is checked once per sweep; a
    /// present ZDO resets its timer, and the first miss only stamps the time. Links go only after
    /// 30 s of continuous absence, e.g. first missed at 100, kept at 110 and 120, removed at 130,
    /// so a ZDO that is briefly absent keeps its links.
    /// </summary>
    private static void SweepDestroyed(float now)
    {
        if (now < _nextSweep)
            return;
        _nextSweep = now + 10f;
        LinkStore.RetryUnresolved();
        var seen = new HashSet<ZDOID>();
        // Iterates a copy because removals below change LinkStore.All.
        foreach (var links in LinkStore.All.Values.ToList())
        {
            foreach (var id in new[] { links.Station }.Concat(links.Chests.SelectMany(l => l)).ToList())
            {
                if (!seen.Add(id))
                    continue;
                if (ZDOMan.instance.GetZDO(id) != null)
                {
                    MissingSince.Remove(id);
                    continue;
                }
                if (!MissingSince.TryGetValue(id, out var since))
                {
                    MissingSince[id] = now;
                    continue;
                }
                if (now - since < 30f)
                    continue;
                MissingSince.Remove(id);
                // An ID that matches this entry's station removes the whole station; any other ID
                // is a chest and is unlinked from all stations. ContainsKey guards against a
                // station already removed earlier in the sweep.
                if (id == links.Station && LinkStore.All.ContainsKey(id))
                {
                    var count = LinkStore.All[id].Chests.Sum(l => l.Count);
                    LinkStore.RemoveStation(id);
                    Plugin.Log.LogInfo($"Station {id} is gone (destroyed): removed its {count} links.");
                }
                else
                {
                    LinkStore.RemoveChestEverywhere(id);
                    Plugin.Log.LogInfo($"Chest {id} is gone (destroyed): removed it from all stations.");
                }
            }
        }
    }

    /// <summary>
    /// A full mark holds only while the chest revision is unchanged and the retry time has not
    /// come; a stale mark is removed when read.
    /// </summary>
    private static bool MarkedFull(ZDO chest, float now)
    {
        if (!ChestFull.TryGetValue(chest.m_uid, out var full))
            return false;
        if (full.Rev != chest.DataRevision || now >= full.Until)
        {
            ChestFull.Remove(chest.m_uid);
            return false;
        }
        return true;
    }

    private static float _nextSweep;

    /// <summary>
    /// The zone cache is shared by all stations in one pass, so each zone's ZDO list is collected
    /// once. Output-only passes skip stations without output chests. A station counts only if its
    /// ZDO is loaded, it has an owner who is online, and its prefab is known. An exception is
    /// logged per station, so one failure does not stop the rest.
    /// </summary>
    private static void Plan(float now, bool supplies)
    {
        var zoneCache = new Dictionary<Vector2s, List<ZDO>>();
        foreach (var links in LinkStore.All.Values.ToList())
        {
            if (!supplies && links.Of(LinkRole.Output).Count == 0)
                continue;
            var stationZdo = ZDOMan.instance.GetZDO(links.Station);
            if (stationZdo == null)
                continue;
            var owner = stationZdo.GetOwner();
            if (owner == 0 || !Online(owner))
                continue;
            var info = Stations.Get(stationZdo.GetPrefab());
            if (info == null)
                continue;
            try
            {
                if (supplies)
                {
                    PlanSupply(links, stationZdo, info, LinkRole.Fuel, now);
                    PlanSupply(links, stationZdo, info, LinkRole.Input, now);
                }
                PlanOutput(links, stationZdo, info, owner, now, zoneCache);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Planning failed for station {links.Station}: {ex}");
            }
        }
    }

    /// <summary>
    /// Input uses the input chests; fuel uses the fuel chests, or the input chests when no fuel
    /// chest is linked.
    /// </summary>
    private static List<ZDOID> Sources(StationLinks links, LinkRole role)
    {
        if (role == LinkRole.Input)
            return links.Of(LinkRole.Input);
        return links.Of(LinkRole.Fuel).Count > 0 ? links.Of(LinkRole.Fuel) : links.Of(LinkRole.Input);
    }

    private static Dictionary<ZDOID, float> ReadyMap(LinkRole role)
        => role == LinkRole.Fuel ? FuelReady : InputReady;

    /// <summary>
    /// True when nothing is in flight, or when the level has reached the posted level or the
    /// deadline has passed; in those cases the entry is cleared.
    /// </summary>
    private static bool Settled(ZDOID station, LinkRole role, float level, float now)
    {
        if (!InFlight.TryGetValue((station, role), out var posted))
            return true;
        if (level >= posted.Level || now >= posted.Until)
        {
            InFlight.Remove((station, role));
            return true;
        }
        return false;
    }

    private static bool Eager(StationInfo info, LinkRole role)
        => role == LinkRole.Input ? info.EagerInput : role == LinkRole.Fuel && info.EagerFuel;

    /// <summary>
    /// Eager roles need room for one item. Otherwise it is half of capacity times RefillFraction,
    /// rounded up and at least 1; e.g. capacity 10 and fraction 0.5 give ceil(2.5) = 3.
    /// </summary>
    private static int MinRoom(StationInfo info, LinkRole role, float capacity)
        => Eager(info, role) ? 1 : Math.Max(1, Mathf.CeilToInt(capacity * Plugin.RefillFraction.Value * 0.5f));

    /// <summary>
    /// Decides only whether to claim a source chest, which is then executed later. Claiming needs
    /// the full capacity times RefillFraction of room, which is twice the MinRoom that ExecuteChest
    /// later accepts, unless the station is eager or empty. With capacity 10 and fraction 0.5, a
    /// claim needs room 5 or a level of 0.
    /// </summary>
    private static void PlanSupply(StationLinks links, ZDO station, StationInfo info, LinkRole role, float now)
    {
        if (!info.Has(role) || !Ready(ReadyMap(role), links.Station, now))
            return;
        var sources = Sources(links, role);
        if (sources.Count == 0)
            return;
        int room;
        float level, capacity;
        IList<string> accepts;
        if (role == LinkRole.Fuel)
        {
            room = info.FuelRoom(station);
            level = info.FuelLevel(station);
            capacity = info.FuelCapacity;
            accepts = info.FuelNames;
        }
        else
        {
            room = info.InputRoom(station);
            level = info.InputLevel(station);
            capacity = info.InputCapacity;
            accepts = info.InputAccepts(station);
        }
        if (room <= 0 || accepts.Count == 0 || !Settled(links.Station, role, level, now))
            return;
        var eager = Eager(info, role);
        var minRoom = Math.Max(1, Mathf.CeilToInt(capacity * Plugin.RefillFraction.Value));
        if (!eager && room < minRoom && level > 0)
            return;
        ClaimSourceWith(sources, accepts, now);
    }

    /// <summary>
    /// Walks the chests in link order. An already claimed chest ends the search, because its
    /// execution serves every station that links it; otherwise the first claimable chest holding
    /// any wanted item is claimed.
    /// </summary>
    private static void ClaimSourceWith(List<ZDOID> chests, IList<string> wanted, float now)
    {
        foreach (var chestId in chests)
        {
            if (ChestClaims.ContainsKey(chestId))
                return;
            var chest = ZDOMan.instance.GetZDO(chestId);
            if (chest == null || !CanClaim(chest, now))
                continue;
            var inv = ReadInventory(chest);
            if (inv == null || !wanted.Any(name => Count(inv, name) > 0))
                continue;
            ClaimChest(chest, now);
            return;
        }
    }

    /// <summary>
    /// Builds a snapshot of the output chests, then handles pulls, cooking XP, extract credit and
    /// wisp picks, claims chests that earlier drop claims are waiting on, and finally reserves
    /// nearby drops and assigns each one a destination chest.
    /// </summary>
    private static void PlanOutput(StationLinks links, ZDO station, StationInfo info, long owner, float now,
        Dictionary<Vector2s, List<ZDO>> zoneCache)
    {
        if (links.Of(LinkRole.Output).Count == 0 || !info.HasOutput)
            return;
        var chests = new List<OutChest>();
        foreach (var cid in links.Of(LinkRole.Output))
        {
            var zdo = ZDOMan.instance.GetZDO(cid);
            if (zdo == null)
                continue;
            var full = MarkedFull(zdo, now);
            chests.Add(new OutChest
            {
                Zdo = zdo,
                Full = full,
                Usable = !full && (ChestClaims.ContainsKey(cid) || CanClaim(zdo, now))
            });
        }
        if (chests.Count == 0)
            return;
        var pullableChest = chests.Any(c => !c.Full);
        var pull = info.PullCount(station);
        // A pull needs a positive pull count and an expired cooldown; cooking stations pull even
        // when every chest is marked full.
        var pullNow = pull > 0 && Ready(PullReady, links.Station, now)
            && (info.Kind == StationKind.Cooking || pullableChest);
        if (info.Kind == StationKind.Cooking)
            CookingXp.Scan(station, links.Station, info, pullNow);
        var settle = info.Kind == StationKind.Beehive || info.Kind == StationKind.Sap;
        if (settle)
            Credit.SettleExtract(station, links.Station, info, now);
        if (pullNow)
        {
            PullReady[links.Station] = now + info.PullCooldown;
            // The pull happens at the first usable chest, or at the first chest when none is
            // usable.
            var at = (chests.FirstOrDefault(c => c.Usable) ?? chests[0]).Zdo.GetPosition();
            if (settle)
                Credit.OnExtract(station, links.Station, info, now);
            info.Pull(owner, station, pull, at);
            Verbose($"Pull x{pull} -> {info.Prefab} {links.Station}");
        }
        if (info.Kind == StationKind.Wisp && pullableChest && Ready(PullReady, links.Station, now))
        {
            PullReady[links.Station] = now + info.PullCooldown;
            PickWisps(links, station, info, now, zoneCache);
        }
        // This runs before the usable check, so drops reserved on earlier passes still get their
        // chest claimed.
        ClaimAwaitedChests(links.Station, now);
        if (!chests.Any(c => c.Usable))
            return;
        foreach (var drop in FindDrops(station, info, zoneCache))
        {
            var item = LoadDropItem(drop);
            if (item == null)
                continue;
            var dest = PickOutputChest(chests, item);
            if (dest == null)
                continue;
            // PickOutputChest may choose a non-usable chest that already holds this item; the drop
            // is then left for a later pass instead of going elsewhere.
            if (!dest.Usable)
            {
                Verbose($"{item.m_dropPrefab.name} from {info.Prefab} {links.Station} waits for chest {dest.Zdo.m_uid} that already holds it (busy).");
                continue;
            }
            // Adding to the cached copy makes later drops in this loop see less room; the real
            // chest is written only in ExecuteChest.
            dest.Inv!.AddItem(item);
            if (!ChestClaims.ContainsKey(dest.Zdo.m_uid))
                ClaimChest(dest.Zdo, now);
            // Takes ownership of the drop and records the previous owner so Release can hand it
            // back.
            var prev = drop.GetOwner();
            if (prev != Self)
                drop.SetOwner(Self);
            DropClaims[drop.m_uid] = new Claim { Id = drop.m_uid, PrevOwner = prev, At = now, Station = links.Station, Chest = dest.Zdo.m_uid };
        }
    }

    /// <summary>
    /// Prefers the first chest not marked full that already holds this prefab and has room, so
    /// stacks stay together; otherwise the first usable chest with room; otherwise null.
    /// </summary>
    private static OutChest? PickOutputChest(List<OutChest> chests, ItemDrop.ItemData item)
    {
        var name = item.m_dropPrefab.name;
        foreach (var c in chests)
            if (!c.Full && c.Inv != null && Count(c.Inv, name) > 0 && c.Inv.CanAddItem(item))
                return c;
        foreach (var c in chests)
            if (c.Usable && c.Inv != null && c.Inv.CanAddItem(item))
                return c;
        return null;
    }

    /// <summary>
    /// For every drop claim of this station whose chest is not currently claimed, claims that chest
    /// if possible, each chest once.
    /// </summary>
    private static void ClaimAwaitedChests(ZDOID station, float now)
    {
        foreach (var chestId in DropClaims.Values.Where(d => d.Station == station && !ChestClaims.ContainsKey(d.Chest)).Select(d => d.Chest).Distinct().ToList())
        {
            var zdo = ZDOMan.instance.GetZDO(chestId);
            if (zdo != null && CanClaim(zdo, now))
                ClaimChest(zdo, now);
        }
    }

    /// <summary>
    /// Picks wisps of the station's wisp prefab near its output point by sending "RPC_Pick" to the
    /// wisp's owner. It skips wisps that are unowned, owned by this session, owned by an offline
    /// peer, or inside their 10 s retry window.
    /// </summary>
    private static void PickWisps(StationLinks links, ZDO station, StationInfo info, float now,
        Dictionary<Vector2s, List<ZDO>> zoneCache)
    {
        var point = info.OutputPoint(station);
        var radius = info.WispRadius;
        foreach (var zdo in Nearby(point, radius, zoneCache))
        {
            if (zdo.GetPrefab() != info.WispHash)
                continue;
            // Cylinder test: horizontal distance squared against radius squared, plus a vertical
            // limit of radius. With radius 5, an offset of (3, 1, 4) gives 9 + 16 = 25, which is
            // inside.
            var d = zdo.GetPosition() - point;
            if (d.x * d.x + d.z * d.z > radius * radius || Mathf.Abs(d.y) > radius)
                continue;
            if (WispPicked.TryGetValue(zdo.m_uid, out var retry) && now < retry)
                continue;
            var owner = zdo.GetOwner();
            if (owner == 0 || owner == Self || !Online(owner))
                continue;
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, "RPC_Pick", 0);
            WispPicked[zdo.m_uid] = now + 10f;
            Credit.OnWispPick(links.Station, station.GetPosition(), info);
            Verbose($"Pick wisp {zdo.m_uid} (owner {owner}) at {info.Prefab} {links.Station}");
        }
    }

    /// <summary>
    /// Samples the four corners of the square around pos, which gives one to four distinct zones,
    /// and yields every ZDO in them; results are not distance-filtered, so callers must check
    /// range. Zone lists are cached for the pass, and nothing is yielded when Zdos is unavailable.
    /// </summary>
    private static IEnumerable<ZDO> Nearby(Vector3 pos, float radius, Dictionary<Vector2s, List<ZDO>> zoneCache)
    {
        if (!Zdos.Available)
            yield break;
        var zones = new HashSet<Vector2s>();
        for (var sx = -1; sx <= 1; sx += 2)
            for (var sz = -1; sz <= 1; sz += 2)
                zones.Add(ZoneSystem.GetZone(pos + new Vector3(sx * radius, 0f, sz * radius)));
        foreach (var zone in zones)
        {
            if (!zoneCache.TryGetValue(zone, out var all))
            {
                all = [];
                Zdos.InZone(zone, all);
                zoneCache[zone] = all;
            }
            foreach (var zdo in all)
                yield return zdo;
        }
    }

    /// <summary>
    /// A drop qualifies when its prefab is an output of the station, it is not already claimed, it
    /// lies within the horizontal radius and between OutputDrop below and 1.5 above the output
    /// point, it has item data, and its nonzero spawn time is at least MinDropAgeSeconds old.
    /// </summary>
    private static List<ZDO> FindDrops(ZDO station, StationInfo info, Dictionary<Vector2s, List<ZDO>> zoneCache)
    {
        var found = new List<ZDO>();
        var point = info.OutputPoint(station);
        var radius = info.OutputRadius;
        var ticks = ZNet.instance.GetTime().Ticks;
        // Spawn times are stored in ticks, so the age limit is converted; e.g. 2 s is 20,000,000
        // ticks.
        var age = (long)(Plugin.MinDropAgeSeconds.Value * TimeSpan.TicksPerSecond);
        foreach (var zdo in Nearby(point, radius, zoneCache))
        {
            if (!info.OutputHashes.Contains(zdo.GetPrefab()) || DropClaims.ContainsKey(zdo.m_uid))
                continue;
            var d = zdo.GetPosition() - point;
            if (d.x * d.x + d.z * d.z > radius * radius || d.y < -info.OutputDrop || d.y > 1.5f)
                continue;
            var spawned = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            if (spawned == 0 || ticks - spawned < age || zdo.GetByteArray(ZDOVars.s_itemData, null) == null)
                continue;
            found.Add(zdo);
        }
        return found;
    }

    /// <summary>
    /// Must be paired with AfterVanillaRelease: it records every claimed ZDO this session owns
    /// right before a release pass runs elsewhere.
    /// </summary>
    internal static void BeforeVanillaRelease()
    {
        HeldBeforeRelease.Clear();
        if (ZDOMan.instance == null || (ChestClaims.Count == 0 && DropClaims.Count == 0))
            return;
        foreach (var id in ChestClaims.Keys.Concat(DropClaims.Keys))
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null && zdo.GetOwner() == Self)
                HeldBeforeRelease.Add(zdo);
        }
    }

    /// <summary>
    /// Takes back any recorded ZDO that lost ownership, but only if that same ZDO instance is still
    /// registered under its ID.
    /// </summary>
    internal static void AfterVanillaRelease()
    {
        foreach (var zdo in HeldBeforeRelease)
        {
            if (zdo.GetOwner() != Self && ZDOMan.instance.GetZDO(zdo.m_uid) == zdo)
                zdo.SetOwner(Self);
        }
        HeldBeforeRelease.Clear();
    }

    /// <summary>
    /// A chest is claimable when it is not already claimed, not flagged in use, and has been
    /// unchanged long enough. The first sighting is stamped as quiet since now - 1000 so it is
    /// claimable at once. A revision change restarts the quiet timer and refuses the claim unless
    /// QuietSeconds is 0 or less; e.g. with QuietSeconds 5, a change seen at 100 allows a claim
    /// from 105.
    /// </summary>
    private static bool CanClaim(ZDO chest, float now)
    {
        if (ChestClaims.ContainsKey(chest.m_uid))
            return false;
        if (chest.GetInt(ZDOVars.s_inUse, 0) == 1)
            return false;
        var rev = chest.DataRevision;
        if (!ChestActivity.TryGetValue(chest.m_uid, out var last))
        {
            ChestActivity[chest.m_uid] = (rev, now - 1000f);
            return true;
        }
        if (last.Rev != rev)
        {
            ChestActivity[chest.m_uid] = (rev, now);
            return Plugin.QuietSeconds.Value <= 0f;
        }
        return now - last.QuietSince >= Plugin.QuietSeconds.Value;
    }

    /// <summary>
    /// When the chest is already ours, PrevOwner is Self and Release will leave ownership as it is.
    /// </summary>
    private static void ClaimChest(ZDO chest, float now)
    {
        var prev = chest.GetOwner();
        if (prev != Self)
            chest.SetOwner(Self);
        ChestClaims[chest.m_uid] = new Claim { Id = chest.m_uid, PrevOwner = prev, At = now };
    }

    /// <summary>
    /// Acts only while the ZDO exists and this session still owns it. Ownership goes to the
    /// previous owner if that peer is online, otherwise to 0; a previous owner of Self keeps it
    /// here. Callers remove the claim from its dictionary themselves.
    /// </summary>
    private static void Release(Claim claim)
    {
        var zdo = ZDOMan.instance.GetZDO(claim.Id);
        if (zdo == null || zdo.GetOwner() != Self)
            return;
        var target = claim.PrevOwner;
        if (target != 0 && target != Self && !Online(target))
            target = 0;
        if (target != Self)
            zdo.SetOwner(target);
    }

    /// <summary>
    /// Claims that were never executed are returned after 15 s for chests and 20 s for drops;
    /// expired wisp retry entries are also cleared.
    /// </summary>
    private static void ExpireClaims(float now)
    {
        foreach (var claim in ChestClaims.Values.Where(c => now - c.At > 15f).ToList())
        {
            Release(claim);
            ChestClaims.Remove(claim.Id);
        }
        foreach (var claim in DropClaims.Values.Where(c => now - c.At > 20f).ToList())
        {
            Release(claim);
            DropClaims.Remove(claim.Id);
        }
        foreach (var id in WispPicked.Where(w => now >= w.Value).Select(w => w.Key).ToList())
            WispPicked.Remove(id);
    }

    /// <summary>
    /// Every due claim is removed afterwards whether it succeeded or threw; on an exception the
    /// chest is released first.
    /// </summary>
    private static void ExecuteReadyChests(float now)
    {
        if (ChestClaims.Count == 0)
            return;
        var wait = Plugin.ClaimWaitSeconds.Value;
        foreach (var claim in ChestClaims.Values.Where(c => now - c.At >= wait).ToList())
        {
            try
            {
                ExecuteChest(claim, now);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Chest {claim.Id} transfer failed: {ex}");
                Release(claim);
            }
            ChestClaims.Remove(claim.Id);
        }
    }

    /// <summary>
    /// Checks that the chest is still ours, not opened and readable. Then, for each station linking
    /// it in any role whose owner is online and whose prefab is known, it stores pending drops, and
    /// it gathers fuel and input consumers that have at least MinRoom of room and are Settled. Fuel
    /// is shared out before input from the same inventory. If anything changed, the inventory is
    /// written back, and ownership is released at the end.
    /// </summary>
    private static void ExecuteChest(Claim claim, float now)
    {
        var chest = ZDOMan.instance.GetZDO(claim.Id);
        if (chest == null)
            return;
        // Not released here, since another owner now holds the chest.
        if (chest.GetOwner() != Self)
        {
            Verbose($"Chest {claim.Id} was taken by {chest.GetOwner()} meanwhile, skipped.");
            return;
        }
        if (chest.GetInt(ZDOVars.s_inUse, 0) == 1)
        {
            Verbose($"Chest {claim.Id} was opened meanwhile, skipped.");
            Release(claim);
            return;
        }
        var inv = ReadInventory(chest);
        if (inv == null)
        {
            Release(claim);
            return;
        }
        var changed = false;
        var fuel = new List<Consumer>();
        var input = new List<Consumer>();
        foreach (var links in LinkStore.All.Values.ToList())
        {
            var isIn = links.Of(LinkRole.Input).Contains(claim.Id);
            // Going through Sources means input chests also supply fuel when the station has no
            // fuel chests.
            var isFuel = Sources(links, LinkRole.Fuel).Contains(claim.Id);
            var isOut = links.Of(LinkRole.Output).Contains(claim.Id);
            if (!isIn && !isFuel && !isOut)
                continue;
            var station = ZDOMan.instance.GetZDO(links.Station);
            if (station == null)
                continue;
            var owner = station.GetOwner();
            if (owner == 0 || !Online(owner))
                continue;
            var info = Stations.Get(station.GetPrefab());
            if (info == null)
                continue;
            if (isOut)
                changed |= DeliverOutput(links, info, inv, chest, now);
            if (isFuel && info.HasFuel && Ready(FuelReady, links.Station, now))
            {
                var room = info.FuelRoom(station);
                var level = info.FuelLevel(station);
                if (room >= MinRoom(info, LinkRole.Fuel, info.FuelCapacity) && Settled(links.Station, LinkRole.Fuel, level, now))
                    fuel.Add(new Consumer { Links = links, Station = station, Info = info, Owner = owner,
                        Level = info.FuelLevel(station), Capacity = info.FuelCapacity, StartRoom = room,
                        Accepts = [.. info.FuelNames] });
            }
            if (isIn && info.HasInput && Ready(InputReady, links.Station, now))
            {
                var room = info.InputRoom(station);
                // The accepted input names are filtered through ExtraConversions for the station's
                // owner before deciding whether the station consumes anything.
                var accepts = ExtraConversions.FilterFor(info, owner, info.InputAccepts(station));
                var level = info.InputLevel(station);
                if (room >= MinRoom(info, LinkRole.Input, info.InputCapacity) && accepts.Count > 0
                    && Settled(links.Station, LinkRole.Input, level, now))
                    input.Add(new Consumer { Links = links, Station = station, Info = info, Owner = owner,
                        Level = info.InputLevel(station), Capacity = info.InputCapacity, StartRoom = room, Accepts = [.. accepts] });
            }
        }
        changed |= Deliver(LinkRole.Fuel, fuel, inv, now);
        changed |= Deliver(LinkRole.Input, input, inv, now);
        if (changed)
        {
            var save = new ZPackage();
            inv.Save(save);
            chest.Set(ZDOVars.s_items, save.GetArray());
            // The revision is raised by RevisionBump to mark the data changed. ChestActivity then
            // gets the new revision with an old quiet time, so this write does not make CanClaim
            // treat the chest as recently used.
            chest.DataRevision += (uint)Plugin.RevisionBump.Value;
            ChestActivity[chest.m_uid] = (chest.DataRevision, now - 1000f);
        }
        Release(claim);
    }

    /// <summary>
    /// One station taking part in a single delivery. Given counts planned units and Items breaks
    /// them down by name; Fill is the fraction full after planned units, and Room is what is still
    /// free.
    /// </summary>
    private sealed class Consumer
    {
        public StationLinks Links = null!;
        public ZDO Station = null!;
        public StationInfo Info = null!;
        public long Owner;
        public float Level;
        public float Capacity;
        public int StartRoom;
        public List<string> Accepts = null!;
        public int Given;
        public float Fill => (Level + Given) / Capacity;
        public int Room => StartRoom - Given;
        public readonly Dictionary<string, int> Items = [];
    }

    /// <summary>
    /// Works in two phases. Planning goes one unit at a time to the least-filled consumer that
    /// accepts the name, with ties going to the one given fewer. For example, with capacity 10,
    /// levels 2 and 6 and 5 coal, the first four go to the first station, lifting it to 0.6, and
    /// the fifth goes to the second, which then has fewer given. Then items are taken from the
    /// inventory, with one RPC per unit removed.
    /// </summary>
    private static bool Deliver(LinkRole role, List<Consumer> consumers, Inventory inv, float now)
    {
        if (consumers.Count == 0)
            return false;
        foreach (var name in consumers.SelectMany(c => c.Accepts).Distinct().ToList())
        {
            var available = Count(inv, name);
            for (var i = 0; i < available; i++)
            {
                var target = consumers.Where(x => x.Room > 0 && x.Accepts.Contains(name))
                    .OrderBy(x => x.Fill).ThenBy(x => x.Given).FirstOrDefault();
                if (target == null)
                    break;
                target.Given++;
                target.Items[name] = target.Items.TryGetValue(name, out var already) ? already + 1 : 1;
                // For stations that lock their input type, the first planned name becomes the only
                // accepted one, so one station never gets mixed inputs in a single delivery.
                if (role == LinkRole.Input && target.Info.LocksInputType)
                    target.Accepts = [name];
            }
        }
        var changed = false;
        foreach (var c in consumers.Where(c => c.Given > 0))
        {
            var delivered = 0;
            foreach (var (name, n) in c.Items)
            {
                var taken = Take(inv, name, n);
                for (var i = 0; i < taken; i++)
                {
                    if (role == LinkRole.Fuel)
                    {
                        c.Info.SendFuel(c.Owner, c.Station, name);
                    }
                    else
                    {
                        c.Info.SendInput(c.Owner, c.Station, name);
                        if (c.Info.Kind == StationKind.Cooking)
                            CookingXp.OnAutoInput(c.Station, c.Info, name);
                    }
                }
                if (taken > 0)
                    Verbose($"{role} {name} x{taken} -> {c.Info.Prefab} {c.Links.Station} (had {c.Level:0.#}/{c.Capacity:0.#}, owner {c.Owner})");
                delivered += taken;
            }
            if (delivered == 0)
                continue;
            // Sets the cooldown and posts the expected level: the previous level plus half a unit
            // per item delivered, at least 0.5, for 30 s. For example, level 2 with 4 delivered
            // expects 4.
            ReadyMap(role)[c.Links.Station] = now + Plugin.DeliveryCooldownSeconds.Value;
            InFlight[(c.Links.Station, role)] = (c.Level + Math.Max(0.5f, delivered * 0.5f), now + 30f);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Stores this station's drops that were reserved for this chest and are past the claim wait. A
    /// drop that is gone or no longer ours is forgotten, and one that cannot be loaded is released.
    /// A drop that does not fit is released, and the chest is marked full. A stored drop has its
    /// ZDO destroyed, and the result reports whether the inventory changed.
    /// </summary>
    private static bool DeliverOutput(StationLinks links, StationInfo info, Inventory inv, ZDO chest, float now)
    {
        var changed = false;
        var wait = Plugin.ClaimWaitSeconds.Value;
        foreach (var claim in DropClaims.Values.Where(d => d.Station == links.Station && d.Chest == chest.m_uid && now - d.At >= wait).ToList())
        {
            var drop = ZDOMan.instance.GetZDO(claim.Id);
            if (drop == null || drop.GetOwner() != Self)
            {
                DropClaims.Remove(claim.Id);
                continue;
            }
            var item = LoadDropItem(drop);
            if (item == null)
            {
                Release(claim);
                DropClaims.Remove(claim.Id);
                continue;
            }
            var fits = inv.CanAddItem(item);
            var picked = item.m_pickedUp;
            if (fits)
            {
                var at = (ZDOMan.instance.GetZDO(links.Station) ?? chest).GetPosition();
                Credit.OnStore(item, links.Station, chest.m_uid, at);
            }
            // When AddItem fails, m_pickedUp is restored to its earlier value.
            if (!fits || !inv.AddItem(item))
            {
                item.m_pickedUp = picked;
                Release(claim);
                DropClaims.Remove(claim.Id);
                // The full mark uses the revision the chest will have after ExecuteChest's write
                // when earlier drops here already changed it, so that write does not clear the
                // mark at once.
                var left = chest.DataRevision + (uint)(changed ? Plugin.RevisionBump.Value : 0);
                ChestFull[chest.m_uid] = (left, now + Plugin.FullRetrySeconds.Value);
                Verbose($"Output chest {chest.m_uid} full for {info.Prefab} {links.Station}; {item.m_dropPrefab.name} x{item.m_stack} waits for another output chest or free space.");
                continue;
            }
            ZDOMan.instance.DestroyZDO(drop);
            DropClaims.Remove(claim.Id);
            changed = true;
            Verbose($"Output {item.m_dropPrefab.name} x{item.m_stack} from {info.Prefab} {links.Station} -> chest {chest.m_uid}");
        }
        return changed;
    }

    /// <summary>
    /// The host's own session counts as online without a peer lookup.
    /// </summary>
    private static bool Online(long peer) => peer == Self || ZNet.instance.GetPeer(peer) != null;

    private static bool Ready(Dictionary<ZDOID, float> map, ZDOID id, float now)
        => !map.TryGetValue(id, out var readyAt) || now >= readyAt;

    /// <summary>
    /// Builds an inventory with the container's size; a chest with no item bytes gives an empty
    /// inventory, and unreadable bytes or a non-container prefab give null.
    /// </summary>
    private static Inventory? ReadInventory(ZDO chest)
    {
        var prefab = ZNetScene.instance.GetPrefab(chest.GetPrefab());
        var container = prefab?.GetComponent<Container>();
        if (container == null)
            return null;
        var inv = new Inventory(container.m_name, null, container.m_width, container.m_height);
        var bytes = chest.GetByteArray(ZDOVars.s_items, null);
        if (bytes == null)
            return inv;
        try
        {
            inv.Load(new ZPackage(bytes));
            return inv;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Could not read chest {chest.m_uid}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Clones the prefab's item data, sets m_dropPrefab so name matching in Count and Take works,
    /// then loads the drop's saved state; a stack of 0 gives null.
    /// </summary>
    private static ItemDrop.ItemData? LoadDropItem(ZDO drop)
    {
        var prefab = ZNetScene.instance.GetPrefab(drop.GetPrefab());
        var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null || drop.GetByteArray(ZDOVars.s_itemData, null) == null)
            return null;
        var item = itemDrop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.LoadFromZDO(item, drop);
        return item.m_stack > 0 ? item : null;
    }

    /// <summary>
    /// Sums stack sizes by prefab name; items without a drop prefab are ignored.
    /// </summary>
    private static int Count(Inventory inv, string prefabName)
        => inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName).Sum(i => i.m_stack);

    /// <summary>
    /// Removes up to max units across matching stacks in inventory order, working from a copy of
    /// the list, and returns how many were actually removed.
    /// </summary>
    private static int Take(Inventory inv, string prefabName, int max)
    {
        var taken = 0;
        foreach (var item in inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName).ToList())
        {
            if (taken >= max)
                break;
            var n = Math.Min(item.m_stack, max - taken);
            if (n <= 0)
                continue;
            if (inv.RemoveItem(item, n))
                taken += n;
        }
        return taken;
    }
}
