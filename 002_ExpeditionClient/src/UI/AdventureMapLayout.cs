/*
 * AdventureMapLayout sizes the adventure map beside a right-hand drawer and zooms toward a hovered
 * zone, redoing the work every LateUpdate. It reads the enclosing ScrollRect viewport and the
 * presentation data, then sizes the map column, pins the drawer to the right edge, and sizes and
 * places the plot. SetHoverFocus only starts tweens on hoverAmount, hoverPoint and hoverZoom, and
 * LateUpdate reads those values each frame to pan, scale and choose a zoom target through ZoomTo.
 * Reveal arms a two-frame countdown, after which RevealFocused scrolls a marker into view.
 * AdventureMapMarkerGraphic builds each marker's mesh from concentric discs, plus a bar when the
 * destination is locked.
 */
using DG.Tweening;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI;

/// <summary>Constrains the current adventure page between a fixed map and a fixed detail rail.</summary>
[DisallowMultipleComponent]
public sealed class AdventureMapLayout : MonoBehaviour
{
    private const float FocusTransitionSeconds = 1f;
    private const float OverviewTransitionSeconds = 0.45f;
    private const float MaxFocusZoom = 4.2f;
    /// <summary>
    /// Multiplies the texture-to-screen texel ratio in FocusZoomLimit; for example, a ratio of 1.2
    /// gives 2.7 before clamping to the 1.5–4.2 range.
    /// </summary>
    private const float MaxPixelsPerMapTexel = 2.25f;
    [SerializeField] private ResponsiveLinearLayoutGroup layout;
    [SerializeField] private LayoutElement mapSize;
    [SerializeField] private LayoutElement detailSize;
    [SerializeField] private LayoutElement drawerSize;
    [SerializeField] private ScrollRect detailScroll;
    [SerializeField] private RectTransform plot;
    [SerializeField] private RawImage previewBackground;
    /// <summary>
    /// Fallback aspect, used when the presentation's plot_aspect is not above 1.
    /// </summary>
    [SerializeField] private float plotAspect = 1.6f;
    private AdventureMapPresentationData lastPresentation;
    /// <summary>
    /// Cache: minimumPlotHeight is recomputed only when the presentation changes or the plot width
    /// moves by more than 0.1.
    /// </summary>
    private float lastPlotWidth, minimumPlotHeight;
    private bool detailsOpen;
    private RectTransform revealMarker, revealCaption;
    /// <summary>
    /// Frames left before RevealFocused runs; zero means no reveal is pending.
    /// </summary>
    private int revealFrames;
    /// <summary>
    /// Only the x component is read, in LateUpdate, to work out the shift away from the drawer.
    /// </summary>
    private Vector2 focus = new(0.5f, 0.56f);
    private readonly Vector3[] revealCorners = new Vector3[4];
    private Tween hoverTween, centerTween, zoomTween;
    private string hoverKey, lastHoverKey;
    /// <summary>
    /// Ranges from 0 (overview) to 1 (focused). It blends the plot position and also gates the
    /// mask, scrolling and the world map focus.
    /// </summary>
    private float hoverAmount;
    private Vector2 hoverPoint = Vector2.one * 0.5f;
    private float hoverZoom = 1f, targetZoom = 1f;
    public float HoverZoom => hoverZoom;
    /// <summary>
    /// True after the hover is released while the fade-out or zoom-out tweens are still unwinding.
    /// </summary>
    public bool IsReturningToOverview => hoverKey == null && (hoverAmount > 0f || hoverZoom > 1f);
    private Rect hoverBounds;
    private RectMask2D plotMask;
    private bool plotMaskEnabled;
    private Canvas canvas;

    /// <summary>Moves and zooms gradually, with InOutSine easing, toward a hovered zone or back to the overview.</summary>
    public void SetHoverFocus(string key, Vector2 point)
    {
        // A repeat call with the same key, including null twice, returns early so running tweens
        // are not restarted.
        if (hoverKey == key) return;
        string releasedKey = hoverKey;
        hoverKey = key;
        centerTween?.Kill();
        // While inactive, no tweens start and hoverAmount snaps to 0. hoverKey has already been
        // updated, so the next call compares against it.
        if (!isActiveAndEnabled)
        {
            hoverTween?.Kill();
            hoverAmount = 0f;
            return;
        }
        if (key != null)
        {
            lastHoverKey = key;
            // The caller's point is ignored and replaced by the centre of the zone's focus rect.
            AdventureMapPresentationData presentation = AdventureMapPresentation.For(GetComponentInParent<AdventurePageView>()?.Catalog);
            hoverBounds = AdventureMapZoneHit.FocusRect(presentation, key);
            point = hoverBounds.center;
            // When switching from another zone, or while a previous blend is still visible, the
            // hover point pans over 1 second. Otherwise the plot sits at its overview position, so
            // snapping the point is invisible.
            if (releasedKey != null || hoverAmount >= 0.01f)
                centerTween = DOTween.To(() => hoverPoint, value => hoverPoint = value, point, 1f).SetEase(Ease.InOutSine).SetUpdate(true).SetLink(gameObject);
            else hoverPoint = point;
        }
        else ZoomTo(1f, OverviewTransitionSeconds);
        // Releasing (key null) also zooms back to 1. Focusing blends in over 1 second and
        // releasing over 0.45 seconds, using unscaled time and dying with the GameObject.
        hoverTween?.Kill();
        float duration = key != null ? 1f : OverviewTransitionSeconds;
        hoverTween = DOTween.To(() => hoverAmount, value => hoverAmount = value, key != null ? 1f : 0f, duration)
            .SetEase(Ease.InOutSine)
            .SetUpdate(true)
            .SetLink(gameObject);
    }

    private void ZoomTo(float value, float duration = 1f)
    {
        // LateUpdate calls this every frame while hovering. Zoom-in targets within 0.005 of the
        // current target are ignored so the tween is not restarted every frame.
        if (targetZoom == value || (value > 1f && Mathf.Abs(targetZoom - value) < 0.005f)) return;
        targetZoom = value;
        zoomTween?.Kill();
        zoomTween = DOTween.To(() => hoverZoom, zoom => hoverZoom = zoom, value, duration).SetEase(Ease.InOutSine).SetUpdate(true).SetLink(gameObject);
    }
    private float FocusZoomLimit(AdventureSpriteMapConfiguration map, string bossKey)
    {
        // Without a map configuration or foundation sprite, the limit is simply MaxFocusZoom.
        if (map == null || map.foundation == null) return MaxFocusZoom;

        var texture = map.foundation.texture;
        float scale = 1f;
        // For the daily boss key with reference-aligned artwork, the boss texture and the z scale
        // of its UV rect replace the foundation.
        var screen = hoverKey == "__daily_boss__" ? map.Boss(bossKey) : null;
        if (screen != null && screen.referenceAligned && screen.artwork != null)
        {
            texture = screen.artwork.texture;
            scale = map.BossArtworkUVFor(bossKey).z;
        }
        Vector2 screenSize = plot.sizeDelta * (canvas != null ? canvas.rootCanvas.scaleFactor : 1f);
        // Example: a 4096×2048 texture on a 1600×900 on-screen plot gives min(2.56, 2.28) = 2.28;
        // times 2.25 that is 5.12, which clamps to 4.2.
        float pixelsPerTexel = Mathf.Min(texture.width / screenSize.x, texture.height / screenSize.y) * scale;
        return Mathf.Clamp(MaxPixelsPerMapTexel * pixelsPerTexel, 1.5f, MaxFocusZoom);
    }

    /// <summary>
    /// Resets all hover state so re-enabling starts at the overview, and restores the mask state
    /// captured in Awake.
    /// </summary>
    private void OnDisable()
    {
        hoverTween?.Kill();
        centerTween?.Kill();
        zoomTween?.Kill();
        hoverTween = centerTween = zoomTween = null;
        hoverKey = lastHoverKey = null;
        hoverAmount = 0f;

        hoverZoom = targetZoom = 1f;
        if (plot != null) plot.localScale = Vector3.one;
        if (plotMask != null) plotMask.enabled = plotMaskEnabled;
        plot?.GetComponent<AdventureWorldMapView>()?.SetFocus(null, 0f);
    }

    public void SetFocus(Vector2 value) => focus = value;

    /// <summary>Scrolls a marker and its caption into view once the layout has settled.</summary>
    public void Reveal(RectTransform marker, RectTransform caption)
    {
        // The scroll happens two LateUpdates later, once the layout has rebuilt. If a zone is
        // hovered when the count reaches zero, the reveal is dropped.
        revealMarker = marker;
        revealCaption = caption;
        revealFrames = 2;
    }

    public bool DetailsOpen => detailsOpen;

    public RectTransform MapRect => mapSize != null ? (RectTransform)mapSize.transform : null;
    public ScrollRect DetailScroll => detailScroll;

    private void Awake()
    {
        canvas = GetComponentInParent<Canvas>();
        // Stays hidden until LateUpdate assigns a texture.
        if (previewBackground != null) { previewBackground.enabled = false; previewBackground.texture = null; }
        plotMask = plot != null ? plot.GetComponent<RectMask2D>() : null;
        // Records the mask's own enabled state so hover can switch it off and OnDisable can
        // restore it.
        plotMaskEnabled = plotMask != null && plotMask.enabled;
        SetDetailsOpen(false);
    }

    /// <summary>Shows or hides the right-side option panel.</summary>
    public void SetDetailsOpen(bool value)
    {
        detailsOpen = value;
        // Opening the drawer drops any hover focus and zooms back to the overview.
        if (value) SetHoverFocus(null, Vector2.one * 0.5f);
        // drawerSize is preferred and detailSize is the fallback; LateUpdate makes the same
        // choice.
        LayoutElement visible = drawerSize != null ? drawerSize : detailSize;
        if (visible != null) visible.gameObject.SetActive(value);
        if (value && detailScroll != null) detailScroll.verticalNormalizedPosition = 1f;
        LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
    }

    private void LateUpdate()
    {
        if (layout == null || mapSize == null || detailSize == null) return;

        ScrollRect viewport = GetComponentInParent<ScrollRect>();
        VerticalLayoutGroup pageLayout = transform.parent.GetComponent<VerticalLayoutGroup>();
        // Usable width is the viewport (or own rect) width minus the horizontal padding of the
        // parent vertical layout and of this layout.
        float available = (viewport != null && viewport.viewport != null ? viewport.viewport.rect.width : ((RectTransform)transform).rect.width) - (pageLayout != null ? pageLayout.padding.horizontal : 0f) - layout.padding.horizontal;
        if (available <= 0f) return;
        // Uses 850 when there is no viewport; scrollHeight is then kept at least 240.
        float availableHeight = (viewport != null && viewport.viewport != null ? viewport.viewport.rect.height : 850f) - (pageLayout != null ? pageLayout.padding.vertical : 0f);
        float scrollHeight = Mathf.Max(240f, availableHeight);
        AdventureWorldMapView worldMap = plot != null ? plot.GetComponent<AdventureWorldMapView>() : null;
        AdventurePageView page = GetComponentInParent<AdventurePageView>();
        AdventureMapPresentationData presentation = AdventureMapPresentation.For(page != null ? page.Catalog : null);
        bool spriteMap = presentation?.spriteMapField != null;
        float maximumAspect = presentation != null && presentation.plot_aspect > 1f ? presentation.plot_aspect : plotAspect;
        float panelWidth = available;
        // Sprite maps fit the panel exactly. Other maps get at least minimum_plot_width (720
        // without presentation), and the scroll content widens to match so it can scroll sideways.
        available = spriteMap ? panelWidth : Mathf.Max(available, presentation != null ? presentation.minimum_plot_width : 720);
        if (viewport != null && viewport.content != null)
            viewport.content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, available + (pageLayout != null ? pageLayout.padding.horizontal : 0));

        float minimumWidth = AdventureMapPlacement.MinimumWidthAtHeight(presentation, page?.Catalog, scrollHeight);
        // An infinite minimum width from placement falls back to the minimum plot width.
        if (float.IsInfinity(minimumWidth)) minimumWidth = presentation != null ? presentation.minimum_plot_width : 720;
        // Example for a sprite map: panel 1200, scrollHeight 700, aspect 1.6 gives max(1200, 1120)
        // = 1200.
        float containerWidth = spriteMap
            ? Mathf.Max(panelWidth, scrollHeight * maximumAspect)
            : Mathf.Max(presentation != null ? presentation.minimum_plot_width : 720,
                Mathf.Min(available, Mathf.Max(scrollHeight * maximumAspect, minimumWidth)));

        // Keep every regular zone anchor inside the visible height, with a small margin.
        if (spriteMap)
        {
            float verticalReach = 0.01f;
            foreach (var zone in presentation.spriteMapField.regularZones)
                verticalReach = Mathf.Max(verticalReach, Mathf.Abs(zone.anchor.y - 0.5f));
            // With a farthest anchor at 0.45 from centre, the width caps at 636 × 1.6 / 0.9 ≈
            // 1130.7. The plot height is then 706.7, which places that anchor 318 from centre, 32
            // inside the visible half-height.
            containerWidth = Mathf.Min(containerWidth, (scrollHeight - 64f) * maximumAspect / (2f * verticalReach));
        }
        // Cache check; for sprite maps the height is just width over aspect.
        if (lastPresentation != presentation || Mathf.Abs(lastPlotWidth - containerWidth) > 0.1f)
        {
            lastPresentation = presentation;
            lastPlotWidth = containerWidth;
            minimumPlotHeight = presentation?.spriteMapField != null
                ? containerWidth / maximumAspect
                : AdventureMapPlacement.MinimumHeight(presentation, page?.Catalog, containerWidth);
        }
        float plotHeight = minimumPlotHeight;
        float contentHeight = spriteMap ? scrollHeight : Mathf.Max(scrollHeight, plotHeight);
        LayoutElement visible = drawerSize != null ? drawerSize : detailSize;
        // The drawer takes 40% of the panel, clamped to 360–400; a panel of 1200 gives 400.
        float drawerWidth = Mathf.Clamp(panelWidth * 0.4f, 360f, 400f);
        float mapContainerWidth = available;

        mapSize.gameObject.SetActive(true);
        // A rebuild is requested only if the layout was vertical or the map size changed by more
        // than half a pixel.
        bool topologyChanged = layout.Vertical
            || Mathf.Abs(mapSize.preferredWidth - mapContainerWidth) > 0.5f
            || Mathf.Abs(mapSize.preferredHeight - contentHeight) > 0.5f;
        layout.Vertical = false;

        SetSize(mapSize, mapContainerWidth, contentHeight);
        // A standalone overlay does not bump its parent's layout generation, so
        // align it manually with the fixed flexible map column every frame.
        visible.ignoreLayout = true;
        // The drawer is stretched to full height on the right edge with a fixed width, independent
        // of the layout group.
        RectTransform drawer = (RectTransform)visible.transform;
        drawer.anchorMin = new Vector2(1f, 0f);
        drawer.anchorMax = Vector2.one;
        drawer.pivot = new Vector2(1f, 0.5f);
        drawer.sizeDelta = new Vector2(drawerWidth, 0f);
        drawer.anchoredPosition = Vector2.zero;
        if (plot != null)
        {
            plot.anchorMin = plot.anchorMax = plot.pivot = new Vector2(0.5f, 0.5f);
            // Sprite maps use exactly width over aspect for the plot height; other maps use at
            // least the placement height.
            plot.sizeDelta = new Vector2(containerWidth, spriteMap ? containerWidth / maximumAspect : Mathf.Max(plotHeight, Mathf.Min(contentHeight, containerWidth / maximumAspect)));
            float mapWidth = (panelWidth - containerWidth) * 0.5f + focus.x * containerWidth;
            float mapHeight = panelWidth - drawerWidth - 16f;
            // Only while the drawer is open this is negative. Example: panel and container 1200,
            // focus.x 0.8, drawer 400 give min(0, 784 − 960 − 120) = −296.
            float maximumReveal = detailsOpen ? Mathf.Min(0f, mapHeight - mapWidth - containerWidth * 0.1f) : 0f;
            if (hoverKey != null)
            {
                // Fit the selected zone's focus rect into the visible area.
                float fitMargin = spriteMap ? 1.04f : 1.12f;
                float childLimit = FocusZoomLimit(presentation?.spriteMapField, page?.Catalog?.daily_boss?.boss_key);
                // Fits the focus rect with a margin. Example: panel 1200, plot 1200×750, zone
                // 0.2×0.3, margin 1.04, height 700 gives min(4.81, 2.99) = 2.99, then clamps to
                // between 1 and the texel limit.
                ZoomTo(Mathf.Clamp(Mathf.Min(panelWidth / (plot.sizeDelta.x * hoverBounds.width * fitMargin), scrollHeight / (plot.sizeDelta.y * hoverBounds.height * fitMargin)), 1f, childLimit));
            }

            // The viewport centre, expressed in the plot parent's space, so the focus lands in the
            // middle of what is visible.
            Vector2 viewPoint = viewport != null && viewport.viewport != null
                ? (Vector2)plot.parent.InverseTransformPoint(viewport.viewport.TransformPoint(viewport.viewport.rect.center))
                : ((RectTransform)plot.parent).rect.center;
            // With a centred pivot, a normalized point u sits at (u − 0.5) × size × zoom, so this
            // offset moves hoverPoint onto the view centre.
            Vector2 hoverPosition = viewPoint - ((RectTransform)plot.parent).rect.center + Vector2.Scale(Vector2.one * 0.5f - hoverPoint, plot.sizeDelta) * HoverZoom;
            plot.localScale = Vector3.one * HoverZoom;
            // The mask is only active at a full overview, so the zoomed plot is not clipped to its
            // unscaled rect.
            if (plotMask != null) plotMask.enabled = plotMaskEnabled && hoverAmount < 0.001f;
            // Blends from the overview x (no further left than −45% of the container) to the hover
            // position by hoverAmount.
            plot.anchoredPosition = Vector2.Lerp(new Vector2(Mathf.Max(-containerWidth * 0.45f, maximumReveal), 0f), hoverPosition, hoverAmount);
            // While fading out, the last key is kept so the world map eases its focus down instead
            // of dropping it.
            worldMap?.SetFocus(hoverKey ?? (hoverAmount > 0.001f ? lastHoverKey : null), hoverAmount);
        }
        // Scrolling is disabled during any visible hover. Otherwise it is allowed only when the
        // content exceeds the viewport by more than 1 pixel.
        if (viewport != null) viewport.vertical = hoverAmount < 0.01f && contentHeight > scrollHeight + 1f;
        if (viewport != null) viewport.horizontal = hoverAmount < 0.01f && available > panelWidth + 1f;
        if (detailsOpen && detailScroll != null)
        {
            // The explicit action boundary is the visible band between the heading
            // and the fixed button area, not the whole scrollable drawer element.
            RectTransform actionViewport = detailScroll.viewport;
            // Insets the drawer's scroll viewport between its heading and the button strip below
            // it.
            actionViewport.offsetMin = new Vector2(10f, 56f);
            actionViewport.offsetMax = new Vector2(-22f, -58f);
            if (visible.transform.Find("StartButton") is RectTransform startButton)
            {
                startButton.offsetMin = new Vector2(10f, 6f);
                startButton.offsetMax = new Vector2(-10f, 48f);
            }
        }

        if (previewBackground != null)
        {
            if (worldMap != null) worldMap.Illustration.enabled = false;
            // A texture is shown unless the catalog reports IsComplete as false. Sprite maps load
            // a fixed content texture; other maps reuse the world map illustration, which is
            // hidden above so it is not drawn twice.
            previewBackground.texture = page is { Catalog: { IsComplete: not false } } ? (presentation?.spriteMapField != null ? ClientContent.Load<Texture2D>("QuaveZo/Art/Maps/Regions/ReferenceAtlas/ocean") : (worldMap != null ? worldMap.Illustration.texture : null)) : null;
            previewBackground.enabled = previewBackground.texture != null;
            RawImageCrop.Apply(previewBackground);
        }
        if (topologyChanged) LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
        // Counts down only while a reveal is pending, and runs it only when nothing is hovered.
        if (revealFrames > 0 && --revealFrames == 0 && hoverKey == null) RevealFocused(viewport);
    }

    private void RevealFocused(ScrollRect scroll)
    {
        if (scroll == null || scroll.viewport == null || scroll.content == null || revealMarker == null) return;
        // Forces canvases to update so the corners below reflect the layout just applied.
        Canvas.ForceUpdateCanvases();
        RectTransform viewport = scroll.viewport;
        // Starts an empty bounding box that grows to the union of the marker and caption corners
        // in viewport space.
        Vector2 min = new(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 max = new(float.NegativeInfinity, float.NegativeInfinity);
        foreach (RectTransform item in new[] { revealMarker, revealCaption })
        {
            if (item == null) continue;
            item.GetWorldCorners(revealCorners);
            foreach (var corner in revealCorners)
            {
                Vector2 local = viewport.InverseTransformPoint(corner);
                min = Vector2.Min(min, local);
                max = Vector2.Max(max, local);
            }
        }

        Rect bounds = viewport.rect;
        Vector2 local2Delta = Vector2.zero;
        if (scroll.horizontal)
            local2Delta.x = min.x < bounds.xMin + 8f ? bounds.xMin + 8f - min.x
                : max.x > bounds.xMax - 8f ? bounds.xMax - 8f - max.x : 0f;
        if (scroll.vertical)
            local2Delta.y = min.y < bounds.yMin + 8f ? bounds.yMin + 8f - min.y
                : max.y > bounds.yMax - 8f ? bounds.yMax - 8f - max.y : 0f;

        scroll.StopMovement();
        // Converts through world space so the shift stays correct when the viewport and content
        // parent are scaled differently.
        Vector3 delta = viewport.TransformVector(local2Delta);
        scroll.content.anchoredPosition += (Vector2)scroll.content.parent.InverseTransformVector(delta);
        // Clears the targets so each Reveal scrolls only once.
        revealMarker = revealCaption = null;
    }

    /// <summary>
    /// Pins the element to exactly this size with no flexible growth; minWidth stays 0 so the
    /// element can still shrink in width.
    /// </summary>
    private static void SetSize(LayoutElement element, float width, float height)
    {
        element.minWidth = 0;
        element.preferredWidth = element.maxWidth = width;
        element.minHeight = element.preferredHeight = element.maxHeight = height;
        element.flexibleWidth = element.flexibleHeight = 0;
    }
}

[RequireComponent(typeof(CanvasRenderer))]
public sealed class AdventureMapMarkerGraphic : MaskableGraphic
{
    private bool activeDestination, locked, selected, special;

    public void Render(bool active, bool isLocked, bool isSelected, bool isSpecial = false)
    {
        // The mesh is rebuilt only when one of the four states actually changes.
        if (activeDestination == active && locked == isLocked && selected == isSelected && special == isSpecial) return;
        activeDestination = active;
        locked = isLocked;
        selected = isSelected;
        special = isSpecial;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(UnityEngine.UI.VertexHelper mesh)
    {
        mesh.Clear();
        Vector2 center = rectTransform.rect.center;
        // The radius is 0.43 of the rect's shorter side.
        float size = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.43f;
        var outline = new Color(0.08f, 0.12f, 0.13f);
        // Special encounters use violet in place of the ordinary active/locked availability tint.
        var tint = special ? new Color(.79f, .50f, 1f) : locked ? new Color(0.47f, 0.51f, 0.53f) : activeDestination ? new Color(1f, 0.76f, 0.27f) : new Color(0.63f, 0.70f, 0.72f);
        // Draws three stacked discs: a dark outline, a middle ring that is white when selected,
        // and a core that is tinted only when active and unlocked.
        Disc(mesh, center, size, outline);
        Disc(mesh, center, size * 0.76f, selected ? Color.white : tint);
        Disc(mesh, center, size * 0.48f, activeDestination && !locked ? tint : outline);
        if (locked)
        {
            // A locked marker gets a diagonal bar from lower left to upper right, drawn as two
            // triangles in the tint colour.
            int i = mesh.currentVertCount;
            mesh.AddVert(center + new Vector2(-size * 0.5f, -size * 0.62f), tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(-size * 0.62f, -size * 0.5f), tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(size * 0.5f, size * 0.62f), tint, Vector2.zero);
            mesh.AddVert(center + new Vector2(size * 0.62f, size * 0.5f), tint, Vector2.zero);
            mesh.AddTriangle(i, i + 1, i + 2);
            mesh.AddTriangle(i, i + 2, i + 3);
        }
    }

    private static void Disc(UnityEngine.UI.VertexHelper mesh, Vector2 center, float radius, Color tint)
    {
        // A triangle fan: a centre vertex plus 25 rim vertices, where s = 0 and s = 24 coincide to
        // close the circle, giving 24 triangles.
        int i = mesh.currentVertCount;
        mesh.AddVert(center, tint, Vector2.zero);
        for (int s = 0; s <= 24; s++)
        {
            float a = s * Mathf.PI * 2f / 24;
            mesh.AddVert(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius, tint, Vector2.zero);
            if (s > 0) mesh.AddTriangle(i, i + s, i + s + 1);
        }
    }
}
