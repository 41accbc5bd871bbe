/*
 * Turns mouse gestures on hovered stations and containers into link requests for the server, and
 * builds the hover text that shows link counts and the current selection. Update runs every frame.
 * It first handles the show-all toggle and its refresh. Then it reads a single mouse press while
 * gestures are allowed, and either stores a station selection in the static fields or sends a
 * link, unlink or unlink-all request once a container is targeted. Replies arrive through SetLinks
 * and SetNearLinks into per-id caches that the hint builders read, and every change request clears
 * those caches.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyvaRen;

// Client side of station linking. Alt+LMB on a station selects its input
// (or fuel) side, Alt+RMB its output side; Shift turns the selection into an
// unlink. Then aim at a container and press the same combination.
// Shift+Alt+MidMouse unlinks everything from the hovered station or chest.
internal static class ClientLinker
{
    /// <summary>
    /// A selected station side stays usable for this many seconds of Time.time. After that,
    /// clicking a container asks the player to pick a station again.
    /// </summary>
    private const float SelectionSeconds = 30f;
    /// <summary>
    /// While show-all is on, nearby links are requested again at this interval.
    /// </summary>
    private const float NearRefreshSeconds = 3f;
    /// <summary>
    /// ZDOID.None means nothing is selected. _role and _unlink record which side was picked and
    /// whether Shift was held at that moment.
    /// </summary>
    private static ZDOID _station = ZDOID.None;
    private static LinkRole _role;
    private static bool _unlink;
    private static float _selectedAt;
    /// <summary>
    /// Set when a gesture reaches a target, and cleared only once all three mouse buttons are up.
    /// Combat therefore stays muted for the whole click, even if Alt is released first.
    /// </summary>
    private static bool _captured;
    /// <summary>
    /// Starting at -1000 makes the three-second check in UpdateShowAll pass at once, so the next
    /// frame sends a request. The toggle and ForgetLinks reset it to this value for the same
    /// reason.
    /// </summary>
    private static float _nearRequested = -1000f;

    /// <summary>
    /// Station ids with their per-role chest lists. The list is replaced whole by SetNearLinks and
    /// emptied when show-all is switched off.
    /// </summary>
    internal static List<(ZDOID, List<ZDOID>[])> NearLinks = new();

    internal static bool AltHeld =>
        Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

    private static bool ShiftHeld =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    private static bool CtrlHeld =>
        Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

    /// <summary>
    /// Example: a side selected at 100 s is still active at 130 s but not at 130.1 s.
    /// </summary>
    private static bool SelectionActive =>
        !_station.IsNone() && Time.time - _selectedAt <= SelectionSeconds;

    // Gestures are live while Alt is held; Ctrl mutes them so Ctrl+Alt
    // stays free for other plugins/keybinds.
    internal static bool GesturesAllowed => AltHeld && !CtrlHeld && !IsTyping();

    // Every stationed chest's links, shown all the time while true.
    internal static bool ShowAll { get; private set; }

    /// <summary>
    /// Caches keyed by station or chest id. The matching Requested maps hold when an info request
    /// was last sent, so each id is asked at most once per LinksRequestGap, even while a reply is
    /// still pending.
    /// </summary>
    private static readonly Dictionary<ZDOID, Links> StationCache = new();
    private static readonly Dictionary<ZDOID, float> StationRequested = new();
    private static readonly Dictionary<ZDOID, Links> ChestCache = new();
    private static readonly Dictionary<ZDOID, float> ChestRequested = new();
    private const float LinksTtl = 5f;
    private const float LinksRequestGap = 2f;

    internal sealed class Links
    {
        /// <summary>
        /// Indexed by (int)LinkRole. Total assumes the three roles sit at indices 0 to 2.
        /// </summary>
        public List<ZDOID>[] Lists;
        public float At;
        public int Count(LinkRole role) => Lists[(int)role].Count;
        public int Total => Lists[0].Count + Lists[1].Count + Lists[2].Count;
    }

    /// <summary>
    /// Also seeds the station cache with each entry, so hovering a nearby station reuses these
    /// lists while they are fresh.
    /// </summary>
    internal static void SetNearLinks(List<(ZDOID, List<ZDOID>[])> stations)
    {
        NearLinks = stations;
        foreach (var (id, lists) in stations)
            SetLinks(false, id, lists);
    }

    private static void UpdateShowAll()
    {
        if (!IsTyping() && Plugin.ShowAllLinksKey.Value.IsDown())
        {
            ShowAll = !ShowAll;
            Show(ShowAll
                ? L.T("msg.show_all_on", Plugin.ShowAllLinksKey.Value.ToString())
                : L.T("msg.show_all_off"));
            // Resetting here means that turning show-all on sends a request in the block below on
            // the same frame.
            _nearRequested = -1000f;
            if (!ShowAll) NearLinks = new();
        }

        if (ShowAll && Time.time - _nearRequested >= NearRefreshSeconds)
        {
            _nearRequested = Time.time;
            Net.SendRequest(LinkOp.NearInfo, ZDOID.None, ZDOID.None, LinkRole.Input);
        }
    }

    internal static void Update()
    {
        UpdateShowAll();
        // This release check runs before the GesturesAllowed gate, so letting go of Alt cannot
        // leave the capture stuck on.
        if (_captured && !Input.GetKey(KeyCode.Mouse0) && !Input.GetKey(KeyCode.Mouse1) && !Input.GetKey(KeyCode.Mouse2))
            _captured = false;
        if (!GesturesAllowed) return;

        var left = Input.GetKeyDown(KeyCode.Mouse0);
        var right = Input.GetKeyDown(KeyCode.Mouse1);
        var wheel = Input.GetKeyDown(KeyCode.Mouse2);
        // Exactly one of the three buttons must go down this frame. A chord such as left plus
        // right does nothing.
        if ((left ? 1 : 0) + (right ? 1 : 0) + (wheel ? 1 : 0) != 1) return;

        var view = HoverTarget(out var info, out var fuelControl, out var container);
        if (view == null) return;
        // Capture is set even when the gesture only ends in a message, so that click never reaches
        // the weapon.
        _captured = true;
        var shift = ShiftHeld;
        var id = view.GetZDO().m_uid;

        if (wheel)
        {
            if (!shift)
            {
                Show(L.T(info != null ? "msg.wheel_station" : "msg.wheel_chest", L.T("btn.wheel")));
                return;
            }
            if (info != null)
            {
                Net.SendRequest(LinkOp.UnlinkAll, id, ZDOID.None, LinkRole.Input);
                // Drops the selection if it pointed at this station, because all of its links are
                // being removed.
                if (_station == id) _station = ZDOID.None;
            }
            else
            {
                Net.SendRequest(LinkOp.ChestUnlinkAll, ZDOID.None, id, LinkRole.Input);
            }
            ForgetLinks();
            return;
        }

        if (info != null)
        {
            // A right click needs an output side. A left click takes whatever Stations.LeftRole
            // returns for this station and fuelControl, and null there means the station has no
            // such side.
            LinkRole? role = right
                ? (info.HasOutput ? (LinkRole?)LinkRole.Output : null)
                : Stations.LeftRole(info, fuelControl);
            if (!role.HasValue)
            {
                Show(L.T(right ? "msg.no_output" : "msg.no_input"));
                return;
            }
            // A new selection replaces any earlier one and restarts the 30-second window.
            _station = id;
            _role = role.Value;
            _unlink = shift;
            _selectedAt = Time.time;
            Show(L.T(_unlink ? "msg.unlinking" : "msg.linking", RoleName(_role), Button(_role)));
            return;
        }

        if (container != null)
        {
            if (!SelectionActive)
            {
                Show(L.T("msg.pick_station", L.T("btn.left"), L.T("btn.right")));
                return;
            }
            var outputButton = _role == LinkRole.Output;
            // The container click must repeat the selection's button and Shift state. Example: an
            // Output side picked with Shift accepts only Shift+Alt+RMB.
            if (right != outputButton || shift != _unlink)
            {
                Show(L.T("msg.wrong_button", RoleName(_role), (_unlink ? "Shift+" : "") + "Alt+" + Button(_role)));
                return;
            }
            Net.SendRequest(_unlink ? LinkOp.Unlink : LinkOp.Link, _station, id, _role);
            ForgetLinks();
            // Each selection is used once, so the next container needs a new station selection.
            _station = ZDOID.None;
        }
    }

    /// <summary>
    /// Read by the SetControls prefix to clear attack and block inputs. It is true during a
    /// capture, or while a gesture is live over a station or container.
    /// </summary>
    internal static bool ShouldSuppressCombat()
    {
        if (_captured) return true;
        if (!GesturesAllowed) return false;
        return HoverTarget(out _, out _, out _) != null;
    }

    internal static void Show(string text)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }

    // -- Links cache -------------------------------------------------------

    internal static void SetLinks(bool chest, ZDOID id, List<ZDOID>[] lists)
    {
        (chest ? ChestCache : StationCache)[id] = new Links { Lists = lists, At = Time.time };
    }

    // Drop every cached list so the next hover asks the server again.
    private static void ForgetLinks()
    {
        _nearRequested = -1000f;
        StationCache.Clear();
        ChestCache.Clear();
        StationRequested.Clear();
        ChestRequested.Clear();
    }

    /// <summary>
    /// Both lookups return the cached entry as it is, which may be stale or null, and only request
    /// a refresh in the background.
    /// </summary>
    internal static Links StationLinks(ZDOID id) => Cached(StationCache, StationRequested, id, false);
    internal static Links ChestLinks(ZDOID id) => Cached(ChestCache, ChestRequested, id, true);

    /// <summary>
    /// A request goes out when the entry is missing or older than LinksTtl, and the last request is
    /// older than LinksRequestGap. Example: an entry cached at 10 s is stale at 16 s, so a request
    /// is sent and the old entry is returned. No further request follows before 18 s.
    /// </summary>
    private static Links Cached(Dictionary<ZDOID, Links> cache, Dictionary<ZDOID, float> requested, ZDOID id, bool chest)
    {
        cache.TryGetValue(id, out var links);
        if ((links is null || Time.time - links.At > LinksTtl)
            && (!requested.TryGetValue(id, out var at) || Time.time - at > LinksRequestGap))
        {
            requested[id] = Time.time;
            if (chest) Net.SendRequest(LinkOp.ChestInfo, ZDOID.None, id, LinkRole.Input);
            else Net.SendRequest(LinkOp.Info, id, ZDOID.None, LinkRole.Input);
        }
        return links;
    }

    // -- Hover hints -------------------------------------------------------

    internal static string StationHint(GameObject hovered)
    {
        var view = Stations.FindStation(hovered, out var info, out var fuelControl);
        // Returns an empty string so that objects which are not stations get nothing appended.
        if (view == null) return "";
        var id = view.GetZDO().m_uid;

        var hint = "";
        var left = Stations.LeftRole(info, fuelControl);
        if (left.HasValue)
            hint += $"\n{Key($"Alt+{L.T("btn.left")}")} {L.T(left.Value == LinkRole.Fuel ? "hint.link.fuel" : "hint.link.input")}";
        if (info.HasOutput)
            hint += $"\n{Key($"Alt+{L.T("btn.right")}")} {L.T("hint.link.output")}";
        // The unlink and unlink-all lines appear whether or not the station has any links.
        hint += $"\n{Key($"Shift+Alt+{L.T("btn.left")}/{L.T("btn.right")}")} {L.T("hint.unlink")}";
        hint += $"\n{Key($"Shift+Alt+{L.T("btn.wheel")}")} {L.T("hint.unlink_all")}";
        hint += $"\n{Key(Plugin.ShowAllLinksKey.Value.ToString())} {L.T(ShowAll ? "hint.hide_all" : "hint.show_all")}";

        var links = StationLinks(id);
        // Counts appear only after a server reply, so the first hover of an uncached station shows
        // none.
        if (links is not null)
        {
            var counts = new List<string>();
            if (info.HasInput) counts.Add($"{RoleName(LinkRole.Input)} {links.Count(LinkRole.Input)}");
            if (info.HasFuel) counts.Add($"{RoleName(LinkRole.Fuel)} {links.Count(LinkRole.Fuel)}");
            if (info.HasOutput) counts.Add($"{RoleName(LinkRole.Output)} {links.Count(LinkRole.Output)}");
            hint += $"\n{L.T("hint.chests", string.Join(" · ", counts))}";
            // Suggests holding Alt only when there are links to draw and they are not already
            // visible.
            if (links.Total > 0 && !AltHeld && !ShowAll)
                hint += $"  <color=#aaaaaa>{L.T("hint.alt_show")}</color>";
        }

        if (SelectionActive && _station == id)
            hint += $"\n<color=orange>{L.T(_unlink ? "hint.selected_unlink" : "hint.selected_link", RoleName(_role))}</color>";

        return hint;
    }

    internal static string ContainerHint(Container container)
    {
        var hint = "";
        // The chest summary needs a valid view and at least one link. The selection line below is
        // added whenever a selection is active, even without a valid view.
        var view = ValidView(container);
        if (view != null)
        {
            var links = ChestLinks(view.GetZDO().m_uid);
            if (links is not null && links.Total > 0)
            {
                var counts = new List<string>();
                foreach (var role in new[] { LinkRole.Input, LinkRole.Fuel, LinkRole.Output })
                    if (links.Count(role) > 0) counts.Add($"{RoleName(role)} {links.Count(role)}");
                hint += $"\n{L.T("hint.chest_stations", string.Join(" · ", counts))}";
                if (!AltHeld && !ShowAll)
                    hint += $"  <color=#aaaaaa>{L.T("hint.alt_show")}</color>";
                hint += $"\n{Key($"Shift+Alt+{L.T("btn.wheel")}")} {L.T("hint.chest_unlink_all")}";
            }
        }
        // Shows the exact combination the active selection expects on this container.
        if (SelectionActive)
            hint += $"\n{Key((_unlink ? "Shift+" : "") + "Alt+" + Button(_role))} {L.T(_unlink ? "hint.chest_unlink_as" : "hint.chest_link_as", RoleName(_role))}";
        return hint;
    }

    internal static string RoleName(LinkRole role) => L.Role(role);

    private static string Button(LinkRole role) =>
        L.T(role == LinkRole.Output ? "btn.right" : "btn.left");

    private static string Key(string key) => $"[<color=yellow><b>{key}</b></color>]";

    // -- Target resolution -------------------------------------------------

    internal static ZNetView HoverTarget(out StationInfo info, out bool fuelControl, out Container container)
    {
        info = null;
        fuelControl = false;
        container = null;
        var player = Player.m_localPlayer;
        var hovered = player != null ? player.GetHoverObject() : null;
        if (hovered == null) return null;

        // A station match wins over any container on the same hovered object.
        var station = Stations.FindStation(hovered, out info, out fuelControl);
        if (station != null) return station;

        container = hovered.GetComponentInParent<Container>();
        if (container == null) return null;
        var view = ValidView(container);
        // The container is rejected unless the prefab registered for its ZDO carries a Container
        // component on its root.
        if (view == null
            || ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab())?.GetComponent<Container>() == null)
        {
            // Cleared so callers never receive a container that was rejected.
            container = null;
            return null;
        }
        return view;
    }

    private static ZNetView ValidView(Component component)
    {
        var view = component.GetComponentInParent<ZNetView>();
        return view != null && view.IsValid() ? view : null;
    }

    /// <summary>
    /// True while chat has focus or the console, menu, inventory, text input or map is open. This
    /// blocks both the gestures and the show-all key.
    /// </summary>
    internal static bool IsTyping()
    {
        var chat = Chat.instance;
        return (chat != null && chat.HasFocus())
            || Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
            || TextInput.IsVisible() || Minimap.IsOpen();
    }
}
