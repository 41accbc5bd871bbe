using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CyvaRen
{
    /// <summary>
    /// What a chest is to a station. Lists are indexed by it and the link file stores it as a number.
    /// </summary>
    internal enum LinkRole { Input = 0, Fuel = 1, Output = 2 }

    /// <summary>
    /// The chests linked to one station, one list per role.
    /// </summary>
    internal sealed class StationLinks
    {
        public ZDOID Station;
        // Indexed by LinkRole.
        public readonly List<ZDOID>[] Chests = { new List<ZDOID>(), new List<ZDOID>(), new List<ZDOID>() };

        public List<ZDOID> Of(LinkRole role) => Chests[(int)role];
        public bool IsEmpty => Chests.All(c => c.Count == 0);
    }

    /// <summary>
    /// World-local link store: one text file next to the world file, one line per link:
    /// "objkey station-end <TAB> role <TAB> objkey chest-end". Lines whose objects are not
    /// in the zone at load time are kept and re-resolved when the zone loads.
    /// </summary>
    internal static class LinkStore
    {
        private const string HeaderV1 = "# CyvaRen links v1";   // ZDOIDs, uid+hash: broke at every restart
        private const string HeaderV2 = "# CyvaRen links v2";   // ObjKeys: prefab @ rounded position
        private static string _path;
        // Who made each link, kept in a second file so the link file keeps its format.
        // Keyed by the link's own line text (station key, role, chest key), so it follows the
        // link through retries and keeps working once the ZDOIDs change after a restart.
        private static readonly Dictionary<string, long> Linkers = new Dictionary<string, long>();
        internal static readonly Dictionary<ZDOID, StationLinks> All = new Dictionary<ZDOID, StationLinks>();
        /// <summary>
        /// Stable key of every object that has been part of a resolved link. Saving and owner
        /// lookups only need the ZDOID.
        /// </summary>
        private static readonly Dictionary<ZDOID, ObjKey> Keys = new Dictionary<ZDOID, ObjKey>();
        /// <summary>
        /// Raw line text, written back unchanged on save so that links in unloaded zones survive.
        /// </summary>
        private static readonly List<string> Unresolved = new List<string>();
        private static bool _dirty;

        private static string LinkersPath => _path + ".linkers";

        internal static bool Loaded => _path != null;
        internal static int UnresolvedCount => Unresolved.Count;

        internal static void Load(string worldName)
        {
            All.Clear();
            Keys.Clear();
            Unresolved.Clear();
            Linkers.Clear();
            _dirty = false;
            var dir = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy), "worlds_local");
            _path = Path.Combine(dir, worldName + ".cyvaren.txt");
            LoadLinkers();
            if (!File.Exists(_path))
            {
                Plugin.Log.LogInfo($"No link file yet: {_path}");
                return;
            }
            var lines = File.ReadAllLines(_path);
            if (lines.Length > 0 && lines[0].Trim() == HeaderV1)
            {
                // v1 named objects by ZDOID, which is uid+hash and differs on every load:
                // nothing in it could be resolved, and re-reading it would turn every line
                // into an "Unresolved" one. Set it aside instead: the links are gone, but
                // the chests are left untouched and still work once new links are made.
                var bak = _path + ".v1.bak";
                // Copied, not moved. The next save rewrites the original path as a v2 file without
                // these links.
                File.Copy(_path, bak, overwrite: true);
                Plugin.Log.LogWarning($"Link file is v1 (ZDOIDs, not stable across restarts): " +
                                      $"{lines.Length - 1} lines moved to {bak}; links must be made again.");
                _dirty = true;
                return;
            }
            int loaded = 0;
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var result = TryResolve(line);
                if (result == null) Plugin.Log.LogWarning($"Skipping bad link line: {line}");
                else if (result == true) loaded++;
                else Unresolved.Add(line);
            }
            // TryResolve sets _dirty through Add for every link it loads. Loading alone must not
            // cause a rewrite.
            _dirty = false;
            Plugin.Log.LogInfo($"Loaded {loaded} links for {All.Count} stations from {_path}" +
                               (Unresolved.Count > 0 ? $"; {Unresolved.Count} links point to objects not found (kept, retried)" : ""));
        }

        // null = bad line, true = resolved and applied, false = objects not found right now
        private static bool? TryResolve(string line)
        {
            var f = line.Split('\t');
            if (f.Length != 3 || !ObjKey.TryParse(f[0], out var stationKey) ||
                !ObjKey.TryParse(f[2], out var chestKey) ||
                !int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int role) || role < 0 || role > 2)
                return null;
            var station = Zdos.Find(stationKey, 0.15f);
            var chest = Zdos.Find(chestKey, 0.15f);
            // If either end is missing, the whole line waits, so a link is never half applied.
            if (station == null || chest == null) return false;
            Add(station, (LinkRole)role, chest);
            return true;
        }

        private static void LoadLinkers()
        {
            if (!File.Exists(LinkersPath)) return;
            try
            {
                foreach (var line in File.ReadAllLines(LinkersPath))
                {
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    // LastIndexOf, because the key itself contains two tabs.
                    int tab = line.LastIndexOf('\t');
                    if (tab > 0 && long.TryParse(line.Substring(tab + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out long who)
                        && who != 0)
                    {
                        Linkers[line.Substring(0, tab)] = who;
                    }
                }
                Plugin.Log.LogInfo($"Loaded {Linkers.Count} link owners from {LinkersPath}");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Could not read {LinkersPath}: {e.Message}"); }
        }

        // Same text as the link file's line.
        private static string LineKey(ZDOID station, LinkRole role, ZDOID chest)
        {
            // Returns null if either end never went through Add, so owners can't be set or read
            // for unresolved links.
            if (!Keys.TryGetValue(station, out var s) || !Keys.TryGetValue(chest, out var c)) return null;
            return s + "\t" + ((int)role).ToString(CultureInfo.InvariantCulture) + "\t" + c;
        }

        internal static void SetLinker(ZDOID station, LinkRole role, ZDOID chest, long playerId)
        {
            var key = LineKey(station, role, chest);
            if (key == null) return;
            // An unchanged owner does not mark the store dirty.
            if (Linkers.TryGetValue(key, out long prev) && prev == playerId) return;
            Linkers[key] = playerId;
            _dirty = true;
        }

        internal static long GetLinker(ZDOID station, LinkRole role, ZDOID chest)
        {
            var key = LineKey(station, role, chest);
            return key != null && Linkers.TryGetValue(key, out long who) ? who : 0;
        }

        /// <summary>
        /// Who made any link of this station in the given role (the first one found).
        /// </summary>
        internal static long GetStationLinker(ZDOID station, LinkRole role)
        {
            if (!All.TryGetValue(station, out var links)) return 0;
            foreach (var chest in links.Of(role))
            {
                long who = GetLinker(station, role, chest);
                if (who != 0) return who;
            }
            return 0;
        }

        /// <summary>Called after a zone loaded: tries to resolve links that were missing.</summary>
        internal static void RetryUnresolved()
        {
            if (Unresolved.Count == 0) return;
            int resolved = 0;
            // Iterates over a copy, because entries are removed inside the loop.
            foreach (var key in Unresolved.ToList())
            {
                var result = TryResolve(key);
                if (result == false) continue;          // still not there
                Unresolved.Remove(key);                 // resolved now, or a bad line
                resolved++;
                _dirty = true;
            }
            if (resolved > 0) Plugin.Log.LogInfo($"Resolved {resolved} links that were missing at load; {Unresolved.Count} still missing.");
        }

        internal static bool Add(ZDO station, LinkRole role, ZDO chest)
        {
            // Keys are taken from the live objects now, while they are loaded, so a later save
            // doesn't need the ZDOs.
            Keys[station.m_uid] = ObjKey.Of(station);
            Keys[chest.m_uid] = ObjKey.Of(chest);
            if (!All.TryGetValue(station.m_uid, out var links))
                All[station.m_uid] = links = new StationLinks { Station = station.m_uid };
            var list = links.Of(role);
            // A duplicate link returns false and leaves _dirty as it was.
            if (list.Contains(chest.m_uid)) return false;
            list.Add(chest.m_uid);
            _dirty = true;
            return true;
        }

        internal static bool Remove(ZDOID station, LinkRole role, ZDOID chest)
        {
            if (!All.TryGetValue(station, out var links) || !links.Of(role).Remove(chest)) return false;
            // Stations with no chests left are dropped, so All only holds stations that have
            // links.
            if (links.IsEmpty) All.Remove(station);
            _dirty = true;
            return true;
        }

        internal static void RemoveStation(ZDOID station)
        {
            if (All.Remove(station)) _dirty = true;
        }

        internal static void RemoveChestEverywhere(ZDOID chest)
        {
            foreach (var links in All.Values.ToList())
                foreach (var list in links.Chests)
                    if (list.Remove(chest)) _dirty = true;
            // After a chest is removed, any station left with no chests is dropped, as in Remove.
            foreach (var key in All.Where(kv => kv.Value.IsEmpty).Select(kv => kv.Key).ToList())
                All.Remove(key);
        }

        internal static void SaveIfDirty()
        {
            if (!_dirty || _path == null) return;
            // Cleared before writing and set again on failure, so a failed save is retried by the
            // next call.
            _dirty = false;
            // Link file first, then the owners file beside it.
            var sb = new StringBuilder();
            var owners = new StringBuilder();
            void Line(string line)
            {
                sb.Append(line).Append('\n');
                // Only owners of lines actually written are saved. Owners of removed links drop
                // out of the file.
                if (Linkers.TryGetValue(line, out long who))
                    owners.Append(line).Append('\t').Append(who.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            sb.Append(HeaderV2).Append('\n');
            owners.Append("# CyvaRen link owners v1: <link line> <tab> player id\n");
            foreach (var links in All.Values)
            {
                if (!Keys.TryGetValue(links.Station, out var s)) continue;
                // The index r matches the LinkRole value, because Chests is indexed by role.
                for (int r = 0; r < 3; r++)
                    foreach (var c in links.Chests[r])
                        if (Keys.TryGetValue(c, out var ck))
                            Line(s + "\t" + r.ToString(CultureInfo.InvariantCulture) + "\t" + ck);
            }
            // Unresolved lines keep their exact text, so their owners, keyed by that text, are
            // saved with them.
            foreach (var line in Unresolved) Line(line);
            try
            {
                // If the owners file fails after the link file was written, _dirty makes the next
                // save write both again.
                WriteAtomic(_path, sb.ToString());
                WriteAtomic(LinkersPath, owners.ToString());
            }
            catch (Exception e)
            {
                _dirty = true;
                Plugin.Log.LogError($"Could not save links to {_path}: {e.Message}");
            }
        }

        private static void WriteAtomic(string path, string text)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, text);
            // Text goes to a .tmp file first and is then swapped in, so a failed write leaves the
            // previous file in place.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        internal static void Unload()
        {
            // Saves before clearing, or unsaved changes would be lost.
            SaveIfDirty();
            All.Clear();
            Keys.Clear();
            Unresolved.Clear();
            Linkers.Clear();
            // A null path makes Loaded false and turns SaveIfDirty into a no-op until the next
            // Load.
            _path = null;
        }
    }
}
