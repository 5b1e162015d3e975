/*
 * Positions a zone node on the map plot by normalized anchors, keeps its caption, colours and
 * interactivity in step with the player's level and a busy flag, and eases its highlight every
 * frame. Place must run first to anchor the node and, when artwork is given, build a transparent
 * hit child spanning the whole plot. Render then assigns the zone, and SetSelected can change
 * selection later. Pointer and keyboard focus are tracked separately, so losing one keeps the
 * other, and Focused, Unfocused and Inspected pass the zone key to listeners. LockedTowerGraphic
 * builds its icon in OnPopulateMesh from quads, rings and discs laid out on a fixed design grid
 * and scaled to fit.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>Map node for a single adventure zone.</summary>
    [DisallowMultipleComponent]
    public sealed class AdventureZoneNodeView : MonoBehaviour,
        IPointerEnterHandler,
        IPointerExitHandler,
        IPointerMoveHandler,
        ISelectHandler,
        IDeselectHandler
    {
        [SerializeField] Button button;
        [SerializeField] TextMeshProUGUI caption;
        [SerializeField] AdventureMapMarkerGraphic marker;
        public bool PointerFocused => pointerFocused;
        public bool KeyboardFocused => keyboardFocused;
        public Vector2 PointerPosition { get; private set; }
        public bool NameplateVisible => caption != null && caption.gameObject.activeInHierarchy;
        public RectTransform FocusOrigin => (RectTransform)transform;
        AdventureZoneDefinition zone;
        bool canTravel;
        /// <summary>
        /// Union of pointerFocused and keyboardFocused, kept equal to their OR by the pointer and
        /// select handlers; Render also clears it when busy or when the zone is null.
        /// </summary>
        bool focused;
        bool selected;
        bool pointerFocused;
        bool keyboardFocused;
        /// <summary>
        /// Resting button tint chosen in Render; Update eases back to it whenever the node is not
        /// highlighted.
        /// </summary>
        Color normal;
        RectTransform regionHit;
        RectTransform mapPlot;
        /// <summary>
        /// Normalized (0–1) position of the node inside mapPlot, cached so FitHitRegion can
        /// re-centre the hit region without the artwork.
        /// </summary>
        Vector2 mapPoint;
        public void Place(AdventureZoneDefinition destination, AdventureRegionArtwork artwork = null,
            AdventureMapPresentationData map = null)
        {
            // Anchors the node at the normalized map point with zero offset, so its centre follows
            // the plot when the plot is resized; the node itself is a fixed 44×44.
            var rect = (RectTransform)transform;
            var fill = button.targetGraphic.rectTransform;
            var point = artwork?.position ?? destination.position;
            var anchor = new Vector2(point[0], point[1]);
            mapPlot = transform.parent as RectTransform;
            mapPoint = anchor;
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = Vector2.one * 0.5f;
            rect.sizeDelta = new Vector2(44, 44);
            rect.anchoredPosition = Vector2.zero;
            fill.anchorMin = Vector2.zero;
            fill.anchorMax = Vector2.one;
            fill.offsetMin = fill.offsetMax = Vector2.zero;
            // The button's target graphic is stretched over the node and then hidden, so Update's
            // colour easing has no visible effect until something else shows it.
            fill.gameObject.SetActive(false);
            if (marker != null)
            {
                marker.gameObject.SetActive(false);
                marker.raycastTarget = false;
                // The marker is centred at 28×28 inside the 44×44 node and ignores raycasts, so
                // clicks reach the button or the region hit child.
                marker.rectTransform.anchorMin = marker.rectTransform.anchorMax = marker.rectTransform.pivot = Vector2.one * 0.5f;
                marker.rectTransform.sizeDelta = new Vector2(28, 28);
                marker.rectTransform.anchoredPosition = Vector2.zero;
            }
            if (artwork != null)
            {
                if (regionHit == null)
                {
                    // Created at most once per node; as first sibling it renders and raycasts
                    // beneath the node's other children, and its clear colour keeps it invisible
                    // while still taking raycasts.
                    var hit = new GameObject("RegionHit", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                    regionHit = hit.GetComponent<RectTransform>();
                    regionHit.SetParent(transform, false);
                    regionHit.SetAsFirstSibling();
                    regionHit.GetComponent<Image>().color = Color.clear;
                }
                // Reuses an existing AdventureMapZoneHit on the child so repeated Place calls
                // rebind rather than stack components.
                var boundary = regionHit.GetComponent<AdventureMapZoneHit>();
                if (boundary == null) boundary = regionHit.gameObject.AddComponent<AdventureMapZoneHit>();
                boundary.Bind(map, destination.key, (RectTransform)transform.parent);
                FitHitRegion();
            }
        }
        /// <summary>
        /// Refitted every frame because the plot's rect can change size after Place.
        /// </summary>
        void LateUpdate() { FitHitRegion(); }
        void FitHitRegion()
        {
            if (regionHit == null || mapPlot == null) return;
            // These are map authored coordinates: the hit region spans the whole map plot
            // rather than the node's own bounds.
            regionHit.anchorMin = regionHit.anchorMax = regionHit.pivot = Vector2.one * 0.5f;
            regionHit.sizeDelta = mapPlot.rect.size;
            // Offsets the child from the node's centre to the plot's centre. Example: mapPoint
            // (0.25, 0.75) on an 800×600 plot puts the node at (200, 450); offset (0.25×800,
            // −0.25×600) = (200, −150) lands the child at (400, 300), the plot centre.
            regionHit.anchoredPosition = Vector2.Scale(Vector2.one * 0.5f - mapPoint, mapPlot.rect.size);
        }
        public string ZoneKey => zone == null ? string.Empty : zone.key;
        public Button Button => button;
        public string Caption => caption == null ? string.Empty : caption.text;
        public event Action<string> Focused;
        public event Action<string> Unfocused;
        public event Action<string> Inspected;

        public void SetSelected(bool value)
        {
            selected = value;
            // Passes active, locked and selected to the marker; Render deactivates the marker
            // object, so this only updates the marker's state.
            if (marker != null) marker.Render(zone != null && zone.active, IsLocked, selected);
        }
        public bool IsLocked { get; private set; }
        public bool IsRevealed { get; private set; }
        public AdventureMapMarkerGraphic Marker => marker;
        void Awake()
        {
            if (button == null) return;
            // Paired with the RemoveListener in OnDestroy; without a button the node never raises
            // Inspected.
            button.onClick.AddListener(Choose);
        }
        void OnDestroy()
        {
            if (button != null) button.onClick.RemoveListener(Choose);
        }
        void Choose()
        {
            // Clicks while busy (button non-interactable) or before Render assigns a zone are
            // dropped.
            if (button == null || !button.interactable || zone == null) return;
            Inspected?.Invoke(zone.key);
        }
        public void Render(AdventureZoneDefinition value, int level, bool busy, bool isSelected,
            bool revealed = false)
        {
            zone = value;
            gameObject.SetActive(zone != null);
            selected = isSelected;
            // A busy map or an empty node drops its highlight, but the pointer and keyboard flags
            // are kept, so the next enter, exit, select or deselect recomputes focus.
            if (busy || zone == null) focused = false;
            // canTravel gates only the hover highlight in Update; IsLocked separately compares
            // level with min_level and drives the caption state and tint.
            canTravel = zone != null && zone.IsUnlocked(level);
            IsLocked = zone != null && level < zone.min_level;
            IsRevealed = revealed;
            // The caption shows the label, then a smaller line with the level range and one state
            // word: Locked takes precedence over Active, and Rotating covers inactive zones. The
            // format string and words come from UiText with these fallbacks.
            if (caption != null) caption.text = zone == null
                ? string.Empty
                : UiText.Get("adventure.node.caption", "{0}\n<size=12>{1}–{2} · {3}</size>",
                    zone.label, zone.min_level, zone.max_level,
                    IsLocked
                        ? UiText.Get("adventure.state.locked", "Locked")
                        : zone.active
                            ? UiText.Get("adventure.state.active", "Active")
                            : UiText.Get("adventure.state.rotating", "Rotating"));
            normal = zone != null && zone.active && !IsLocked
                ? new Color(0.94f, 0.75f, 0.40f)
                : new Color(0.76f, 0.66f, 0.48f);
            if (button != null)
            {
                // Interactivity depends only on having a zone and not being busy, so locked zones
                // can still be clicked and inspected.
                button.interactable = zone != null && !busy;
                if (button.targetGraphic != null) button.targetGraphic.color = normal;
            }
            if (marker != null)
            {
                marker.raycastTarget = false;
                marker.gameObject.SetActive(false);
            }
            if (regionHit != null)
                regionHit.GetComponent<Image>().raycastTarget = zone != null && !busy;
            if (caption != null) caption.color = new Color(0.12f, 0.08f, 0.035f);
        }
        void Update()
        {
            // A node is highlighted when it is interactable and either selected or focused on a
            // zone the player can travel to.
            var active = button != null && button.interactable && ((focused && canTravel) || selected);
            if (marker != null)
                marker.transform.localScale = Vector3.Lerp(marker.transform.localScale,
                    Vector3.one * (active ? 1.07f : 1), 1 - Mathf.Exp(-12 * Time.unscaledDeltaTime));
            if (button != null && button.targetGraphic != null)
                button.targetGraphic.color = Color.Lerp(button.targetGraphic.color,
                    active ? new Color(0.98f, 0.8f, 0.46f) : normal,
                    1 - Mathf.Exp(-12 * Time.unscaledDeltaTime));
        }
        public void OnPointerEnter(PointerEventData data)
        {
            PointerPosition = data.position;
            pointerFocused = focused = true;
            if (zone != null && button != null && button.interactable)
                Focused?.Invoke(zone.key);
        }
        public void OnPointerMove(PointerEventData data)
        {
            PointerPosition = data.position;
            // Repeats Focused while the pointer keeps moving more than 0.5 px per event (squared
            // delta 0.25), so listeners can follow the cursor's latest PointerPosition.
            if (pointerFocused && data.delta.sqrMagnitude > 0.25f && zone != null && button != null && button.interactable)
                Focused?.Invoke(zone.key);
        }
        public void OnPointerExit(PointerEventData data)
        {
            PointerPosition = data.position;
            pointerFocused = false;
            // Leaving with the pointer keeps focus if the keyboard still holds it; Unfocused fires
            // only when neither source remains.
            focused = keyboardFocused;
            if (!focused && zone != null) Unfocused?.Invoke(zone.key);
        }
        public void OnSelect(BaseEventData data)
        {
            // Mouse and touch also select UI elements. Keyboard/controller focus owns its framing.
            if (data is PointerEventData) return;
            // Keyboard focus is recorded even on non-interactive nodes so OnDeselect can clear it,
            // but the layout reveal and Focused event are skipped for them.
            keyboardFocused = focused = true;
            if (zone == null || button == null || !button.interactable) return;
            // Asks an ancestor layout, if any, to bring the node into view before listeners hear
            // of the focus.
            GetComponentInParent<AdventureMapLayout>()?.Reveal(FocusOrigin, caption != null ? caption.rectTransform : null);
            Focused?.Invoke(zone.key);
        }
        public void OnDeselect(BaseEventData data)
        {
            keyboardFocused = false;
            // Mirror of OnPointerExit: focus falls back to pointer hover.
            focused = pointerFocused;
            if (!focused && zone != null) Unfocused?.Invoke(zone.key);
        }
    }

    /// <summary>
    /// Authored asset that pairs a zone key with its sprite, map rectangle, anchor point and
    /// territory outline; the Inspector limits feather to the range 0.001–0.04.
    /// </summary>
    [CreateAssetMenu(menuName = "FenvoVio/Map/Zone Sprite Visual")]
    public sealed class AdventureZoneSpriteVisual : ScriptableObject
    {
        public string key;
        public string sourcePath;
        public Sprite artwork;
        public Rect mapRect;
        public Vector2 anchor;
        public Vector2[] territory;
        public bool referenceAligned;
        [Range(0.001f, 0.04f)] public float feather = 0.012f;
    }

    [DisallowMultipleComponent, RequireComponent(typeof(CanvasRenderer))]
    public sealed class LockedTowerGraphic : MaskableGraphic
    {
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            var rect = GetPixelAdjustedRect();
            // A collapsed rect yields an empty mesh rather than degenerate geometry.
            if (rect.width <= 0 || rect.height <= 0) return;
            var center = rect.center;
            // The view fills a cell that may be tall in portrait; cap the drawn tower to a useful
            // readable size instead of letting its canvas height make the lock disproportionate.
            var unit = Mathf.Min(rect.height / 160f, 1.15f);
            Color shadow = new(0.19f, 0.25f, 0.28f), door = new(0.065f, 0.1f, 0.12f),
                steel = new(0.49f, 0.53f, 0.52f), shine = new(0.68f, 0.7f, 0.65f),
                wood = new(0.64f, 0.45f, 0.2f), wood_highlight = new(0.87f, 0.67f, 0.33f);
            // Silhouette: castellated wall, flanking keeps, windows and doorway, crossed chains
            // and a padlock.
            Quad(mesh, RectAt(center, -65, -46, 130, 88, unit), shadow);
            // All offsets below are design units from the centre, multiplied by unit through
            // RectAt; later shapes are drawn over earlier ones, so the shadow body comes first and
            // the door and window quads sit on top of it.
            Quad(mesh, RectAt(center, -26, -46, 52, 111, unit), shadow);
            Quad(mesh, RectAt(center, -73, -46, 31, 94, unit), shadow);
            Quad(mesh, RectAt(center, 42, -46, 31, 94, unit), shadow);
            // Battlement teeth: nine 9-unit teeth every 16 units along the wall, then three on the
            // central keep every 17 units.
            for (var tooth = -70; tooth <= 70; tooth += 16) Quad(mesh, RectAt(center, tooth, 43, 9, 12, unit), shadow);
            for (var tooth = -23; tooth <= 23; tooth += 17) Quad(mesh, RectAt(center, tooth, 62, 10, 10, unit), shadow);
            Quad(mesh, RectAt(center, -10, 34, 20, 20, unit), door);
            Quad(mesh, RectAt(center, -65, 14, 15, 19, unit), door);
            Quad(mesh, RectAt(center, 50, 14, 15, 19, unit), door);
            Quad(mesh, RectAt(center, -18, -46, 36, 60, unit), door);
            Quad(mesh, RectAt(center, -82, -52, 164, 8, unit), new(0.25f, 0.3f, 0.31f));
            // The chain endpoints are inset in raw pixels rather than units, so the two diagonals
            // always span the full rect corner to corner, whatever the cap on unit.
            var left = rect.xMin + 18f; var right = rect.xMax - 18f;
            var bottom = rect.yMin + 16f; var top = rect.yMax - 16f;
            Chain(mesh, new Vector2(left, bottom), new Vector2(right, top), unit, steel, shine, door);
            Chain(mesh, new Vector2(left, top), new Vector2(right, bottom), unit, steel, shine, door);
            // The padlock is built around gate, 5 units below centre and drawn over the chains;
            // plate lifts the shackle's centre 22 units above it.
            var gate = center + new Vector2(0, -5 * unit);
            var plate = gate + new Vector2(0, 22 * unit);
            // Upper half-ring (angles 0 to π) forms the shackle; the two 6×16 quads drop its legs
            // to meet the body.
            Ring(mesh, plate, Vector2.right, 23 * unit, 23 * unit, 6 * unit, steel, 0f, Mathf.PI);
            Quad(mesh, RectAt(gate, -23, 6, 6, 16, unit), steel);
            Quad(mesh, RectAt(gate, 17, 6, 6, 16, unit), steel);
            // Body is layered from a dark border, through a wood fill and a lighter inset, to a
            // thin top highlight, then a round keyhole with a slot below it and four corner studs.
            Quad(mesh, RectAt(gate, -36, -34, 72, 51, unit), door);
            Quad(mesh, RectAt(gate, -33, -31, 66, 49, unit), wood);
            Quad(mesh, RectAt(gate, -29, -27, 58, 42, unit), wood_highlight);
            Quad(mesh, RectAt(gate, -27, 12, 54, 2, unit), new(1, 0.83f, 0.49f));
            Disc(mesh, gate + new Vector2(0, -2 * unit), 6 * unit, door);
            Quad(mesh, RectAt(gate, -3, -18, 6, 16, unit), door);
            foreach (var stud in new[]{new Vector2(-23,-22), new Vector2(23,-22), new Vector2(-23,8), new Vector2(23,8)})
                Disc(mesh, gate + stud * unit, 2.5f * unit, wood);
        }

        private static Rect RectAt(Vector2 origin, float x, float y, float width, float height, float scale)
        { return new Rect(origin.x + x * scale, origin.y + y * scale, width * scale, height * scale); }

        private static void Chain(VertexHelper mesh, Vector2 start, Vector2 end, float scale,
            Color steel, Color shine, Color shadow)
        {
            var direction = (end - start).normalized;
            var distance = Vector2.Distance(start, end);
            // At least two links; for example a 220 px diagonal at scale 1 gives ceil(10) = 10
            // links, and the inclusive loop draws 11 rings.
            var links = Mathf.Max(2, Mathf.CeilToInt(distance / (22f * scale)));
            for (var i = 0; i <= links; i++)
            {
                var point = Vector2.Lerp(start, end, i / (float)links);
                // Odd links are drawn narrower and in the shine colour to read as links seen
                // edge-on; each ring first gets a thicker shadow copy 2 units lower.
                var open = i % 2 == 1;
                var minor = (open ? 5.5f : 9f) * scale;
                Ring(mesh, point + Vector2.down * (2f * scale), direction, 17f * scale, minor, 3.5f * scale, shadow);
                Ring(mesh, point, direction, 17f * scale, minor, 3f * scale, open ? shine : steel);
            }
        }

        private static void Ring(VertexHelper mesh, Vector2 center, Vector2 direction, float major,
            float minor, float thickness, Color tint, float from = 0, float to = Mathf.PI * 2f)
        {
            const int arcs = 20;
            // Ellipse axes: major along direction, minor along its perpendicular.
            var normal = new Vector2(-direction.y, direction.x);
            var start = mesh.currentVertCount;
            for (var i = 0; i <= arcs; i++)
            {
                var angle = Mathf.Lerp(from, to, i / (float)arcs);
                var along = direction * Mathf.Cos(angle); var across = normal * Mathf.Sin(angle);
                Vertex(mesh, center + along * major + across * minor, tint);
                // Inner radii are clamped to 0.1 so a thickness larger than a radius cannot flip
                // the strip inside out.
                Vertex(mesh, center + along * Mathf.Max(0.1f, major - thickness) + across * Mathf.Max(0.1f, minor - thickness), tint);
                if (i == 0) continue;
                var f = start + i * 2;
                // Vertices alternate outer and inner, so pair i starts at f = start + 2i; the two
                // triangles join pair i−1 to pair i. With the default range the last pair repeats
                // the first, closing the ring.
                mesh.AddTriangle(f - 2, f - 1, f); mesh.AddTriangle(f, f - 1, f + 1);
            }
        }

        private static void Disc(VertexHelper mesh, Vector2 center, float radius, Color tint)
        {
            const int arcs = 16;
            var start = mesh.currentVertCount;
            // Fan centre is vertex start; rim vertex i is start+i+1, and the 17th rim vertex
            // repeats the first to close the disc.
            Vertex(mesh, center, tint);
            for (var i = 0; i <= arcs; i++)
            {
                var angle = i * Mathf.PI * 2f / arcs;
                Vertex(mesh, center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, tint);
                if (i > 0) mesh.AddTriangle(start, start + i, start + i + 1);
            }
        }

        private static void Quad(VertexHelper mesh, Rect rect, Color tint)
        {
            var start = mesh.currentVertCount;
            // Corners go bottom-left, top-left, top-right, bottom-right, split into two triangles
            // along the bottom-left to top-right diagonal.
            Vertex(mesh, new Vector2(rect.xMin, rect.yMin), tint);
            Vertex(mesh, new Vector2(rect.xMin, rect.yMax), tint);
            Vertex(mesh, new Vector2(rect.xMax, rect.yMax), tint);
            Vertex(mesh, new Vector2(rect.xMax, rect.yMin), tint);
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start, start + 2, start + 3);
        }

        private static void Vertex(VertexHelper mesh, Vector2 point, Color tint)
        {
            // Starts from simpleVert so fields other than position and colour keep their default
            // values.
            var value = UIVertex.simpleVert;
            value.position = point;
            value.color = tint;
            mesh.AddVert(value);
        }
    }
}
