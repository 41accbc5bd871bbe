using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;

namespace CyvaRen;

// Who earns the cooking skill for station work:
//   TakeXp — a finished slot is pulled from the station; the player recorded
//            for that slot gets it, else a nearby player;
//   AddXp  — an item is fed in automatically; a nearby player gets it.
// XP is granted server-side and sent to the credited player's client.
internal static class CookingXp
{
    private const float AddXp = 0.4f;
    private const float TakeXp = 0.6f;

    /// <summary>
    /// Remembers the item last credited per station slot, so repeated scans credit a finished item
    /// only once.
    /// </summary>
    private static readonly Dictionary<(ZDOID, int), string> Credited = new();
    private static readonly Random Rng = new();

    private static long Self => ZDOMan.GetSessionID();

    internal static void Clear() => Credited.Clear();

    // Checks every cooking slot; each finished item is credited once while
    // the station is being pulled from.
    internal static void Scan(ZDO station, ZDOID id, StationInfo info, bool pulling)
    {
        if (!Plugin.CookingXp.Value) return;
        var pos = station.GetPosition();
        for (var i = 0; i < info.CookingSlots; i++)
        {
            var key = (id, i);
            var item = station.GetString("slot" + i, "");
            // An empty or unfinished slot forgets its credit, so the next item cooked there can be
            // credited again.
            if (string.IsNullOrEmpty(item) || station.GetInt("slotstatus" + i, 0) == 0)
            {
                Credited.Remove(key);
                continue;
            }
            // Resets above still run when not pulling; credit is given only while pulling.
            if (!pulling) continue;
            if (Credited.TryGetValue(key, out var prev) && prev == item) continue;
            Credited[key] = item;

            // Credit the player recorded for the slot, else a nearby player.
            var by = station.GetLong(ZDOVars.s_playerID + i, 0);
            Give(PlayerOrNearby(by, pos), TakeXp, info, item, "take");
        }

        // Crude cap on growth: past 4096 entries everything is forgotten, which may credit a
        // still-finished slot once more.
        if (Credited.Count > 4096) Credited.Clear();
    }

    // An item fed in automatically credits a nearby player.
    internal static void OnAutoInput(ZDO station, StationInfo info, string item)
    {
        if (!Plugin.CookingXp.Value) return;
        Give(Nearby(station.GetPosition()), AddXp, info, item, "add");
    }

    // The recorded player if still online (or the local host player), else
    // a nearby one.
    private static long PlayerOrNearby(long by, Vector3 pos)
    {
        // A recorded remote player counts only while their peer is still connected.
        if (by != 0 && by != Self && ZNet.instance.GetPeer(by) is not null) return by;
        // The host's own id counts only on a listen host with a local player.
        if (by != 0 && by == Self && !ZNet.instance.IsDedicated() && Player.m_localPlayer != null) return Self;
        return Nearby(pos);
    }

    // Nearest player (host or peer) within CookingXpRadius; if everyone is
    // out of range a random player takes it. 0 = no player online.
    private static long Nearby(Vector3 pos)
    {
        var players = new List<(long Peer, Vector3 Pos)>();
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && peer.m_characterID != ZDOID.None)
                players.Add((peer.m_uid, peer.GetRefPos()));
        if (!ZNet.instance.IsDedicated() && Player.m_localPlayer != null)
            players.Add((Self, Player.m_localPlayer.transform.position));
        if (players.Count == 0) return 0;

        var radius = Plugin.CookingXpRadius.Value;
        var inRange = players.Select(p => (p.Peer, Dist: Vector3.Distance(p.Pos, pos))).Where(p => p.Dist <= radius).OrderBy(p => p.Dist).FirstOrDefault();
        // Nobody in range: a random player takes it.
        if (inRange.Peer == 0) return players[Rng.Next(players.Count)].Peer;
        return inRange.Peer;
    }

    private static void Give(long peer, float amount, StationInfo info, string item, string what)
    {
        // 0 means no player to credit, so nothing is sent.
        if (peer == 0) return;
        Net.SendSkill(peer, (int)Skills.SkillType.Cooking, amount, item);
        Plugin.Verbose($"Cooking XP {amount:0.0} ({what} {item} at {info.Prefab}) -> {peer}");
    }
}
