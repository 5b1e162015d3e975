/*
 * Builds the mesh for one combat effect each time Unity UI rebuilds this graphic. A caller first
 * picks a style (often through ForAction) and calls one of the Configure methods to set the phase,
 * the texture sheet and the tint. It then calls SetProgress once per frame. OnPopulateMesh chooses
 * a route: no sheet means hand-built shards and ribbons, a travelling style goes to DrawSpell, and
 * anything else goes to DrawMelee. The spell and melee routes first try ability- or form-specific
 * drawings and fall back to a generic stamp of the sheet cell. Every shape is appended to the same
 * VertexHelper, and later shapes draw over earlier ones.
 */
namespace Expedition.Client.UI;

using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The graphic never receives raycasts (Configure turns them off), and it keeps all its state in
/// the private fields below; OnPopulateMesh reads those fields on every rebuild.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class CombatStrikeGraphic : MaskableGraphic
{
    /// <summary>
    /// Selects which part of the timeline is drawn: Charge and Aura are held effects, Flight is the
    /// moving trail, and Impact is the burst that fades out.
    /// </summary>
    private enum Phase
    {
        Charge,
        Flight,
        Impact,
        Aura
    }

    /// <summary>
    /// Drives the tint, the choice of texture sheet and the choice of sheet cell. Only Fire, Frost
    /// and Arcane count as travelling styles.
    /// </summary>
    public enum Style
    {
        Blunt,
        Blade,
        Fire,
        Frost,
        Arcane,
        Venom,
        Block,
        Steel,
        Crush,
        Brace,
        Veil
    }

    /// <summary>
    /// Dark outline colour for the hand-built shards and the widest ribbon.
    /// </summary>
    private static readonly Color32 Ink = new Color32(43, 30, 45, 255);

    /// <summary>
    /// Pale highlight colour for the inner half of each shard and for the narrowest ribbon.
    /// </summary>
    private static readonly Color32 Light = new Color32(255, 247, 204, 255);

    private Style style;

    private Phase phase;

    /// <summary>
    /// Spell shape that DrawSignature switches on. None and Firebolt make it fall back to the
    /// generic spell drawing.
    /// </summary>
    private SpellForm form;

    /// <summary>
    /// Ability id matched against the literal cases in DrawMartialAura and DrawMartialHit. Null or
    /// an unlisted id falls through to the generic melee stamp.
    /// </summary>
    private string actionId;

    /// <summary>
    /// Sheet sampled by every textured path. When it is null, OnPopulateMesh draws the untextured
    /// shards and ribbons instead.
    /// </summary>
    private Texture2D effectAtlas;

    /// <summary>
    /// Only read by the untextured path, where it raises the spark count from 7 to 11.
    /// </summary>
    private bool critical;

    /// <summary>
    /// Effect timeline, expected in 0..1. The textured paths clamp it; the untextured path in
    /// OnPopulateMesh uses it as given.
    /// </summary>
    private float progress;

    /// <summary>
    /// Gives the renderer the effect sheet once one is loaded, so every UV below indexes into that
    /// sheet. Otherwise the base graphic's texture is used.
    /// </summary>
    public override Texture mainTexture =>
        effectAtlas != null ? effectAtlas : base.mainTexture;

    /// <summary>
    /// Maps ability ids to a style. The ids listed here are explicit melee mappings; every other id
    /// takes the Element that SpellMotion.For returns for it. Matching is exact and case-sensitive,
    /// so a null id also lands in the fallback arm.
    /// </summary>
    public static Style ForAction(string id)
    {
        return id switch
        {
            "warrior_slash" or "warrior_blood_cut" or "warrior_sunder" => Style.Steel,
            "warrior_reckoning" or "warrior_shield_breaker" or "warrior_shield_slam"
                or "warrior_crushing_reprisal" => Style.Crush,
            "warrior_steadfast" or "warrior_fortify" or "warrior_iron_bulwark"
                or "warrior_recklessness" or "warrior_blood_oath" => Style.Brace,
            "rogue_evasion" or "rogue_feint" or "rogue_adrenaline"
                or "rogue_expose_weakness" => Style.Veil,
            "rogue_rupture" or "rogue_distill" or "rogue_toxic_guard"
                or "rogue_venom_strike" => Style.Venom,
            "rogue_backstab" or "rogue_hamstring" or "rogue_quick_strike"
                or "rogue_flurry" => Style.Blade,
            _ => SpellMotion.For(id).Element
        };
    }

    /// <summary>
    /// Travelling styles load the spell sheet and draw through DrawSpell; all other styles use the
    /// melee sheet and DrawMelee.
    /// </summary>
    public static bool Travels(Style value)
    {
        return value is Style.Fire or Style.Frost or Style.Arcane;
    }

    /// <summary>
    /// Public entry point with no spell form and no ability id. As a result it never reaches
    /// DrawSignature or the martial per-ability drawings.
    /// </summary>
    public void Configure(Style value, bool flying, bool isCritical)
    {
        Configure(value, flying, isCritical, SpellForm.None);
    }

    /// <summary>
    /// Resets every field on each call, so a reused graphic carries no state from its previous
    /// effect. The ability parameter defaults to null, which is why ConfigureAura has to set
    /// actionId again afterwards.
    /// </summary>
    internal void Configure(
        Style value,
        bool flying,
        bool isCritical,
        SpellForm shape,
        string ability = null)
    {
        form = shape;
        actionId = ability;
        style = value;
        // Charge and Aura are not chosen here; ConfigureCharge and ConfigureAura overwrite this
        // value after the call returns.
        phase = flying ? Phase.Flight : Phase.Impact;
        // Blunt gets no sheet, which sends OnPopulateMesh down the untextured shard path.
        // Travelling styles take the spell sheet (3 columns by 3 rows) and the rest take the melee
        // sheet (2 columns by 3 rows).
        effectAtlas = value == Style.Blunt
            ? null
            : ClientContent.Load<Texture2D>(
                Travels(value)
                    ? "QuaveZo/Art/SpellEffects"
                    : "QuaveZo/Art/MeleeEffects");
        // The texture answer from mainTexture may have just changed, so the material is flagged
        // for rebuild along with the vertices.
        SetMaterialDirty();
        critical = isCritical;
        raycastTarget = false;
        // Graphic tint multiplies the vertex colours drawn from the sheet. Shard also reads it
        // directly for its coloured half. Styles without an arm here (Blade, Steel, Crush, Brace,
        // Veil, Blunt) share the default tint.
        color = value switch
        {
            Style.Fire => new Color32(255, 113, 37, 255),
            Style.Frost => new Color32(100, 221, 255, 255),
            Style.Arcane => new Color32(192, 131, 255, 255),
            Style.Venom => new Color32(154, 223, 67, 255),
            Style.Block => new Color32(142, 179, 206, 255),
            _ => new Color32(255, 191, 88, 255)
        };
        // Requests a rebuild. The mesh is built later during the canvas update, so the phase
        // overrides made by the callers below still take effect.
        SetVerticesDirty();
    }

    public void ConfigureCharge(Style value)
    {
        ConfigureCharge(value, SpellForm.None);
    }

    /// <summary>
    /// Runs the full reset first and then switches the phase to Charge. The critical flag is always
    /// false for charges.
    /// </summary>
    internal void ConfigureCharge(Style value, SpellForm shape)
    {
        Configure(value, false, false, shape);
        phase = Phase.Charge;
    }

    /// <summary>
    /// Runs the full reset with no id, then restores the id so DrawMartialAura can match it.
    /// </summary>
    internal void ConfigureAura(Style value, SpellForm shape, string ability)
    {
        Configure(value, false, false, shape);
        phase = Phase.Aura;
        actionId = ability;
    }

    /// <summary>
    /// Every call marks the vertices dirty, so the mesh is rebuilt on each progress update,
    /// including repeated updates with the same value.
    /// </summary>
    public void SetProgress(float value)
    {
        progress = value;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // Effect radius is half the smaller rect side. For example, a 200×120 rect gives 60, and
        // every shape below is scaled from that value.
        float radius = Mathf.Min(rectTransform.rect.width, rectTransform.rect.height) * 0.5f;
        // With a sheet loaded the textured paths own the whole mesh. The return keeps the shard
        // drawing below from being added on top.
        if (effectAtlas != null)
        {
            if (Travels(style))
                DrawSpell(mesh, radius);
            else
                DrawMelee(mesh, radius);
            UIVertex vertex = default;
            for (int i = 0; i < mesh.currentVertCount; i++)
            {
                mesh.PopulateUIVertex(ref vertex, i);
                vertex.color = (Color)vertex.color * color;
                mesh.SetUIVertex(vertex, i);
            }
            return;
        }

        float p = progress;
        // Fade holds at 1 until p reaches 0.38, then eases to 0 at p = 1. For example, p = 0.69
        // gives InverseLerp 0.5 and SmoothStep 0.5, so fade is 0.5.
        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, p));
        // The burst shrinks linearly to nothing as p goes to 1. For example, radius 100, p 0.5 and
        // Blade give 100·0.5·0.95 = 47.5.
        float scale = radius * (1f - p) * (style is Style.Blade or Style.Venom ? 0.95f : 0.67f);
        if (style is Style.Blade or Style.Venom)
        {
            // Three stacked ribbons of decreasing width form a dark outline, a tinted body and a
            // pale core. They must be drawn in this order so the narrower ones land on top.
            Ribbon(mesh, scale, 1f, Ink, fade);
            Ribbon(mesh, scale, 0.65f, color, fade);
            Ribbon(mesh, scale, 0.23f, Light, fade);
        }
        else
        {
            // Seven shards spaced 360/7 degrees apart and offset by 17 degrees. Even indices are
            // full length and odd ones 0.68, so indices 6 and 0 sit next to each other as two long
            // shards. Each tail starts slightly behind the centre.
            for (int i = 0; i < 7; i++)
            {
                Vector2 direction = Direction((360f * i / 7f + 17f) * Mathf.Deg2Rad);
                Vector2 outer = direction * (scale * (i % 2 == 0 ? 1f : 0.68f));
                Shard(mesh, -direction * scale * 0.19f, outer, scale * 0.2f, fade);
            }
        }

        int sparks = critical ? 11 : 7;
        for (int i = 0; i < sparks; i++)
        {
            // Stepping by 137.5 degrees per spark scatters the sparks around the circle rather
            // than lining them up in order.
            Vector2 direction = Direction((i * 137.5f + 19f) * Mathf.Deg2Rad);
            // Distance eases out from 0.32·radius. For example, p = 0.5 makes the eased term 0.75,
            // so spark 0 sits at 0.32 + 0.75·0.47 = 0.6725 radius. The i % 3 term staggers the
            // sparks into three reach bands.
            float distance = radius * (0.32f + (1f - (1f - p) * (1f - p)) * (0.47f + 0.11f * (i % 3)));
            // Adds a downward pull that grows with p², so the sparks droop like falling debris.
            Vector2 tip = direction * distance + Vector2.down * radius * p * p * 0.29f;
            // The trail direction bends upward with p, so each spark's tail trails above its tip
            // as it falls. The spark's length and width both shrink to zero at p = 1.
            Vector2 drag = (direction - Vector2.up * p * 0.53f).normalized;
            Shard(mesh, tip - drag * radius * (0.15f + 0.13f * (i % 2)) * (1f - p), tip,
                radius * 0.047f * (1f - p), fade);
        }
    }

    /// <summary>
    /// Draws a held buff from two-column melee-sheet cells, choosing the layout by actionId. It
    /// returns false for unlisted ids so DrawMelee can stamp the generic cell instead. No progress
    /// fade is applied here, so auras stay opaque except where a piece passes its own alpha.
    /// </summary>
    private bool DrawMartialAura(VertexHelper mesh, float radius)
    {
        float p = Mathf.Clamp01(progress);
        switch (actionId)
        {
            case "warrior_fortify":
                Piece(0, 0, 0f, 0.13f * p, 1.3f, 1.22f, -0.22f);
                break;
            case "warrior_iron_bulwark":
                for (int i = -1; i <= 1; i++)
                    Piece(0, 0, i * (0.72f - 0.17f * p), -0.14f * Mathf.Abs(i), 0.69f, 1.14f, i * 0.42f);
                break;
            case "warrior_steadfast":
                Piece(1, 2, 0f, -0.64f, 1.24f, 0.43f, 0f);
                Piece(0, 0, 0f, -0.28f + 0.3f * p, 0.85f, 0.95f, -0.48f);
                break;
            case "warrior_sunder":
                Piece(1, 2, 0f, 0f, 0.91f + p * 0.32f, 0.92f, -0.58f);
                for (int i = -1; i <= 1; i += 2)
                    Piece(0, 2, i * 0.28f * p, 0.38f - 0.63f * p, 0.83f, 0.35f, i * 0.87f);
                break;
            case "warrior_blood_oath":
            {
                // sin² over one full cycle gives two swells, at p = 0.25 and p = 0.75, reaching
                // 0.94 radius. The size drops back to 0.68 at p = 0, 0.5 and 1.
                float pulse = 0.68f + 0.26f * Mathf.Pow(Mathf.Sin(p * Mathf.PI * 2f), 2f);
                Piece(0, 0, 0f, 0f, pulse, pulse, p * 0.25f);
                Piece(0, 2, 0f, 0f, 0.5f, 0.42f, 1.82f);
                break;
            }
            case "warrior_recklessness":
                for (int i = -1; i <= 1; i++)
                    Piece(0, 2, i * 0.48f * p, 0.55f * p, 0.94f, 0.46f, 0.72f - i * 0.53f);
                break;
            case "rogue_evasion":
                // Three afterimages trail to the left and fade by index, with alpha 1, 0.8 and
                // 0.6.
                for (int i = 0; i < 3; i++)
                    Piece(1, 0, -0.21f - i * 0.39f * p, 0.36f * p - i * 0.14f, 0.91f - i * 0.16f,
                        0.59f - i * 0.08f, 0.48f, 1f - i * 0.2f);
                break;
            case "rogue_feint":
                Piece(0, 1, 0.65f - 1.18f * p, 0.14f, 1.11f, 0.32f, 0.13f + p * 0.35f);
                Piece(1, 0, 0.76f * p, -0.12f, 0.76f, 0.47f, -0.32f, 0.77f);
                break;
            case "rogue_expose_weakness":
                for (int i = -1; i <= 1; i += 2)
                    Piece(0, 1, i * (0.56f - 0.42f * p), 0f, 0.83f, 0.46f, i * 0.92f);
                break;
            case "rogue_adrenaline":
                for (int i = 0; i < 3; i++)
                    Piece(1, 0, (i - 1) * 0.4f, -0.52f + p * (0.79f + i * 0.15f), 0.77f, 0.33f, 1.08f);
                break;
            case "rogue_toxic_guard":
                for (int i = 0; i < 3; i++)
                {
                    // An angle step of 2.094 places the three pieces a third of a turn apart. The
                    // pieces then orbit together as p advances.
                    float orbit = p * 2.1f + i * 2.094f;
                    Piece(1, 1, 0.67f * Mathf.Cos(orbit), 0.68f * Mathf.Sin(orbit), 0.77f, 0.4f, orbit + 1.25f);
                }
                break;
            case "rogue_distill":
                for (int i = -1; i <= 1; i++)
                    Piece(1, 1, i * 0.42f, 0.32f - (1.04f - 0.17f * Mathf.Abs(i)) * p,
                        0.71f - 0.13f * Mathf.Abs(i), 0.43f, -1.95f + i * 0.13f);
                break;
            default:
                return false;
        }

        return true;

        // Converts unit offsets and sizes into pixels by multiplying by radius, and always samples
        // a two-column sheet.
        void Piece(int column, int row, float x, float y, float width, float height, float tilt, float alpha = 1f)
        {
            Stamp(mesh, column, row, radius * new Vector2(x, y), radius * new Vector2(width, height), tilt, alpha, 2);
        }
    }

    /// <summary>
    /// Per-ability melee hit drawings on the two-column sheet. Every piece shares one fade that
    /// starts at p = 0.3. Unlisted ids return false so the generic stamp is used.
    /// </summary>
    private bool DrawMartialHit(VertexHelper mesh, float radius)
    {
        float p = Mathf.Clamp01(progress);
        // Ease-out curve: fast at first, then settling. p = 0.5 gives 0.75.
        float eased = 1f - (1f - p) * (1f - p);
        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 1f, p));
        // Pieces given this tint multiply the sheet colour by it, so white areas of the sheet come
        // out red.
        Color blood = new Color(1f, 0.34f, 0.32f);
        switch (actionId)
        {
            case "warrior_slash":
                Piece(0, 2, 0.28f * eased, 0.24f - 0.55f * eased, 1.28f, 0.68f, -0.55f - 0.6f * p);
                break;
            case "warrior_blood_cut":
                Piece(0, 2, 0.18f, -0.12f, 1.18f, 0.57f, -0.55f, 1f, blood);
                for (int i = 0; i < 3; i++)
                    Piece(0, 1, -0.4f + 0.27f * i, -0.14f - (0.38f + 0.2f * i) * p * p, 0.28f, 0.16f,
                        -1.35f, 0.9f, blood);
                break;
            case "warrior_shield_breaker":
                Piece(1, 2, 0f, 0f, 0.8f, 0.8f, 0f);
                // Two halves fly apart in opposite directions (i = −1 and 1), spin outward, and
                // drop as p² grows.
                for (int i = -1; i <= 1; i += 2)
                    Piece(0, 0, i * (0.2f + 0.78f * eased), -0.33f * p * p, 0.46f, 0.88f, i * (0.48f + p));
                break;
            case "warrior_reckoning":
                Piece(0, 2, 0f, 0.58f - eased, 1.6f - 0.5f * p, 0.42f, -1.78f);
                Piece(1, 2, 0f, -0.38f, 0.63f + eased, 0.39f + 0.28f * eased, 0f, eased);
                break;
            case "warrior_shield_slam":
                Piece(0, 0, 0.4f * eased, 0f, 0.52f, 1.14f, -0.18f);
                Piece(1, 2, 0.55f * eased, 0f, 0.56f + eased, 0.84f, 0f);
                break;
            case "warrior_crushing_reprisal":
                for (int i = -1; i <= 1; i++)
                    Piece(1, 2, i * 0.58f * eased, (0.83f - 0.28f * Mathf.Abs(i)) * eased,
                        0.49f + 0.25f * eased, 0.86f, i * -0.65f);
                break;
            case "rogue_quick_strike":
                Piece(0, 1, 0.44f * eased, 0.12f * eased, 1.22f, 0.42f, -0.16f);
                break;
            case "rogue_backstab":
                Piece(1, 0, -0.55f * eased, 0.22f * eased, 1.03f, 0.69f, -0.23f, 0.82f);
                Piece(0, 1, 0.18f, 0f, 1.26f - 0.54f * p, 0.38f, 0.31f);
                break;
            case "rogue_rupture":
                for (int i = -1; i <= 1; i += 2)
                    Piece(0, 1, i * 0.32f * eased, -0.27f * eased, 1.16f, 0.56f, i * (0.61f + 0.4f * eased),
                        1f, blood);
                break;
            case "rogue_venom_strike":
                Piece(1, 1, 0.21f * eased, 0f, 1.06f, 0.65f, 0.1f);
                for (int i = 0; i < 3; i++)
                    Piece(1, 1, (0.28f + i * 0.28f) * eased, (0.4f - i * 0.24f) * eased - 0.68f * p * p,
                        0.29f - 0.1f * p, 0.23f, -0.25f - p);
                break;
            case "rogue_flurry":
                for (int i = 0; i < 3; i++)
                {
                    // Each of the three slashes is shown only while its step is in [0, 1). This
                    // gives staggered windows: slash 0 for p in 0–0.417, slash 1 for 0.233–0.65,
                    // slash 2 for 0.467–0.883. Each fades to 0.3 opacity within its window.
                    float step = p * 2.4f - i * 0.56f;
                    if (step >= 0f && step < 1f)
                        Piece(0, 1, (i - 1) * 0.32f + 0.38f * step, 0.27f - i * 0.24f, 1.2f, 0.4f,
                            i == 1 ? -0.78f : 0.52f, 1f - step * 0.7f);
                }
                break;
            case "rogue_hamstring":
                Piece(0, 1, -0.5f + eased, -0.18f + 0.2f * p * p, 1.51f, 0.41f, -0.41f + 0.62f * p);
                break;
            default:
                return false;
        }

        return true;

        // Every piece is multiplied by the shared fade. A tint replaces the default white vertex
        // colour for that piece.
        void Piece(int column, int row, float x, float y, float w, float h, float angle, float opacity = 1f,
            Color? tint = null)
        {
            Stamp(mesh, column, row, radius * new Vector2(x, y), radius * new Vector2(w, h), angle,
                fade * opacity, 2, tint);
        }
    }

    /// <summary>
    /// Draws a form-specific spell effect from the three-column spell sheet, in the row chosen by
    /// DrawSpell. Returns false for None, Firebolt and unlisted forms. It adds no vertices before
    /// returning false, so DrawSpell starts from an empty mesh.
    /// </summary>
    private bool DrawSignature(VertexHelper mesh, float radius, int row, float t)
    {
        if (form == SpellForm.None || form == SpellForm.Firebolt) return false;
        bool charging = phase == Phase.Charge;
        bool flying = phase == Phase.Flight;
        // Charging and flying shapes stay fully opaque. Only the impact fades, starting at t =
        // 0.31.
        float fade = charging || flying
            ? 1f
            : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.31f, 1f, t));
        float eased = 1f - (1f - t) * (1f - t);
        switch (form)
        {
            case SpellForm.IceLance:
                if (charging)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // Three shards converge from 0.92 to 0.3 radius while charging. Each is
                        // turned half a revolution so it points back toward the centre.
                        float spin = i * 2.094f + 0.35f;
                        Vector2 offset = Direction(spin) * (0.92f - 0.62f * t);
                        Piece(1, offset.x, offset.y, 0.51f, 0.24f, spin + Mathf.PI);
                    }

                    Piece(0, 0f, 0f, 0.5f, 0.58f);
                }
                else if (flying)
                {
                    Piece(1, -0.88f, 0f, 1.74f, 0.77f);
                    Piece(1, -1.46f, 0.15f + 0.1f * t, 0.48f, 0.19f, -0.1f, 0.8f);
                    Piece(1, -1.72f, -0.13f - 0.12f * t, 0.34f, 0.17f, 0.16f, 0.7f);
                }
                else
                {
                    Piece(2, 0f, 0f, 0.68f + 0.36f * eased, 0.83f, 0.12f);
                    for (int i = -2; i <= 2; i++)
                    {
                        float spin = i * 0.44f;
                        Vector2 offset = Direction(spin) * (0.1f + (0.95f - 0.08f * Mathf.Abs(i)) * eased);
                        Piece(1, offset.x, offset.y - 0.15f * t * t, 0.42f, 0.22f, spin);
                    }
                }
                break;
            case SpellForm.ArcaneBlast:
            {
                // Wobble frequency 14 rad per unit of t gives a little over two shimmer cycles
                // over the whole effect.
                float wobble = Mathf.Sin(t * 14f);
                // The nested conditional picks a size per phase: it shrinks while charging,
                // jitters in flight, and expands to about 1.48 radius on impact.
                float size = charging ? 1.06f - 0.38f * t : flying ? 0.86f + 0.06f * wobble : 0.43f + 1.05f * eased;
                Band(size, size * (flying ? 0.46f : 0.72f), 0.58f + 0.25f * t, t * 2f, 6.22f, 0.054f);
                if (flying || charging)
                    Band(size, size * 0.38f, -1.02f + 0.24f * t, -t * 3f, 5.96f, 0.043f);
                else
                    Piece(2, 0f, 0f, 0.5f + 0.88f * eased, 0.5f + 0.88f * eased, -0.2f * t);
                float core = flying ? 0.87f + 0.05f * wobble : charging ? 0.58f + 0.32f * t : 0.84f * (1f - t);
                Piece(0, 0f, 0f, core, core, -0.65f * t);
                break;
            }
            case SpellForm.CinderLance:
                if (charging)
                {
                    Piece(0, 0f, 0f, 0.63f, 1.06f, -0.2f);
                }
                else if (flying)
                {
                    // Three embers trail behind the lance at growing distances, each on its own
                    // sine phase, and get smaller the further back they sit.
                    for (int i = 1; i <= 3; i++)
                        Piece(0, -0.59f - i * 0.39f, 0.16f * Mathf.Sin(t * 12f + i * 2), 0.29f - i * 0.045f,
                            0.17f, t + i, 0.86f);
                    Piece(1, -0.88f, 0f, 1.86f, 0.54f);
                }
                else
                {
                    Piece(2, 0.32f * eased, 0f, 0.94f + 0.54f * eased, 0.6f + 0.22f * t);
                    Piece(1, 0.78f * eased, 0.09f * t, 0.54f, 0.21f, 0.1f);
                }
                break;
            case SpellForm.Pyroclasm:
                if (charging || flying)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        Vector2 orbit = Direction(t * 5f + i * 2.094f) * 0.66f;
                        Piece(0, orbit.x, orbit.y, 0.44f, 0.34f, t + i, 0.93f);
                    }

                    Piece(0, 0f, 0f, 1.04f, 1.04f, -t * 2.3f);
                }
                else
                {
                    Band(0.36f + 1.52f * eased, 0.13f + 0.3f * eased, 0f, 0.1f, 6.26f, 0.057f);
                    for (int i = -2; i <= 2; i++)
                    {
                        float spreadX = i * (0.25f + 0.33f * eased);
                        float riseY = (0.18f + 0.34f * (1f - Mathf.Abs(i) / 3f)) * eased;
                        // Even indices use column 2 and odd ones column 0. In C#, −1 % 2 is −1, so
                        // i = −1 and i = 1 both take column 0.
                        Piece(i % 2 == 0 ? 2 : 0, spreadX, riseY, 0.54f + 0.22f * eased, 0.44f + 0.65f * eased,
                            i * 0.22f);
                    }

                    Piece(0, 0f, 0.08f, 0.71f * (1f - t) + 0.18f, 0.58f * (1f - t) + 0.1f);
                }
                break;
            case SpellForm.Shatter:
                if (charging || flying)
                {
                    // While charging, the three shards close in toward each other. In flight the
                    // spread rises and falls once over t.
                    float spread = charging ? 0.64f - 0.35f * t : 0.19f + 0.65f * Mathf.Sin(t * Mathf.PI);
                    for (int i = -1; i <= 1; i++)
                        Piece(1, -0.56f - 0.2f * Mathf.Abs(i), i * spread, 1.02f, 0.46f,
                            i * 0.23f * Mathf.Cos(t * Mathf.PI));
                }
                else
                {
                    Piece(2, 0f, 0f, 0.68f, 0.68f);
                    for (int i = 0; i < 7; i++)
                    {
                        float spin = i * 0.898f + 0.24f;
                        Vector2 offset = Direction(spin) * (0.23f + (0.67f + 0.15f * (i % 2)) * eased);
                        Piece(1, offset.x, offset.y - 0.21f * t * t, 0.52f, 0.28f, spin + t * 0.29f);
                    }
                }
                break;
            case SpellForm.DeepChill:
                for (int i = 0; i < 4; i++)
                {
                    // In flight the four pieces trail behind in a line. Otherwise they sit
                    // centred, 0.43 radius apart.
                    float offsetX = flying ? -i * 0.39f : (i - 1.5f) * 0.43f;
                    float offsetY = 0.18f * Mathf.Sin(i * 2 + t * 6f) - (charging || flying ? 0f : 0.18f * t);
                    Piece(2, offsetX, offsetY, 0.57f + 0.22f * eased, 0.34f + 0.07f * (i % 2),
                        0.16f * Mathf.Sin(i + t * 4f), 0.81f);
                }
                break;
            case SpellForm.Kindle:
                for (int i = -1; i <= 1; i++)
                {
                    // Repeat wraps each flame's rise back to 0, and the three offsets start them
                    // at 0, 0.29 and 0.58. Opacity follows sin(rise·π), so each flame fades in and
                    // out on every loop.
                    float rise = Mathf.Repeat(t + (i + 1) * 0.29f, 1f);
                    Piece(1, i * 0.38f, -0.53f + rise * 1.08f, 0.62f - rise * 0.16f, 0.3f,
                        1.39f + 0.15f * Mathf.Sin(i + t * 5f), Mathf.Sin(rise * Mathf.PI));
                }

                Piece(0, 0f, -0.28f, 0.48f, 0.48f);
                break;
            case SpellForm.FlameWard:
                for (int sideIndex = -1; sideIndex <= 1; sideIndex += 2)
                {
                    // Two arcs of four pieces start half a turn apart and circle together. Opacity
                    // increases along each arc toward its leading piece.
                    float begin = t * 1.64f + (sideIndex < 0 ? Mathf.PI : 0f);
                    for (int i = 0; i < 4; i++)
                    {
                        float spin = begin + i * 0.37f;
                        Vector2 offset = Direction(spin) * (0.73f + 0.12f * eased);
                        Piece(1, offset.x, offset.y, 0.5f, 0.3f, spin + Mathf.PI * 0.5f, 0.55f + i * 0.14f);
                    }
                }
                break;
            case SpellForm.FrostWard:
                for (int i = -2; i <= 2; i++)
                    Piece(1, i * 0.32f, -0.04f - 0.12f * Mathf.Abs(i) + 0.18f * eased,
                        0.89f - 0.09f * Mathf.Abs(i), 0.46f, 1.57f - i * 0.31f);
                break;
            case SpellForm.ArcaneWard:
            {
                float size = 0.71f + 0.17f * eased;
                // Two ellipses tilted in opposite directions and rotating in opposite directions,
                // with a small piece at each pole.
                Band(size * 0.68f, size * 1.23f, 0.31f, 0.2f + t, 6.26f, 0.062f);
                Band(size * 0.68f, size * 1.23f, -0.31f, 2.8f - t, 6.26f, 0.062f);
                for (int i = -1; i <= 1; i += 2)
                    Piece(0, 0f, i * size * 1.13f, 0.28f, 0.28f, t);
                break;
            }
            case SpellForm.Hex:
                if (flying)
                {
                    // Two hooks curve back from the head, one mirrored on each side, and swing in
                    // opposite directions.
                    float sway = 0.18f * Mathf.Sin(12f * t);
                    for (int i = -1; i <= 1; i += 2)
                        HexHook(mesh, radius, new Vector2(0.42f, 0f), new Vector2(-0.42f, i * (1.46f + sway)),
                            new Vector2(-1.48f, i * (0.12f - sway)), 0.33f, fade);
                    Piece(1, 0.14f, 0f, 0.66f, 0.29f);
                }
                else
                {
                    // Three hooks spaced a third of a turn apart reach outward and twist while
                    // charging. On impact they pull back and counter-rotate.
                    float reach = charging ? 0.43f + 0.66f * t : 1.28f - 0.54f * eased;
                    for (int i = 0; i < 3; i++)
                    {
                        Vector2 direction = Direction(1.57f + i * 2.094f + (charging ? 0.54f * t : -0.32f * eased));
                        Vector2 side = Vector2.Perpendicular(direction);
                        HexHook(mesh, radius, direction * reach, direction * reach + side * 0.91f,
                            direction * 0.14f + side * 0.18f, 0.34f, fade);
                    }

                    Piece(0, 0f, 0f, 0.26f + 0.08f * t, 0.25f, -t);
                }
                break;
            default:
                return false;
        }

        return true;

        // Places a cell from the fixed row, scales it by radius, and applies the shared fade.
        void Piece(int column, float x, float y, float w, float h, float angle = 0f, float opacity = 1f)
        {
            Stamp(mesh, column, row, new Vector2(x, y) * radius, new Vector2(w, h) * radius, angle,
                opacity * fade, 3);
        }

        void Band(float width, float height, float tilt, float start, float sweep, float weight)
        {
            OrbitBand(mesh, row, radius, width, height, tilt, start, sweep, weight, fade);
        }
    }

    /// <summary>
    /// Builds a tapered curved strip along a quadratic Bézier curve. The near and far lerps are the
    /// two steps of de Casteljau's construction, and far − near gives the tangent used for the
    /// strip's sides. Half-width is width·radius·(1 − t²), so the strip narrows to a point at the
    /// tip. UVs sample a fixed band inside column 1, row 0 of a three-column sheet, whatever the
    /// caller's row.
    /// </summary>
    private static void HexHook(
        VertexHelper mesh,
        float radius,
        Vector2 start,
        Vector2 control,
        Vector2 tip,
        float width,
        float opacity)
    {
        const int segments = 12;
        int first = mesh.currentVertCount;
        Color tint = new Color(1f, 1f, 1f, opacity);
        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            Vector2 near = Vector2.Lerp(start, control, t);
            Vector2 far = Vector2.Lerp(control, tip, t);
            Vector2 point = Vector2.Lerp(near, far, t) * radius;
            Vector2 side = Vector2.Perpendicular(far - near).normalized * (radius * width * (1f - t * t));
            float u = Mathf.Lerp(0.39f, 0.62f, t);
            mesh.AddVert(point - side, tint, new Vector2(u, 0.07f));
            mesh.AddVert(point + side, tint, new Vector2(u, 0.26f));
            if (i > 0)
            {
                // Vertices come in pairs, one per side of the strip. Each new pair forms two
                // triangles with the previous pair, and the offset from first keeps indices
                // correct when other shapes were added earlier.
                int index = first + i * 2;
                mesh.AddTriangle(index - 2, index - 1, index + 1);
                mesh.AddTriangle(index - 2, index + 1, index);
            }
        }
    }

    /// <summary>
    /// Builds an elliptical band with semi-axes width and height (in radius units), rotated by tilt
    /// and swept from start through sweep radians.
    /// </summary>
    private static void OrbitBand(
        VertexHelper mesh,
        int row,
        float radius,
        float width,
        float height,
        float tilt,
        float start,
        float sweep,
        float weight,
        float alpha)
    {
        const int segments = 30;
        Vector2 axisX = Direction(tilt);
        Vector2 axisY = Vector2.Perpendicular(axisX);
        int first = mesh.currentVertCount;
        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            Vector2 around = Direction(start + t * sweep);
            Vector2 point = radius * (axisX * (around.x * width) + axisY * (around.y * height));
            // Offsets along the ellipse's gradient rather than its radius, so the thickness stays
            // even on flattened ellipses.
            Vector2 normal = (axisX * (around.x / width) + axisY * (around.y / height)).normalized;
            // A sweep above 6.2 is treated as a closed ring and left untapered. Shorter arcs fade
            // in and out at both ends: taper reaches 1 once sin(tπ) is at least 1/3, roughly for t
            // between 0.11 and 0.89.
            float taper = sweep > 6.2f ? 1f : Mathf.Clamp01(Mathf.Sin(t * Mathf.PI) * 3f);
            Vector2 side = normal * (radius * weight * taper);
            Color tint = new Color(1f, 1f, 1f, alpha * taper);
            // Samples a small circle around the centre of column 0 in the given row. The ±0.023 V
            // offset gives the band a sliver of texture across its width.
            Vector2 uv = new Vector2(0.5f + 0.14f * around.x, row + 0.5f + 0.14f * around.y) / 3f;
            mesh.AddVert(point - side, tint, uv - Vector2.up * 0.023f);
            mesh.AddVert(point + side, tint, uv + Vector2.up * 0.023f);
            if (i > 0)
            {
                int index = first + i * 2;
                mesh.AddTriangle(index - 2, index - 1, index + 1);
                mesh.AddTriangle(index - 2, index + 1, index);
            }
        }
    }

    private void DrawMelee(VertexHelper mesh, float radius)
    {
        // Per-ability drawings take priority. Block never uses the hit layouts, and any id they
        // don't list falls through to the single generic stamp below.
        if (phase == Phase.Aura && DrawMartialAura(mesh, radius)) return;
        if (phase == Phase.Impact && style != Style.Block && DrawMartialHit(mesh, radius)) return;
        (int column, int row) = style switch
        {
            Style.Steel => (0, 2),
            Style.Crush => (1, 2),
            Style.Blade => (0, 1),
            Style.Venom => (1, 1),
            Style.Veil => (1, 0),
            _ => (0, 0)
        };
        // The generic stamp grows from 0.85 to 1.44 radius. For example, p = 0.5 gives eased 0.75,
        // so the half-size is 1.2925·radius, with a slight rotation that is larger for Blade and
        // Venom.
        float p = Mathf.Clamp01(progress);
        float eased = 1f - (1f - p) * (1f - p);
        float opacity = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1f, p));
        float angle = (style is Style.Blade or Style.Venom ? 0.34f : 0.09f) * eased;
        Layer(mesh, column, row, Vector2.zero, radius * (0.85f + 0.59f * eased), angle, opacity, 2);
    }

    private void DrawSpell(VertexHelper mesh, float radius)
    {
        // Row per element: Fire 2, Frost 1, and everything else (Arcane) 0.
        int row = style == Style.Fire ? 2 : style == Style.Frost ? 1 : 0;
        float p = Mathf.Clamp01(progress);
        if (DrawSignature(mesh, radius, row, p)) return;
        if (phase == Phase.Flight)
        {
            // Builds a trail of 11 vertex pairs. This path uses raw indices i·2, which relies on
            // the mesh being empty here.
            const int slices = 10;
            for (int i = 0; i <= slices; i++)
            {
                float u = i / (float)slices;
                // Sway fades out from the left end (u = 0) to u = 0.72. From there to the right
                // end the head holds steady, and Frost sways less than the other elements.
                float sway = Mathf.Max(0f, 1f - u / 0.72f);
                float wave = Mathf.Sin(p * 13f - u * 8f) * sway * sway * radius *
                    (style == Style.Frost ? 0.08f : 0.24f);
                // x runs from −2.016·radius to 0.784·radius, so most of the trail extends behind
                // the origin.
                float x = (u - 0.72f) * radius * 2.8f;
                float width = radius * 1.4f * (1f + sway * 0.13f * Mathf.Sin(p * 17f + u * 7f));
                // U spans columns 1 and 2 of the row along the trail's length, and V covers that
                // row's full height.
                mesh.AddVert(new Vector2(x, wave - width), Color.white,
                    new Vector2((1f + u) / 3f, row / 3f));
                mesh.AddVert(new Vector2(x, wave + width), Color.white,
                    new Vector2((1f + u) / 3f, (row + 1) / 3f));
                if (i > 0)
                {
                    int index = i * 2;
                    mesh.AddTriangle(index - 2, index - 1, index + 1);
                    mesh.AddTriangle(index - 2, index + 1, index);
                }
            }

            return;
        }
        // Held effects stamp column 0 at full opacity, pulsing by ±6.5% and slowly rotating.
        if (phase is Phase.Charge or Phase.Aura)
        {
            Layer(mesh, 0, row, Vector2.zero,
                radius * (1f + 0.065f * Mathf.Sin(p * 11f)), p * 0.46f, 1f);
            return;
        }
        float eased = 1f - (1f - p) * (1f - p);
        // Impact draws two layers: a column 2 bloom grows to 1.53 radius and fades from p = 0.25,
        // while a column 0 core shrinks and disappears by p = 1/2.8 ≈ 0.357.
        float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, p));
        Layer(mesh, 2, row, Vector2.zero, radius * (0.72f + 0.81f * eased), p * 0.18f, fade);
        Layer(mesh, 0, row, Vector2.zero, radius * (0.32f - 0.2f * p), -p * 0.8f,
            Mathf.Max(0f, 1f - p * 2.8f));
    }

    /// <summary>
    /// Square convenience form of Stamp, using r as both half-sizes.
    /// </summary>
    private static void Layer(
        VertexHelper mesh,
        int column,
        int row,
        Vector2 center,
        float r,
        float angle,
        float alpha,
        int columns = 3)
    {
        Stamp(mesh, column, row, center, Vector2.one * r, angle, alpha, columns);
    }

    /// <summary>
    /// Appends one rotated quad mapped to a single sheet cell. The cell is 1/columns wide and a
    /// third of the sheet tall, starting at (column/columns, row/3). The vertex tint defaults to
    /// white, and its alpha is multiplied by alpha.
    /// </summary>
    private static void Stamp(
        VertexHelper mesh,
        int column,
        int row,
        Vector2 center,
        Vector2 halfSize,
        float angle,
        float alpha,
        int columns = 3,
        Color? ink = null)
    {
        Vector2 direction = Direction(angle);
        Vector2 axisX = direction * halfSize.x;
        Vector2 axisY = Vector2.Perpendicular(direction) * halfSize.y;
        Color tint = ink ?? Color.white;
        tint.a *= alpha;
        const float rows = 3f;
        float u = 1f / columns;
        float x = column * u;
        float y = row * (1f / rows);
        // Indices start from the current vertex count so the quad can follow any earlier geometry.
        int index = mesh.currentVertCount;
        mesh.AddVert(center - axisX - axisY, tint, new Vector2(x, y));
        mesh.AddVert(center - axisX + axisY, tint, new Vector2(x, y + (1f / rows)));
        mesh.AddVert(center + axisX + axisY, tint, new Vector2(x + u, y + (1f / rows)));
        mesh.AddVert(center + axisX - axisY, tint, new Vector2(x + u, y));
        mesh.AddTriangle(index, index + 1, index + 2);
        mesh.AddTriangle(index, index + 2, index + 3);
    }

    /// <summary>
    /// Draws a lens-shaped ribbon along a bowed diagonal. The offset along a fixed direction scales
    /// with sin(πt), so both ends come to points. The first iteration only records the edge points,
    /// and each later step fills the gap to the previous pair with two triangles.
    /// </summary>
    private static void Ribbon(VertexHelper mesh, float r, float width, Color tint, float alpha)
    {
        const int segments = 12;
        Vector2 left = default;
        Vector2 right = default;
        for (int i = 0; i <= segments; i++)
        {
            float t = i / (float)segments;
            Vector2 c = new Vector2(
                Mathf.Lerp(-0.85f, 0.83f, t),
                Mathf.Lerp(-0.8f, 0.82f, t) + 0.36f * Mathf.Sin(Mathf.PI * t)) * r;
            Vector2 n = new Vector2(-0.45f, 0.7f) * (Mathf.Sin(Mathf.PI * t) * width * 0.24f * r);
            Vector2 a = c + n;
            Vector2 b = c - n;
            if (i > 0)
            {
                Triangle(mesh, left, a, right, tint, alpha);
                Triangle(mesh, a, b, right, tint, alpha);
            }

            left = a;
            right = b;
        }
    }

    /// <summary>
    /// Builds a kite whose widest point sits 62% of the way to the tip. An Ink outline is drawn
    /// first, then a slightly inset core split into a tinted half and a Light half. The method
    /// reads the instance color, so it cannot be static.
    /// </summary>
    private void Shard(VertexHelper mesh, Vector2 tail, Vector2 tip, float width, float alpha)
    {
        Vector2 axis = tip - tail;
        Vector2 side = Vector2.Perpendicular(axis).normalized * width;
        Vector2 waist = tail + axis * 0.62f;
        Triangle(mesh, tail, waist + side, tip, Ink, alpha);
        Triangle(mesh, tail, tip, waist - side, Ink, alpha);
        Vector2 innerTail = tail + axis * 0.1f;
        Vector2 innerTip = tip - axis * 0.065f;
        Triangle(mesh, innerTail, waist + side * 0.72f, innerTip, color, alpha);
        Triangle(mesh, innerTail, innerTip, waist - side * 0.7f, Light, alpha);
    }

    private static Vector2 Direction(float radians)
    {
        return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
    }

    private static void Triangle(
        VertexHelper mesh,
        Vector2 a,
        Vector2 b,
        Vector2 c,
        Color tint,
        float alpha)
    {
        // Each triangle gets three fresh vertices with zero UVs, so it samples a single texel of
        // the current texture and is never indexed or shared.
        tint.a *= alpha;
        int index = mesh.currentVertCount;
        mesh.AddVert(a, tint, Vector2.zero);
        mesh.AddVert(b, tint, Vector2.zero);
        mesh.AddVert(c, tint, Vector2.zero);
        mesh.AddTriangle(index, index + 1, index + 2);
    }
}
