/*
 * Each frame, Update picks which links to show: all nearby station links when ClientLinker.ShowAll
 * is set, otherwise only the hovered object's links when gestures are allowed. Those links become
 * strands, one per distinct role and explicit/implicit pair between two endpoints. DrawStrands
 * passes each strand to Draw, which fills a growing pool of LineRenderers by a running counter,
 * and pool entries past that counter are disabled. Chevrons move because two shared materials swap
 * their main texture among sixteen precomputed phase textures. Linked objects collect wanted
 * strands in GlowWanted, get an emission tint through MaterialMan, and are reset once nothing
 * wants them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyvaRen
{
    /// <summary>Визуализация связей: линии с бегущими шевронами и подсветка связанных объектов.</summary>
    internal static class LinkVisuals
    {
        static readonly Color InputColor = new Color(0.25f, 0.6f, 1f);   // blue = input
        static readonly Color FuelColor = new Color(1f, 0.55f, 0.1f);    // orange = fuel
        static readonly Color OutputColor = new Color(0.3f, 1f, 0.35f);  // green = output
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Parent of every pooled line; when it is null, Draw rebuilds the materials and empties
        /// Lines, because the old renderers lived under the previous root.
        /// </summary>
        static GameObject _root;
        static Material _material, _slowMaterial;
        /// <summary>
        /// Pool of renderers: entry i is the renderer used for the i-th strand drawn this frame.
        /// </summary>
        static readonly List<LineRenderer> Lines = new List<LineRenderer>();
        /// <summary>
        /// Objects whose emission Glow has set; Update resets any that are absent from GlowWanted
        /// this frame.
        /// </summary>
        static readonly HashSet<GameObject> Highlighted = new HashSet<GameObject>();
        static readonly HashSet<GameObject> WantedHighlight = new HashSet<GameObject>();
        /// <summary>
        /// Rebuilt on every Update: for each object, the distinct strands it should glow with.
        /// </summary>
        static readonly Dictionary<GameObject, List<Strand>> GlowWanted = new Dictionary<GameObject, List<Strand>>();
        /// <summary>
        /// Stores a computed anchor with the Time.time it was computed, so Anchor can reuse it for
        /// one second.
        /// </summary>
        static readonly Dictionary<GameObject, (Vector3 pos, float time)> AnchorCache = new Dictionary<GameObject, (Vector3, float)>();

        const int TexW = 32, TexH = 16;
        const int Phases = 16;                 // 16×(32×16 RGBA=2048Б) = 32KB
        const float ChevronPitch = 0.22f;      // м — шаг шеврона вдоль линии
        const float LineWidth = 0.08f;
        static Texture2D[] _phaseTex;
        static float _phase, _slowPhase;       // доли 0..1: обычная фаза и медленная (для неявных линий)
        /// <summary>
        /// Sideways spacing in metres between parallel strands that join the same pair of
        /// endpoints.
        /// </summary>
        const float StrandGap = 0.09f;

        /// <summary>
        /// One coloured line between two endpoints; Implicit marks a fuel strand inferred from an
        /// input link rather than stored as a fuel link.
        /// </summary>
        private struct Strand
        {
            public LinkRole Role;
            public bool Implicit;
        }

        /// <summary>
        /// Any role other than Input or Fuel falls through to the output green.
        /// </summary>
        internal static Color RoleColor(LinkRole role)
        {
            switch (role)
            {
                case LinkRole.Input: return InputColor;
                case LinkRole.Fuel: return FuelColor;
                default: return OutputColor;
            }
        }

        /// <summary>Решает, что рисовать; лишние линии гасит, подсветку обновляет.</summary>
        internal static void Update()
        {
            // Count of pooled renderers claimed this frame, passed by ref through the draw methods
            // so each strand takes the next index.
            var used = 0;
            GlowWanted.Clear();
            if (Plugin.ShowLinkLines.Value && ZNetScene.instance != null && ZDOMan.instance != null)
            {
                if (ClientLinker.ShowAll) DrawAll(ref used);
                else if (ClientLinker.GesturesAllowed) DrawHovered(ref used);
            }
            // Phases only advance while something is drawn, so the chevrons pause while no lines
            // are visible.
            if (used > 0) Animate();
            // Unused renderers are disabled rather than destroyed, so the pool can be reused on
            // later frames.
            for (var i = used; i < Lines.Count; i++)
                if (Lines[i] != null && Lines[i].enabled) Lines[i].enabled = false;

            foreach (var kv in GlowWanted)
            {
                // Sorting keeps the colour cycle order in Glow stable from frame to frame.
                kv.Value.Sort(Order);
                Glow(kv.Key, kv.Value);
            }
            // Iterates over a copy, because removing from Highlighted inside a foreach over it
            // would throw.
            foreach (var go in new List<GameObject>(Highlighted))
            {
                // Destroyed Unity objects compare equal to null; for them Unglow does nothing, but
                // the stale entry is still removed.
                if (go == null || !GlowWanted.ContainsKey(go)) { Unglow(go); Highlighted.Remove(go); }
            }

            // Anchor cache: сбрасывается целиком, когда разрастается.
            if (AnchorCache.Count > 512) AnchorCache.Clear();
        }

        static void DrawHovered(ref int used)
        {
            // A non-null info means the hovered object is a station, which decides the strand
            // direction in DrawStrands.
            var hovered = ClientLinker.HoverTarget(out var info, out _, out _);
            if (hovered == null) return;
            // Null when there is no link record for the hovered object, so nothing is drawn.
            var strands = Collect(hovered.GetZDO().m_uid, info);
            if (strands == null) return;
            var my = Anchor(hovered.gameObject);
            var isStation = info != null;
            foreach (var kv in strands)
            {
                // Links whose ZDO is gone are skipped; go may be null when the object is not
                // instantiated, and AddGlow ignores it then.
                if (!Endpoint(kv.Key, out var theirs, out var go)) continue;
                DrawStrands(ref used, my, theirs, isStation, kv.Value);
                // Only the objects at the far end glow here, not the hovered one.
                AddGlow(go, kv.Value);
            }
        }

        static void DrawAll(ref int used)
        {
            foreach (var (station, lists) in ClientLinker.NearLinks)
            {
                if (!Endpoint(station, out var from, out var stationGo)) continue;
                var zdo = ZDOMan.instance.GetZDO(station);
                var info = Stations.Get(zdo.GetPrefab());
                var perChest = new Dictionary<ZDOID, List<Strand>>();
                // Skips a repeated role and implicit pair for the same chest, so duplicate links
                // produce only one strand.
                void Add(ZDOID other, LinkRole role, bool isImplicit)
                {
                    if (!perChest.TryGetValue(other, out var list)) perChest[other] = list = new List<Strand>();
                    if (!list.Exists(s => s.Role == role && s.Implicit == isImplicit))
                        list.Add(new Strand { Role = role, Implicit = isImplicit });
                }

                // Role indices 0 to 2 are cast straight to LinkRole and used to index the per-role
                // lists.
                for (var role = 0; role < 3; role++)
                    foreach (var other in lists[role]) Add(other, (LinkRole)role, false);
                // станция с топливом без явной fuel-связи: входные связи показываются и как неявное топливо
                if (info != null && info.HasFuel && lists[(int)LinkRole.Fuel].Count == 0)
                    foreach (var chest in lists[(int)LinkRole.Input]) Add(chest, LinkRole.Fuel, true);

                foreach (var kv in perChest)
                {
                    if (!Endpoint(kv.Key, out var otherPos, out var otherGo)) { continue; }
                    kv.Value.Sort(Order);
                    // The station is always the from end here, so fromIsStation is true.
                    DrawStrands(ref used, from, otherPos, true, kv.Value);
                    AddGlow(otherGo, kv.Value);
                    // The station gathers the strands of all its chests; AddGlow merges them
                    // without duplicates.
                    AddGlow(stationGo, kv.Value);
                }
            }
        }

        /// <summary>Явные раньше неявных, затем по роли.</summary>
        static int Order(Strand a, Strand b) => a.Implicit != b.Implicit ? (a.Implicit ? 1 : -1) : a.Role.CompareTo(b.Role);

        /// <summary>Конец линии. Если экземпляра объекта нет, берётся позиция ZDO.</summary>
        static bool Endpoint(ZDOID id, out Vector3 pos, out GameObject go)
        {
            // Defaults so that on failure the caller gets a zero position and no object.
            pos = default;
            go = null;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) return false;
            var view = ZNetScene.instance.FindInstance(zdo);
            if (view != null) { go = view.gameObject; pos = Anchor(go); }
            else pos = zdo.GetPosition() + Vector3.up * 0.5f;
            return true;
        }

        static void DrawStrands(ref int used, Vector3 from, Vector3 to, bool fromIsStation, List<Strand> list)
        {
            // For a hovered chest, to is the station, so start is always the station end and end
            // is the other object.
            var start = fromIsStation ? from : to;    // конец с шевронами = откуда течёт (input: сундук→станция)
            var end = fromIsStation ? to : from;
            // Horizontal perpendicular used to spread strands; a vertical or zero-length line
            // falls back to Vector3.right.
            var perp = Vector3.Cross(end - start, Vector3.up);
            perp = perp.sqrMagnitude > 0.0001f ? perp.normalized : Vector3.right;
            for (var i = 0; i < list.Count; i++)
            {
                // Centres the group of strands on the line: with three strands the offsets are
                // -0.09, 0 and +0.09; with two they are ±0.045.
                var offset = perp * ((i - (list.Count - 1) * 0.5f) * StrandGap);
                var color = RoleColor(list[i].Role);
                // Implicit strands are drawn fainter (alpha 0.35), narrower (0.6 width) and on the
                // slower material.
                if (list[i].Implicit) color.a = 0.35f;
                // The start-to-end order of the line sets which way the chevrons run: output
                // strands go from station to object, and the other roles go from object to
                // station.
                var output = list[i].Role == LinkRole.Output;
                Draw(used++,
                    (output ? start : end) + offset, (output ? end : start) + offset,
                    color, list[i].Implicit ? 0.6f : 1f, list[i].Implicit);
            }
        }

        static void AddGlow(GameObject go, List<Strand> strands)
        {
            if (go == null) return;
            // Merges strands from several links into one list per object, keeping each role and
            // implicit pair once.
            if (!GlowWanted.TryGetValue(go, out var emit)) GlowWanted[go] = emit = new List<Strand>();
            foreach (var s in strands)
                if (!emit.Exists(x => x.Role == s.Role && x.Implicit == s.Implicit)) emit.Add(s);
        }

        /// <summary>Связи объекта: для станции — её связи, для сундука — связи сундука.</summary>
        static Dictionary<ZDOID, List<Strand>> Collect(ZDOID id, StationInfo info)
        {
            var result = new Dictionary<ZDOID, List<Strand>>();
            void Add(ZDOID other, LinkRole role, bool isImplicit)
            {
                if (!result.TryGetValue(other, out var list)) result[other] = list = new List<Strand>();
                if (!list.Exists(s => s.Role == role && s.Implicit == isImplicit))
                    list.Add(new Strand { Role = role, Implicit = isImplicit });
            }

            if (info != null)
            {
                // A station with no link record yields null, and DrawHovered draws nothing for it.
                var links = ClientLinker.StationLinks(id);
                if (links == null) return null;
                for (var role = 0; role < 3; role++)
                    foreach (var other in links.Lists[role]) Add(other, (LinkRole)role, false);
                // A fuel-using station with no fuel links shows each of its input chests as an
                // implicit fuel source as well.
                if (info.HasFuel && links.Count(LinkRole.Fuel) == 0)
                    foreach (var chest in links.Lists[(int)LinkRole.Input]) Add(chest, LinkRole.Fuel, true);
            }
            else
            {
                // For a chest, the per-role lists hold the stations it is linked to.
                var links = ClientLinker.ChestLinks(id);
                if (links == null) return null;
                for (var role = 0; role < 3; role++)
                    foreach (var other in links.Lists[role]) Add(other, (LinkRole)role, false);

                // станция с топливом без явной fuel-связи берёт топливо из входного сундука — показываем неявную линию
                foreach (var station in links.Lists[(int)LinkRole.Input])
                {
                    // Stations whose ZDO is missing or whose prefab is unknown to Stations are
                    // skipped.
                    var zdo = ZDOMan.instance.GetZDO(station);
                    var stationInfo = zdo != null ? Stations.Get(zdo.GetPrefab()) : null;
                    if (stationInfo == null || !stationInfo.HasFuel) continue;
                    var stationLinks = ClientLinker.StationLinks(station);
                    // A station with no link record gets no implicit strand.
                    if (stationLinks != null && stationLinks.Count(LinkRole.Fuel) == 0) Add(station, LinkRole.Fuel, true);
                }
            }

            // Explicit strands come first, then strands in LinkRole order.
            foreach (var list in result.Values) list.Sort(Order);
            return result;
        }

        /// <summary>
        /// Hides everything immediately; lines are only disabled, and the next Update rebuilds glow
        /// and lines from scratch.
        /// </summary>
        internal static void Clear()
        {
            foreach (var go in Highlighted) Unglow(go);
            Highlighted.Clear();
            foreach (var line in Lines) if (line != null) line.enabled = false;
        }

        /// <summary>Мировой AABB мешей = центр видимой модели; кэшируется на секунду.</summary>
        static Vector3 Anchor(GameObject go)
        {
            // Entries younger than one second are reused; older ones are recomputed and
            // overwritten.
            if (AnchorCache.TryGetValue(go, out var cached) && Time.time - cached.time < 1f) return cached.pos;
            var pos = ComputeAnchor(go);
            AnchorCache[go] = (pos, Time.time);
            return pos;
        }

        static Vector3 ComputeAnchor(GameObject go)
        {
            // Stays null until the first MeshRenderer; each later one enlarges the box with
            // Encapsulate.
            Bounds? bounds = null;
            foreach (var mesh in go.GetComponentsInChildren<MeshRenderer>())
            {
                if (bounds == null) bounds = mesh.bounds;
                else { var b = bounds.Value; b.Encapsulate(mesh.bounds); bounds = b; }
            }
            // With no MeshRenderer at all, the transform position raised by half a metre is used
            // instead.
            return bounds?.center ?? go.transform.position + Vector3.up * 0.5f;
        }

        static void Draw(int index, Vector3 from, Vector3 to, Color color, float width, bool slow)
        {
            // Lazy setup on first draw, or again if the root was destroyed.
            if (_root == null)
            {
                _root = new GameObject("CyvaRen_Links");
                Object.DontDestroyOnLoad(_root);
                Lines.Clear();
                // Tries shaders in order; if none is found, lines get no material, _phaseTex stays
                // null, and Animate does nothing.
                var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
                    ?? Shader.Find("Unlit/Color");
                _material = shader != null ? new Material(shader) : null;
                if (_material != null)
                {
                    _phaseTex = new Texture2D[Phases];
                    for (var p = 0; p < Phases; p++) _phaseTex[p] = MakeChevrons((float)p / Phases);
                    _material.mainTexture = _phaseTex[0];
                    _material.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // The slow copy shares the phase textures but gets its own mainTexture, so the
                    // two can show different phases.
                    _slowMaterial = new Material(_material);
                    _slowMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
            }
            // Grows the pool until the index is valid; new renderers get fixed settings here and
            // per-strand values below.
            while (Lines.Count <= index)
            {
                var go = new GameObject("link");
                go.transform.SetParent(_root.transform, false);
                var line = go.AddComponent<LineRenderer>();
                line.positionCount = 2;
                line.useWorldSpace = true;
                line.startWidth = LineWidth;
                line.endWidth = LineWidth;
                line.numCapVertices = 0;
                line.textureMode = LineTextureMode.Tile;
                // In tile mode the texture repeats 1/0.22 ≈ 4.5 times per metre, so one chevron
                // spans 0.22 m.
                line.textureScale = new Vector2(1f / ChevronPitch, 1f); // скейл = шевронов на метр
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;
                Lines.Add(line);
            }
            var lr = Lines[index];
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            // Alpha is capped at 0.9, so even explicit lines stay slightly see-through.
            var tint = color; if (tint.a > 0.9f) tint.a = 0.9f;
            lr.startColor = tint;
            lr.endColor = tint;
            lr.startWidth = LineWidth * width;
            lr.endWidth = LineWidth * width;
            var material = slow ? _slowMaterial : _material;
            // Assigns the material only when it changes, so repeated frames make no extra writes.
            if (material != null && lr.sharedMaterial != material) lr.sharedMaterial = material;
            lr.enabled = true;
        }

        /// <summary>Сдвигает фазу шевронов: медленный материал крутится вдвое медленнее.</summary>
        static void Animate()
        {
            if (_phaseTex == null) return;
            // Phase cycles per second equal flow speed divided by chevron pitch, for example 1.1 /
            // 0.22 = 5 cycles per second; negative settings clamp to 0.
            var speed = Mathf.Max(0f, Plugin.LinkFlowSpeed.Value) / ChevronPitch;
            _phase = Mathf.Repeat(_phase + speed * Time.deltaTime, 1f);
            _slowPhase = Mathf.Repeat(_slowPhase + speed * 0.5f * Time.deltaTime, 1f);
            // Maps the phase fraction to a texture, for example 0.53 × 16 = 8.48, which gives
            // texture 8; the modulo keeps the index within the array.
            _material.mainTexture = _phaseTex[(int)(_phase * Phases) % Phases];
            _slowMaterial.mainTexture = _phaseTex[(int)(_slowPhase * Phases) % Phases];
        }

        /// <summary>Бесшовная полоса: один шеврон, сдвинутый по фазе по горизонтали.</summary>
        private static Texture2D MakeChevrons(float phase)
        {
            var t = new Texture2D(TexW, TexH, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            t.name = "CyvaRen_Chevrons";
            var px = new Color32[TexW * TexH];
            for (var y = 0; y < TexH; y++)
            {
                // Runs from about 0.94 at the top and bottom rows (row 0 gives |0.5/16 - 0.5| × 2
                // = 0.9375) down to 0.0625 at the middle rows.
                var across = Mathf.Abs((y + 0.5f) / TexH - 0.5f) * 2f; // 0 по центру, 1 у краёв
                for (var x = 0; x < TexW; x++)
                {
                    // Shifting u by 0.45 × across moves the edge rows more than the centre, which
                    // bends a straight stripe into a chevron; subtracting phase slides it
                    // horizontally.
                    var u = Mathf.Repeat((x + 0.5f) / TexW - phase + 0.45f * across, 1f);
                    // Fully opaque within 0.13 of u = 0.55, then fading to zero over 1.5 texels
                    // (1.5/32 ≈ 0.047) for an anti-aliased edge.
                    var inStroke = 1f - Mathf.Clamp01((Mathf.Abs(u - 0.55f) - 0.13f) / (1.5f / TexW));
                    // Equals 1 while across ≤ 0.85 and falls linearly to 0 at the very edge.
                    var taper = 1f - Mathf.Clamp01((across - 0.85f) / 0.15f); // к краям бледнеет
                    var shade = Mathf.Max(0.3f, inStroke) * taper; // тёмная подкладка — линия не сливается с тёмным
                    px[y * TexW + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(shade * 255f));
                }
            }
            t.SetPixels32(px);
            // No mipmaps are regenerated, and passing true makes the texture non-readable, so its
            // CPU-side pixel copy is released.
            t.Apply(false, true);
            return t;
        }

        private static void Glow(GameObject go, List<Strand> strands)
        {
            // Does nothing without a MaterialMan or strands, and in that case the object is not
            // added to Highlighted.
            if (MaterialMan.instance == null || strands.Count == 0) return;
            Color color;
            float glow;
            if (strands.Count == 1)
            {
                // A single strand gives a steady role colour, dimmed to 60% when implicit.
                color = RoleColor(strands[0].Role) * (strands[0].Implicit ? 0.6f : 1f);
            }
            else
            {
                // цикл по связям: плавный переход от цвета одной роли к следующей
                var cycle = Time.time * 1.5f;
                var current = Mathf.FloorToInt(cycle) % strands.Count;
                var t = Mathf.SmoothStep(0f, 1f, cycle - Mathf.Floor(cycle));
                var from = RoleColor(strands[current].Role) * (strands[current].Implicit ? 0.6f : 1f);
                var to = RoleColor(strands[(current + 1) % strands.Count].Role) *
                    (strands[(current + 1) % strands.Count].Implicit ? 0.6f : 1f);
                color = Color.Lerp(from, to, t);
            }
            // Pulses between 0.2 and 0.5 with a period of 2π/4 ≈ 1.57 s, and scales the colour to
            // give the emission.
            glow = 0.35f + 0.15f * Mathf.Sin(Time.time * 4f);
            MaterialMan.instance.SetValue(go, EmissionId, color * glow, false);
            Highlighted.Add(go);
        }

        private static void Unglow(GameObject go)
        {
            // Returns the emission to whatever MaterialMan holds as the original value; null or
            // unloaded objects are ignored.
            if (go != null && MaterialMan.instance != null) MaterialMan.instance.ResetValue(go, EmissionId);
        }
    }
}
