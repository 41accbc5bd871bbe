/*
 * Chooses which connected player receives statistic credit for work done by stations, and applies
 * received statistics on the client. Recipient prefers the player recorded as linker of the
 * output, then the nearest candidate within AchievementRadius, then a random candidate. Extraction
 * credit takes two calls: OnExtract records the station level with a 60-second deadline in
 * Pending, and SettleExtract grants credit once that level has dropped. Wisp picks and stored
 * items are sent straight away, and Apply raises the local profile statistics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace CyvaRen;

// What a stat package counts: a player stat, an item picked up, or a pickable picked.
internal enum StatKind { Player, ItemPickup, Pickable }

// Who earns player statistics for work done by stations: the player who
// linked the output, else the nearest player in range, else a random one.
internal static class Credit
{
    // 0 = no player to credit.
    internal static long Recipient(ZDOID station, ZDOID chest, Vector3 pos, out string why)
    {
        why = "";
        var candidates = Candidates();
        if (candidates.Count == 0) return 0;

        // With a chest, the linker of that particular output link is used. Without one, the
        // station-level output linker is used.
        var wanted = chest != ZDOID.None
            ? LinkStore.GetLinker(station, LinkRole.Output, chest)
            : LinkStore.GetStationLinker(station, LinkRole.Output);
        // The linker is matched by player id, so a linker who is offline or lacks the stats
        // feature falls through to distance.
        if (wanted != 0)
            foreach (var (peer, playerId, _) in candidates)
                if (playerId == wanted) { why = "linker"; return peer; }

        var radius = Plugin.AchievementRadius.Value;
        var nearby = candidates
            .Select(c => (c.Peer, Dist: Vector3.Distance(c.Pos, pos)))
            .Where(c => c.Dist <= radius)
            .OrderBy(c => c.Dist)
            .ToList();
        // If nobody is within the radius, a random candidate is credited regardless of distance.
        if (nearby.Count > 0) { why = "nearest"; return nearby[0].Peer; }
        why = "random";
        return candidates[Rng.Next(candidates.Count)].Peer;
    }

    /// <summary>
    /// Station id mapped to the first level seen and the time after which the entry is discarded.
    /// </summary>
    private static readonly Dictionary<ZDOID, (int Level, float Deadline)> Pending = new();
    private static readonly Random Rng = new();

    private static long Self => ZDOMan.GetSessionID();

    internal static void Clear() => Pending.Clear();

    internal static long PlayerIdOf(long peer)
    {
        // Self is this process's session id. On a dedicated server, or without a local player, it
        // maps to 0.
        if (peer == Self)
            return ZNet.instance.IsDedicated() || Player.m_localPlayer == null
                ? 0
                : Player.m_localPlayer.GetPlayerID();
        var netPeer = ZNet.instance.GetPeer(peer);
        if (netPeer is null || netPeer.m_characterID == ZDOID.None) return 0;
        var zdo = ZDOMan.instance.GetZDO(netPeer.m_characterID);
        // The player id is read from the peer's character ZDO. It gives 0 when that ZDO is not
        // loaded.
        return zdo?.GetLong(ZDOVars.s_playerID, 0) ?? 0;
    }

    // Ready peers that support stat credit, plus the local player on a
    // listen host.
    private static List<(long Peer, long PlayerId, Vector3 Pos)> Candidates()
    {
        var result = new List<(long Peer, long PlayerId, Vector3 Pos)>();
        // Peers must advertise the stats feature. The listen host's local player is added without
        // that check.
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && peer.m_characterID != ZDOID.None && Net.PeerHas(peer.m_uid, Net.StatsFeature))
                result.Add((peer.m_uid, PlayerIdOf(peer.m_uid), peer.GetRefPos()));
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            result.Add((Self, Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.transform.position));
        return result;
    }

    // -- Extraction: level dropped within the pending window ----------------

    internal static void OnExtract(ZDO station, ZDOID id, StationInfo info, float now)
    {
        if (!Plugin.AchievementCredit.Value) return;
        var level = station.GetInt(ZDOVars.s_level, 0);
        // Later calls leave an existing entry alone, so the drop is measured from the first level
        // seen. Example: level 4 recorded, then level 2 seen, still compares against 4.
        if (level > 0 && !Pending.ContainsKey(id)) Pending[id] = (level, now + 60f);
        if (Pending.Count > 4096) Pending.Clear();
    }

    internal static void SettleExtract(ZDO station, ZDOID id, StationInfo info, float now)
    {
        if (!Pending.TryGetValue(id, out var entry)) return;
        var level = station.GetInt(ZDOVars.s_level, 0);
        // If the level has not dropped, the entry waits until its deadline and is then removed
        // without credit.
        if (level >= entry.Level) { if (now >= entry.Deadline) Pending.Remove(id); return; }
        Pending.Remove(id);
        var stat = info.Kind == StationKind.Beehive ? PlayerStatType.BeesHarvested : PlayerStatType.SapHarvested;
        // A beehive credits the recorded level. For example, level 3 gives BeesHarvested +3, while
        // sap always gives 1.
        var amount = info.Kind == StationKind.Beehive ? entry.Level : 1;
        var peer = Recipient(id, ZDOID.None, station.GetPosition(), out var why);
        if (peer == 0) return;
        Net.SendStat(peer, StatKind.Player, stat.ToString(), amount, false);
        Plugin.Verbose($"Stat {stat} +{amount} ({info.Prefab} {id}) -> {peer} ({why})");
    }

    // -- Hook triggers, wisptorch -------------------------------------------

    internal static void OnWispPick(ZDOID station, Vector3 pos, StationInfo info)
    {
        if (!Plugin.AchievementCredit.Value || string.IsNullOrEmpty(info.WispItem)) return;
        var peer = Recipient(station, ZDOID.None, pos, out var why);
        if (peer == 0) return;
        // PlayerStatType.Count marks a wisp station with no player stat, leaving only the pickable
        // stat.
        if (info.WispStat != PlayerStatType.Count) Net.SendStat(peer, StatKind.Player, info.WispStat.ToString(), 1, false);
        Net.SendStat(peer, StatKind.Pickable, info.WispItem, 1, false);
        Plugin.Verbose($"Stat pickable {info.WispItem} ({info.Prefab} {station}) -> {peer} ({why})");
    }

    // -- Hook triggers, items stored in a chest -----------------------------

    internal static void OnStore(ItemDrop.ItemData item, ZDOID station, ZDOID chest, Vector3 pos)
    {
        if (!Plugin.AchievementCredit.Value || item.m_pickedUp) return;
        var peer = Recipient(station, chest, pos, out var why);
        if (peer == 0) return;
        Net.SendStat(peer, StatKind.ItemPickup, item.m_shared.m_name, item.m_stack, item.m_cheated);
        // The item is marked only after a recipient was found. When nobody can be credited, it
        // stays unmarked and a later store can still count it.
        item.m_pickedUp = true;
        Plugin.Verbose($"Stat pickup {item.m_shared.m_name} x{item.m_stack} -> {peer} ({why})");
    }

    // -- Client side ---------------------------------------------------------

    internal static void Apply(StatKind kind, string name, int amount, bool cheated)
    {
        var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        // Names that are empty and amounts of 0 or less, or above 10000, are ignored.
        if (profile is null || Player.m_localPlayer == null || string.IsNullOrEmpty(name) || amount is <= 0 or > 10000) return;
        switch (kind)
        {
            case StatKind.Player:
                if (Enum.TryParse<PlayerStatType>(name, out var ps) && ps != PlayerStatType.Count)
                    profile.IncrementStat(ps, amount, cheated);
                break;
            case StatKind.ItemPickup:
                // ItemsPickedUp rises by one per pickup, while the per-item stat gets the whole
                // stack count.
                profile.IncrementStat(PlayerStatType.ItemsPickedUp, 1, cheated);
                profile.IncrementStatItemPickup(name, amount, cheated);
                break;
            case StatKind.Pickable:
                profile.IncrementStatPickable(name, amount, cheated);
                break;
        }
    }
}
