/*
 * Shows one talent as a clickable medallion with a progress rim, and draws the curves that join
 * the talent tree's rows. TalentChoiceView keeps the talent, rank and requirement state passed to
 * Render. Every change to that state, and every resize, hover, selection or inspection, goes
 * through UpdateEmphasis, which pushes path colour, rank and highlight into its TalentNodeGraphic
 * rim. TalentTreeGraphic reads Talent, Rank and RequirementsMet from the views on its assigned
 * nodes, and each view's child named "Medallion", to route curves from a root point through one
 * gate per row. Both graphics rebuild their meshes only after SetVerticesDirty, so their state
 * must be changed through SetState and SetNodes.
 */
using System;
using System.Linq;
using Expedition.Client.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI;

[DisallowMultipleComponent]
public sealed class TalentChoiceView : MonoBehaviour, ISelectHandler, IDeselectHandler, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private Button button;
    [SerializeField] private Image surface;
    [SerializeField] private RawImage icon;
    [SerializeField] private TextMeshProUGUI title;
    [SerializeField] private TextMeshProUGUI description;
    [SerializeField] private TalentNodeGraphic rim;
    /// <summary>
    /// Three separate sources of emphasis, any one of which is enough: inspected is set from
    /// outside through SetFocused, focused follows event-system selection, and hovered follows the
    /// pointer.
    /// </summary>
    private bool inspected;
    private bool focused;
    private bool hovered;
    /// <summary>
    /// Starts true, so captions show until ApplyPresentationSize turns them off; the title appears
    /// only when this is set and the view is emphasized.
    /// </summary>
    private bool showCaption = true;

    public event Action<TalentChoiceData> Selected;
    public TalentChoiceData Talent { get; private set; }
    public Button Button => button;
    public RawImage Illustration => icon;
    public int Rank { get; private set; }
    public bool RequirementsMet { get; private set; }

    private void Awake()
    {
        ApplyCaptionPresentation();
        if (button != null)
        {
            // The same Select delegate is removed in OnDestroy, so the button stops calling into
            // this view once it is destroyed.
            button.onClick.AddListener(Select);
            FantasyControlFeedback.Install(button, rim != null ? rim.rectTransform : null);
        }
    }

    private void OnDestroy()
    {
        if (button != null) button.onClick.RemoveListener(Select);
    }

    private void Select()
    {
        // Raises nothing for an empty view: Render leaves the button non-interactable when the
        // talent is null.
        if (Talent != null && button != null && button.interactable) Selected?.Invoke(Talent);
    }

    public void Render(TalentChoiceData value, int rank, bool selectable, bool requirementsMet)
    {
        Talent = value;
        Rank = rank;
        RequirementsMet = requirementsMet;
        if (title != null) title.text = value != null ? value.label : string.Empty;
        // Shows invested over maximum points; for example, rank 2 with max_rank 5 gives "2 / 5".
        if (description != null) description.text = value != null ? rank + " / " + value.max_rank : string.Empty;

        if (icon != null)
        {
            icon.texture = QuaveZoVisualCatalog.TalentIllustration(value?.key, out var region);
            icon.uvRect = region;
            icon.enabled = icon.texture != null;
            // The icon is greyed only when no points are invested and the requirements are unmet;
            // either condition alone restores full white.
            icon.color = rank > 0 || requirementsMet ? Color.white : new Color(0.68f, 0.68f, 0.68f, 1f);
        }
        if (surface != null) surface.color = Color.clear;
        if (button != null) button.interactable = selectable && value != null;
        // Runs last because it reads the Talent, Rank and RequirementsMet assigned above.
        UpdateEmphasis();
    }

    public void ApplyPresentationSize(float height, bool captions)
    {
        if (icon == null) return;
        showCaption = captions;
        // The medallion side is the smaller of the height minus a caption allowance (46 with
        // captions, 24 without) and the width minus 8, clamped to 24..64. For example, height 100
        // with captions and width 90 gives min(54, 82) = 54; height 200 and width 200 gives 154,
        // which clamps to 64.
        var medallion = Mathf.Clamp(Mathf.Min(height - (captions ? 46f : 24f), ((RectTransform)transform).rect.width - 8f), 24f, 64f);
        // The icon's parent must be a RectTransform, because it is resized as a square medallion.
        var medallionRoot = icon.transform.parent as RectTransform;
        medallionRoot.sizeDelta = new Vector2(medallion, medallion);
        // Puts the centre 4 units plus half a medallion below the anchor; for a 54-unit medallion
        // that is y = -31.
        medallionRoot.anchoredPosition = new Vector2(0f, -4f - medallion * .5f);
        if (rim != null)
        {
            // The rim copies the medallion's size and position so the ring lies exactly over the
            // icon.
            rim.rectTransform.sizeDelta = medallionRoot.sizeDelta;
            rim.rectTransform.anchoredPosition = medallionRoot.anchoredPosition;
        }
        if (title != null)
        {
            title.rectTransform.anchorMin = title.rectTransform.anchorMax = new Vector2(.5f, 1f);
            title.rectTransform.sizeDelta = new Vector2(Mathf.Max(80, ((RectTransform)transform).rect.width), 24f);
            // Places the title 18 units below the medallion's height; for example, a 54-unit
            // medallion gives y = -72.
            title.rectTransform.anchoredPosition = new Vector2(0f, -medallion - 18f);
        }
        // Recomputes emphasis because showCaption may have changed.
        UpdateEmphasis();
    }

    public void ApplyCaptionPresentation()
    {
        if (description == null) return;
        // With the minimum and maximum both at 10, auto-sizing cannot change the size; long
        // captions are narrowed instead through characterWidthAdjustment, which is kept at 10
        // percent or more.
        description.fontSizeMin = description.fontSizeMax = description.fontSize = 10f;
        description.enableAutoSizing = true;
        description.characterWidthAdjustment = Mathf.Max(description.characterWidthAdjustment, 10f);
        description.textWrappingMode = TextWrappingModes.NoWrap;
        var rect = description.rectTransform;
        // Insets the caption by 4 units on each side while keeping its vertical offsets.
        rect.offsetMin = new Vector2(4f, rect.offsetMin.y);
        rect.offsetMax = new Vector2(-4f, rect.offsetMax.y);
    }

    public void SetFocused(bool focused)
    {
        // The parameter writes inspected, not the focused field, so outside inspection and
        // event-system selection stay independent.
        inspected = focused;
        UpdateEmphasis();
    }

    public void OnSelect(BaseEventData data)
    {
        focused = true;
        UpdateEmphasis();
    }

    public void OnDeselect(BaseEventData data)
    {
        focused = false;
        UpdateEmphasis();
    }

    public void OnPointerEnter(PointerEventData data)
    {
        hovered = true;
        UpdateEmphasis();
    }

    public void OnPointerExit(PointerEventData data)
    {
        hovered = false;
        UpdateEmphasis();
    }

    private void UpdateEmphasis()
    {
        var emphasized = inspected || focused || hovered;
        // Passes max_rank 1 when there is no talent, and the rim's own floor of 1 keeps its fill
        // division defined.
        if (rim != null) rim.SetState(TalentTreeGraphic.PathColor(Talent?.specialization), Rank, Talent?.max_rank ?? 1, emphasized, RequirementsMet);
        if (title != null)
        {
            title.gameObject.SetActive(showCaption && emphasized);
            title.color = new Color32(244, 231, 209, 255);
            title.fontStyle = FontStyles.Bold;
        }
        // The caption takes the path colour once a point is invested; until then it stays grey.
        if (description != null) description.color = Rank > 0 ? TalentTreeGraphic.PathColor(Talent?.specialization) : (Color)new Color32(172, 183, 187, 255);
    }
}

/// <summary>A circular rim whose fill communicates invested points and available path colour.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TalentNodeGraphic : MaskableGraphic
{
    /// <summary>
    /// Starts at 1, and SetState never lets it drop below 1, so rank / maximum never divides by
    /// zero.
    /// </summary>
    private int maximum = 1;
    private bool emphasized;
    private bool available;
    private int rank;

    public void SetState(Color accent, int points, int maxRank, bool highlight, bool requirementsMet)
    {
        color = accent;
        rank = points;
        maximum = Mathf.Max(1, maxRank);
        emphasized = highlight;
        available = requirementsMet;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = rectTransform.rect;
        // The rings sit inside half the smaller side of the rect. The base ring is drawn at 0.6
        // alpha when available and 0.3 otherwise.
        var outer = Mathf.Min(rect.width, rect.height) * .5f;
        Ring(mesh, rect.center, outer, 1.25f, new Color(color.r, color.g, color.b, available ? .6f : .3f));
        // Fills an arc of rank / maximum; for example, 2 of 5 gives 0.4, which is CeilToInt(19.2)
        // = 20 of the 48 segments.
        if (rank > 0) Ring(mesh, rect.center, outer, 2.5f, color, Mathf.Clamp01((float)rank / maximum));
        // Emphasis adds two outer rings, 3 and 5 units beyond the rim.
        if (emphasized) Ring(mesh, rect.center, outer + 3f, 1.5f, new Color32(249, 237, 211, 255));
        if (emphasized) Ring(mesh, rect.center, outer + 5f, 1f, color);
    }

    /// <summary>
    /// Splits a full circle into 48 quads that run from the positive x axis counterclockwise, each
    /// filling the band between radius and radius minus thickness. The fraction rounds up to whole
    /// segments, and a fraction of 0 draws nothing.
    /// </summary>
    private static void Ring(VertexHelper mesh, Vector2 center, float radius, float thickness, Color shade, float fraction = 1f)
    {
        for (var step = 0; step < Mathf.CeilToInt(48 * fraction); step++)
        {
            var a = step * Mathf.PI * 2f / 48f;
            var b = (step + 1) * Mathf.PI * 2f / 48f;
            var start = mesh.currentVertCount;
            var outerA = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            var outerB = new Vector2(Mathf.Cos(b), Mathf.Sin(b));
            mesh.AddVert((Vector3)(center + outerA * radius), shade, Vector2.zero);
            mesh.AddVert((Vector3)(center + outerB * radius), shade, Vector2.zero);
            mesh.AddVert((Vector3)(center + outerB * (radius - thickness)), shade, Vector2.zero);
            mesh.AddVert((Vector3)(center + outerA * (radius - thickness)), shade, Vector2.zero);
            mesh.AddTriangle(start, start + 1, start + 2);
            mesh.AddTriangle(start, start + 2, start + 3);
        }
    }
}

/// <summary>Curved connectors linking talent choices row by row.</summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class TalentTreeGraphic : MaskableGraphic
{
    /// <summary>
    /// Holds whatever SetNodes received, including nulls and nodes without a TalentChoiceView.
    /// </summary>
    private readonly System.Collections.Generic.List<RectTransform> nodes = new();

    /// <summary>
    /// Counts every assigned node, not only those that render a choice.
    /// </summary>
    public int ConnectionCount => nodes.Count;
    public void SetNodes(System.Collections.Generic.IEnumerable<RectTransform> value)
    {
        nodes.Clear();
        // Replaces the previous node set rather than adding to it, then marks the mesh for
        // rebuild.
        nodes.AddRange(value);
        SetVerticesDirty();
    }
    /// <summary>Every rendered choice among the assigned nodes.</summary>
    private TalentChoiceView[] Choices => nodes.Where(node => node != null).Select(node => node.GetComponent<TalentChoiceView>()).Where(value => value != null && value.Talent != null).ToArray();
    /// <summary>
    /// Maps a point in rect's local space into this graphic's local space by way of world space.
    /// </summary>
    private Vector2 Point(RectTransform rect, Vector2 position) => rectTransform.InverseTransformPoint(rect.TransformPoint(position));
    /// <summary>
    /// Returns null when the view has no direct child named "Medallion".
    /// </summary>
    private static RectTransform Medallion(TalentChoiceView value) => value.transform.Find("Medallion") as RectTransform;
    /// <summary>Midpoint of the vertical gap separating one row from the next.</summary>
    public Vector2 GatePosition(int row)
    {
        // Rows are compared by Talent.row; the gate for row sits between row - 1 and row.
        var above = Choices.Where(value => value.Talent.row == row - 1).ToArray();
        var below = Choices.Where(value => value.Talent.row == row).ToArray();
        if (above.Length == 0 || below.Length == 0) return Vector2.zero;
        // upper is the lowest bottom edge of the previous row's views, and lower is the highest
        // top edge of this row's medallions. For example, upper -100 and lower -140 give a gate at
        // y = -120.
        var upper = above.Min(value => Point((RectTransform)value.transform, new Vector2(0f, ((RectTransform)value.transform).rect.yMin)).y);
        var lower = below.Max(value => Point(Medallion(value), new Vector2(0f, Medallion(value).rect.yMax)).y);
        return new Vector2(rectTransform.rect.center.x, (upper + lower) * .5f);
    }

    public static Color PathColor(string path)
    {
        switch (path)
        {
            case "tank_thorns": return new Color32(134, 196, 168, 255);
            case "berserker": return new Color32(234, 139, 110, 255);
            case "fire": return new Color32(242, 160, 98, 255);
            case "frost": return new Color32(135, 201, 225, 255);
            case "poison": return new Color32(187, 158, 215, 255);
            // Any other path, including null, falls back to the default green.
            default: return new Color32(161, 201, 174, 255);
        }
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var rect = rectTransform.rect;
        // The root sits 64 units below the top; if a "Membership" child exists, it moves down to 4
        // units below that child's bottom edge when that point is lower.
        var root = new Vector2(rect.center.x, rect.yMax - 64f);
        if (transform.Find("Membership") is RectTransform membership) root.y = Mathf.Min(root.y, Point(membership, new Vector2(0f, membership.rect.yMin)).y - 4f);
        var choices = Choices;
        foreach (var choice in choices)
        {
            var medallion = Medallion(choice);
            if (medallion == null) continue;
            var target = Point(medallion, medallion.rect.center);
            // Row 0 curves start at the root; every other row starts at its own gate.
            var source = choice.Talent.row == 0 ? root : GatePosition(choice.Talent.row);
            // Invested choices use the graphic's colour at full alpha, available ones at 0.55
            // alpha, and locked ones a grey at 0.3 alpha.
            var colour = choice.Rank > 0 ? new Color(color.r, color.g, color.b, 1f) : choice.RequirementsMet ? new Color(color.r, color.g, color.b, .55f) : new Color(.5f, .55f, .58f, .3f);
            // The curve leaves the source 16 units straight down and reaches the target from 18
            // units above, shifted 45% of the horizontal gap toward the source.
            Curve(mesh, source, source + new Vector2(0f, -16f), target + new Vector2((source.x - target.x) * .45f, 18f), target, colour);
            // Every choice below the last row also draws a curve from the centre of its
            // medallion's bottom edge (rect.yMin) down to the next row's gate. If that row has no
            // choices, GatePosition returns Vector2.zero and the curve ends at this graphic's
            // local origin.
            if (choice.Talent.row < choices.Max(value => value.Talent.row))
            {
                var nextGate = GatePosition(choice.Talent.row + 1);
                var childTop = Point(medallion, new Vector2(medallion.rect.center.x, medallion.rect.yMin));
                Curve(mesh, childTop, childTop + new Vector2(0f, -22f), nextGate + new Vector2((childTop.x - nextGate.x) * .5f, 12f), nextGate, colour);
            }
        }
    }

    /// <summary>
    /// Samples the cubic Bezier from a to d, with control points b and c, at 16 even steps of t and
    /// joins the samples with straight quads.
    /// </summary>
    private void Curve(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color shade)
    {
        var previous = a;
        for (var step = 1; step <= 16; step++)
        {
            var t = step / 16f;
            var u = 1f - t;
            var point = u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
            Line(mesh, previous, point, shade);
            previous = point;
        }
    }

    private void Line(VertexHelper mesh, Vector2 from, Vector2 to, Color shade)
    {
        var delta = to - from;
        // Skips segments shorter than about 0.03 units, where the normal could not be normalised
        // usefully.
        if (delta.sqrMagnitude < .001f) return;
        // Offsets the corners 1.1 units each side of the segment, so every line is 2.2 units wide.
        var normal = new Vector2(-delta.y, delta.x).normalized * 1.1f;
        var start = mesh.currentVertCount;
        foreach (var point in new[] { from - normal, from + normal, to + normal, to - normal }) mesh.AddVert((Vector3)point, shade, Vector2.zero);
        mesh.AddTriangle(start, start + 1, start + 2);
        mesh.AddTriangle(start, start + 2, start + 3);
    }
}
