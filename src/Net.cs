using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace CyvaRen
{
    /// <summary>
    /// What a client asks the server for; sent as an int in the request.
    /// </summary>
    internal enum LinkOp { Link, Unlink, UnlinkAll, Info, NearInfo, ChestInfo, ChestUnlinkAll }

    /// <summary>
    /// Client/server synchronization. Linking and unlinking are requests to the server, which answers with the
    /// link sets of the objects involved. It also sends plain or symbolic messages, near-station link sets,
    /// cooking skill and achievement stats. Peers of another protocol get a plain message instead (srv.version).
    /// </summary>
    internal static class Net
    {
        /// <summary>
        /// RPC names must be the same on both sides; renaming one cuts off peers running another
        /// build of the mod.
        /// </summary>
        internal const string RequestRpc = "CyvaRen_Request";
        internal const string MessageRpc = "CyvaRen_Message";
        internal const string TextRpc = "CyvaRen_Text";
        internal const string LinksRpc = "CyvaRen_Links";
        internal const string NearRpc = "CyvaRen_Near";
        internal const string SkillRpc = "CyvaRen_Skill";
        internal const string HelloRpc = "CyvaRen_Hello";
        internal const string StatRpc = "CyvaRen_Stat";

        // Request layout: int protocol, int op, ZDOID station, ZDOID chest, int role, (optional) int features.
        // Message: one preformatted string.
        // Text: string symbolic message key, then int argc and argc strings. Used instead of Message when the
        // peer said in its request that it understands TextRpc (see TextPeers).
        // Links: bool chestside, ZDOID id, then 3 counts each followed by that many ZDOIDs.
        // Near: int count, then per station: ZDOID, then 3 lists as above.
        // Skill: int Skills.SkillType, float amount, string item. Raises the receiver's cooking skill.
        // Hello: int protocol, int feature flags (see PeerFeatures). Sent by a client once per ZRoutedRpc
        // instance; the server keeps the answer per peer.
        // Stat: int StatKind, string name, int amount, bool cheated. Applied by the receiver as achievement credit.
        internal const int Protocol = 4;
        internal const int TextFeature = 1; // hello feature bit: the peer understands TextRpc (localized hints and messages)
        internal const int ExtraWoodFeature = 4; // hello feature bit: the peer has the charcoal kiln's extra woods
        internal const int StatsFeature = 2; // hello feature bit: the peer keeps its own stats and counts Credit stats
        /// <summary>
        /// Sent in every hello. The server stores a hello of a different Protocol as 0, so changing
        /// Protocol takes every feature away from clients still on the old number.
        /// </summary>
        internal const int ClientFeatures = TextFeature | StatsFeature | ExtraWoodFeature;

        /// <summary>
        /// Filled only by OnHello on the server and keyed by sender session ID; read through
        /// PeerHas.
        /// </summary>
        static readonly Dictionary<long, int> PeerFeatures = new Dictionary<long, int>();
        /// <summary>
        /// Filled from the optional features int of each request. A sender without an entry gets
        /// the preformatted MessageRpc.
        /// </summary>
        static readonly Dictionary<long, bool> TextPeers = new Dictionary<long, bool>(); // whether a request sender understands TextRpc
        // Per ZRoutedRpc instance, not only once ever: a new ZRoutedRpc needs the handlers registered again.
        static ZRoutedRpc _registeredOn;

        internal static void Register()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Returning on the same instance keeps handlers from being registered twice on one
            // ZRoutedRpc.
            if (rpc == null || rpc == _registeredOn)
            {
                return;
            }
            _registeredOn = rpc;
            rpc.Register<ZPackage>(RequestRpc, OnRequest);
            rpc.Register<string>(MessageRpc, OnMessage);
            rpc.Register<ZPackage>(TextRpc, OnText);
            rpc.Register<ZPackage>(LinksRpc, OnLinks);
            rpc.Register<ZPackage>(NearRpc, OnNear);
            rpc.Register<ZPackage>(SkillRpc, OnSkill);
            rpc.Register<ZPackage>(HelloRpc, OnHello);
            rpc.Register<ZPackage>(StatRpc, OnStat);
            PeerFeatures.Clear(); // peers of the previous session are gone
        }

        internal static void SendRequest(LinkOp op, ZDOID station, ZDOID chest, LinkRole role)
        {
            ZPackage package = new ZPackage();
            package.Write(Protocol);
            package.Write((int)op);
            package.Write(station);
            package.Write(chest);
            package.Write((int)role);
            package.Write(TextFeature); // server follows the client language setting
            ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, package);
        }

        internal static void SendMessage(long peer, string key, params string[] args)
        {
            // The sending process itself (the host of a listen server) shows the message directly,
            // translated with its own settings.
            if (peer == ZDOMan.GetSessionID())
            {
                ClientLinker.Show(L.T(key, args));
            }
            else if (TextPeers.TryGetValue(peer, out bool wants) && wants)
            {
                // The sender says in its request that it translates symbolic keys itself.
                ZPackage textPackage = new ZPackage();
                textPackage.Write(key);
                textPackage.Write(args.Length);
                // Null arguments go out as empty strings because OnText reads exactly argc
                // strings. OnText also ignores a package with more than 16 arguments.
                foreach (string arg in args) { textPackage.Write(arg ?? ""); }
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, TextRpc, textPackage);
            }
            else
            {
                // Formatted here on the server; the peer shows the string as it is.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, MessageRpc, L.Format(true, key, args));
            }
        }

        /// <summary>
        /// lists should hold exactly 3 lists of at most 1000 IDs each. OnLinks reads exactly three
        /// counts and drops the whole package when one is outside 0..1000.
        /// </summary>
        internal static void SendLinks(long peer, bool chest, ZDOID id, List<ZDOID>[] lists)
        {
            if (peer == ZDOMan.GetSessionID())
            {
                // Listen server: the "client" side is this very process.
                ClientLinker.SetLinks(chest, id, lists);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(chest);
            package.Write(id);
            foreach (List<ZDOID> list in lists)
            {
                package.Write(list.Count);
                foreach (ZDOID other in list) { package.Write(other); }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, LinksRpc, package);
        }

        /// <summary>
        /// Same per-list limits as SendLinks, plus at most 5000 stations, or OnNear drops the whole
        /// package.
        /// </summary>
        internal static void SendNearLinks(long peer, List<(ZDOID station, List<ZDOID>[] lists)> stations)
        {
            if (peer == ZDOMan.GetSessionID())
            {
                ClientLinker.SetNearLinks(stations); // listen server: same same-process case as SendLinks
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(stations.Count);
            foreach ((ZDOID station, List<ZDOID>[] lists) in stations)
            {
                package.Write(station);
                foreach (List<ZDOID> list in lists)
                {
                    package.Write(list.Count);
                    foreach (ZDOID id in list) { package.Write(id); }
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, NearRpc, package);
        }

        static void OnNear(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) { return; }
            try
            {
                int count = pkg.ReadInt();
                // Any out-of-range count returns before SetNearLinks, so a bad package changes
                // nothing instead of applying part of a set.
                if (count < 0 || count > 5000) { return; }
                List<(ZDOID, List<ZDOID>[])> stations = new List<(ZDOID, List<ZDOID>[])>(count);
                for (int i = 0; i < count; i++)
                {
                    ZDOID station = pkg.ReadZDOID();
                    List<ZDOID>[] lists = new List<ZDOID>[3];
                    for (int j = 0; j < 3; j++)
                    {
                        int n = pkg.ReadInt();
                        if (n < 0 || n > 1000) { return; }
                        lists[j] = new List<ZDOID>(n);
                        for (int k = 0; k < n; k++) { lists[j].Add(pkg.ReadZDOID()); }
                    }
                    stations.Add((station, lists));
                }
                ClientLinker.SetNearLinks(stations);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad near-links package: " + ex.Message);
            }
        }

        // The server sends a player the skill raise for work the mod did; the local player gets it directly.
        internal static void SendSkill(long peer, int skill, float amount, string item)
        {
            if (peer == ZDOMan.GetSessionID())
            {
                RaiseLocal((Skills.SkillType)skill, amount, item);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(skill);
            package.Write(amount);
            package.Write(item ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, SkillRpc, package);
        }

        // Cooking skill goes through Skill Rates' food XP when it is installed; otherwise the vanilla raise is used.
        static MethodInfo _raiseCooking;
        /// <summary>
        /// Set before the search, so the assembly scan runs at most once. A missing type leaves
        /// null cached, and every later raise goes to vanilla.
        /// </summary>
        static bool _raiseCookingResolved;
        static void RaiseLocal(Skills.SkillType skill, float amount, string item)
        {
            if (Player.m_localPlayer == null) { return; }
            if (skill == Skills.SkillType.Cooking && !string.IsNullOrEmpty(item))
            {
                if (!_raiseCookingResolved)
                {
                    _raiseCookingResolved = true;
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    {
                        // false: a missing type gives null instead of throwing. Only a static
                        // RaiseCooking(string, float) matches.
                        _raiseCooking = asm.GetType("MirebexSkillRates.FoodXp", false)?.GetMethod("RaiseCooking", new[] { typeof(string), typeof(float) });
                        if (_raiseCooking != null) { break; }
                    }
                }
                if (_raiseCooking != null)
                {
                    // Returns only after a successful invoke. An exception falls through to the
                    // vanilla raise, so the skill is still given.
                    try { _raiseCooking.Invoke(null, new object[] { item, amount }); return; }
                    catch (Exception ex) { Plugin.Log.LogWarning("Skill Rates food XP failed, using vanilla: " + (ex.InnerException?.Message ?? ex.Message)); }
                }
            }
            Player.m_localPlayer.RaiseSkill(skill, amount);
        }

        static void OnSkill(long sender, ZPackage pkg)
        {
            if (!FromServer(sender) || Player.m_localPlayer == null) { return; }
            try
            {
                Skills.SkillType skill = (Skills.SkillType)pkg.ReadInt();
                float amount = pkg.ReadSingle();
                // item is optional. A package that ends after the amount leaves item null, and
                // RaiseLocal then uses the vanilla raise.
                string item = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : null;
                // Accepts only Cooking with an amount in (0, 5]. For example, 6 or -1 is ignored.
                if (skill != Skills.SkillType.Cooking || amount <= 0f || amount > 5f) { return; } // only what it sends
                RaiseLocal(skill, amount, item);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad skill package: " + ex.Message);
            }
        }

        internal static void SendStat(long peer, StatKind kind, string name, int amount, bool cheated)
        {
            if (peer == ZDOMan.GetSessionID())
            {
                Credit.Apply(kind, name, amount, cheated); // listen server: this process has the player
                return;
            }
            ZPackage package = new ZPackage();
            package.Write((int)kind);
            package.Write(name ?? "");
            package.Write(amount);
            package.Write(cheated);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, StatRpc, package);
        }

        static void OnStat(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) { return; }
            try
            {
                int kind = pkg.ReadInt();
                string name = pkg.ReadString();
                int amount = pkg.ReadInt();
                bool cheated = pkg.ReadBool();
                Credit.Apply((StatKind)kind, name, amount, cheated);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad stat package: " + ex.Message);
            }
        }

        static ZRoutedRpc _helloSentOn;

        internal static void SendHelloIfNeeded()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Only clients send a hello; a server never does.
            if (rpc == null || rpc == _helloSentOn || ZNet.instance == null || ZNet.instance.IsServer()) { return; }
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null) { return; }
            // Marked as sent only once the server peer exists, so each Update tries again until
            // then.
            _helloSentOn = rpc;
            ZPackage package = new ZPackage();
            package.Write(Protocol);
            package.Write(ClientFeatures);
            // Receivers other than the server drop it in OnHello.
            rpc.InvokeRoutedRPC(HelloRpc, package);
        }

        static void OnHello(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            try
            {
                int protocol = pkg.ReadInt();
                int features = pkg.ReadInt();
                // Keeps the table bounded. A peer cleared here has no features until it sends
                // another hello, and that only happens on a new ZRoutedRpc.
                if (PeerFeatures.Count > 256) { PeerFeatures.Clear(); }
                PeerFeatures[sender] = protocol == Protocol ? features : 0; // an older mod in the pack grants nothing
                Plugin.Verbose("Hello from " + sender + ": protocol " + protocol + ", features " + features);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad hello from " + sender + ": " + ex.Message);
            }
        }

        // A peer that is no longer connected has no features, and its entry is forgotten.
        internal static bool PeerHas(long peer, int feature)
        {
            // The local session (the listen host) counts as having every feature.
            if (peer == ZDOMan.GetSessionID()) { return true; }
            if (ZNet.instance?.GetPeer(peer) == null)
            {
                PeerFeatures.Remove(peer);
                return false;
            }
            return PeerFeatures.TryGetValue(peer, out int features) && (features & feature) != 0;
        }

        static bool FromServer(long sender)
        {
            if (ZNet.instance == null) { return false; }
            // On the server only its own session ID counts as the server. On a client with no
            // server peer, the expected sender is 0.
            long server = ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : (ZNet.instance.GetServerPeer()?.m_uid ?? 0);
            return sender == server;
        }

        static void OnLinks(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) { return; }
            try
            {
                bool chestside = pkg.ReadBool();
                ZDOID id = pkg.ReadZDOID();
                List<ZDOID>[] lists = new List<ZDOID>[3];
                for (int i = 0; i < 3; i++)
                {
                    int count = pkg.ReadInt();
                    // Same limits as OnNear: one bad count drops the package before SetLinks.
                    if (count < 0 || count > 1000) { return; }
                    lists[i] = new List<ZDOID>(count);
                    for (int j = 0; j < count; j++) { lists[i].Add(pkg.ReadZDOID()); }
                }
                ClientLinker.SetLinks(chestside, id, lists);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad counts package: " + ex.Message);
            }
        }

        // --- handlers ---

        static void OnRequest(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) { return; }
            try
            {
                int protocol = pkg.ReadInt();
                if (protocol != Protocol)
                {
                    // A peer of another version gets a hint it can show, instead of being refused silently.
                    TextPeers.Remove(sender);
                    // The sender was removed from TextPeers first, so SendMessage picks the
                    // preformatted MessageRpc, which a peer of any version can read.
                    SendMessage(sender, "srv.version", protocol.ToString(), Protocol.ToString());
                    return;
                }
                LinkOp op = (LinkOp)pkg.ReadInt();
                ZDOID station = pkg.ReadZDOID();
                ZDOID chest = pkg.ReadZDOID();
                LinkRole role = (LinkRole)pkg.ReadInt();
                // Requests from older clients end after the role. A missing features int counts as
                // 0, which means no TextRpc.
                int features = pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0;
                TextPeers[sender] = (features & TextFeature) != 0;
                // Clearing drops this sender's entry too. It and every other peer get MessageRpc
                // until their next request.
                if (TextPeers.Count > 256) { TextPeers.Clear(); } // refilled by the next requests
                ServerEngine.HandleRequest(sender, op, station, chest, role);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad request from " + sender + ": " + ex.Message);
            }
        }

        static void OnMessage(long sender, string text)
        {
            if (!FromServer(sender)) { return; }
            ClientLinker.Show(text);
        }

        static void OnText(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) { return; }
            try
            {
                string key = pkg.ReadString();
                int count = pkg.ReadInt();
                // Allows at most 16 arguments. A larger count shows nothing.
                if (count < 0 || count > 16) { return; }
                object[] args = new object[count];
                for (int i = 0; i < count; i++) { args[i] = pkg.ReadString(); }
                ClientLinker.Show(L.T(key, args));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Bad text package: " + ex.Message);
            }
        }
    }
}
