/*
 * Reshapes and animates UI art for the game's combat and book screens. Two mesh effects rebuild a
 * RawImage's quad as a grid that follows a pose: HeldWristMesh is bound per hand and then turned
 * every frame, and ShearJawMesh is bound once and then given an angle. Each effect marks its
 * vertices dirty only when its pose changes, and Unity then calls ModifyMesh to rebuild the grid.
 * MartialAttackMotion, MeleeStroke and SpellMotion are fixed lookup tables keyed by id strings,
 * and SpellMotion also computes a point on a flight path. TomePageGraphic is attached once and
 * then driven by SetTurn, while ZoneAmbiencePlayer is pointed at a zone key and fades its two
 * looping voices in Update.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    // Bends the drawn arm art so each hand follows the weapon it holds. Each
    // wrist is driven by the grip bound on that side, and the skin around the
    // palm is dragged along with a smooth falloff.
    [DisallowMultipleComponent]
    public sealed class HeldWristMesh : BaseMeshEffect
    {
        /// <summary>
        /// Bound, turned and skinned points all use this 640 by 1024 art space, so distances such
        /// as the 168-unit skin radius are art pixels, whatever size the image is drawn at.
        /// </summary>
        private const float ArtWidth = 640f;
        private const float ArtHeight = 1024f;
        /// <summary>
        /// The bent mesh is a 48 by 32 cell grid, which gives 49 times 33, or 1617, vertices and
        /// 3072 triangles.
        /// </summary>
        private const int Rows = 48;
        private const int Columns = 32;

        private struct Joint
        {
            /// <summary>
            /// Palm and wrist are stored with y measured up from the bottom of the art, flipped
            /// from the top-down values passed to BindHand.
            /// </summary>
            public Vector2 palm;
            public Vector2 wrist;
            /// <summary>
            /// Set by SetPose, along with angle and the cached sine and cosine that RotateDelta
            /// reads, so SetPose must run before Skin or GripTravel give meaningful results.
            /// </summary>
            public Vector2 travel;
            public bool separateGlove;
            public float angle;
            public float sine;
            public float cosine;

            public bool Moving
            {
                // A freshly bound joint has angle 0 and zero travel, so it reads as still until it
                // is first turned to a nonzero pose.
                get { return angle != 0f || travel != Vector2.zero; }
            }

            public void SetPose(float weaponAngle, float extension)
            {
                // This squashes the weapon angle into a softened wrist angle that approaches 8
                // degrees but never reaches it. For example, a weapon angle of 22 gives 176 /
                // 31.1, about 5.7, and 90 gives about 7.8.
                angle = 8f * weaponAngle / Mathf.Sqrt(484f + weaponAngle * weaponAngle);
                sine = Mathf.Sin(angle * Mathf.Deg2Rad);
                cosine = Mathf.Cos(angle * Mathf.Deg2Rad);
                // Reach is how far the palm moves when rotated about the wrist, plus a rightward
                // push of 0.2 per unit of extension.
                Vector2 reach = RotateDelta(palm - wrist) + Vector2.right * (0.2f * extension);
                // The scale 6 / sqrt(36 + r²) keeps travel below 6 art units: a reach of length 8
                // is scaled by 0.6 to 4.8.
                travel = reach * (6f / Mathf.Sqrt(36f + reach.sqrMagnitude));
            }

            // When the glove is a separate image, its socket follows the
            // weapon's full turn about the wrist.
            public Vector2 GripTravel(float weaponAngle)
            {
                // For an attached glove this equals Skin(palm), because the palm has full
                // influence and a zero offset from itself.
                if (!separateGlove) return travel;
                Vector2 offset = palm - wrist;
                Vector2 rotated = (Vector2)(Quaternion.Euler(0f, 0f, weaponAngle) * offset);
                // For a separate glove, the result starts from where the skin carries the wrist,
                // then adds the palm offset turned by the full weapon angle about the wrist, minus
                // the unturned offset, so it is a displacement rather than a position.
                return Skin(wrist) + rotated - offset;
            }

            private Vector2 RotateDelta(Vector2 v)
            {
                // This returns rotate(v) minus v, which is how far a point at offset v moves when
                // turned by the cached angle. With the sine at 0 and cosine at 1, as BindHand
                // leaves them, it is zero.
                return new Vector2((cosine - 1f) * v.x - sine * v.y, sine * v.x + (cosine - 1f) * v.y);
            }

            public Vector2 Skin(Vector2 point)
            {
                if (!Moving) return Vector2.zero;
                Vector2 offset = point - palm;
                // Points 168 units or more from the palm are untouched, so each hand only bends
                // the art near its palm.
                if (offset.sqrMagnitude >= 168f * 168f) return Vector2.zero;
                // Influence is full within 50 units of the palm and falls linearly to 0 at 168. A
                // point 109 units away gets (168 - 109) / 118 = 0.5.
                float influence = Mathf.Clamp01((168f - offset.magnitude) / 118f);
                // The smoothstep eases the edge of the bent region, so an influence of 0.5 stays
                // 0.5 and 0.25 becomes about 0.16. Each point moves with the palm's travel plus
                // its own turn about the palm.
                return (travel + RotateDelta(offset)) * (influence * influence * (3f - 2f * influence));
            }
        }

        /// <summary>
        /// Index 0 and 1 are the two hands, and every public hand argument indexes this array
        /// directly, so it must be 0 or 1.
        /// </summary>
        private readonly Joint[] joints = new Joint[2];

        // Lets the owner position the underlying socket within the body that is
        // actually being drawn.
        public Vector2 WristInRect(int hand, Rect rect)
        {
            Vector2 wrist = joints[hand].wrist;
            // The wrist is normalised by the art size, then mapped into the caller's rect, so the
            // socket lands where the art is actually drawn.
            return Rect.NormalizedToPoint(rect, new Vector2(wrist.x / ArtWidth, wrist.y / ArtHeight));
        }

        public void BindHand(int hand, Vector2 grip, Vector2 wrist, bool separateGlove = false)
        {
            // Rebinding replaces the whole joint and so clears any pose. A grip given at y = 200
            // is stored at 1024 - 200 = 824.
            joints[hand] = new Joint
            {
                palm = new Vector2(grip.x, ArtHeight - grip.y),
                wrist = new Vector2(wrist.x, ArtHeight - wrist.y),
                separateGlove = separateGlove,
                cosine = 1f, // neutral on art without a weapon to rotate
            };
        }

        internal Vector2 PreviewTravel(int hand, float weaponAngle, float extension)
        {
            // Joint is a struct, so this local is a copy: the stored pose is not changed and the
            // mesh is not dirtied.
            Joint joint = joints[hand];
            joint.SetPose(weaponAngle, extension);
            return joint.GripTravel(weaponAngle);
        }

        internal Vector2 Turn(int hand, float weaponAngle, float extension, out float gloveAngle)
        {
            // The ref lets SetPose write straight into the stored joint, and the copy taken before
            // it keeps the old pose for comparison.
            ref Joint joint = ref joints[hand];
            Joint previous = joint;
            joint.SetPose(weaponAngle, extension);
            // The mesh is only rebuilt when the pose actually changed, so calling this every frame
            // with a steady weapon costs no remesh.
            if (previous.angle != joint.angle || previous.travel != joint.travel)
                graphic.SetVerticesDirty();
            // A separate glove turns with the full weapon angle, while one drawn into the arm
            // turns with the softened wrist angle.
            gloveAngle = joint.separateGlove ? weaponAngle : joint.angle;
            return joint.GripTravel(weaponAngle);
        }

        /// <summary>
        /// A shorthand for callers that have no use for the glove angle.
        /// </summary>
        public Vector2 Turn(int hand, float degrees, float reach = 0f)
        {
            float ignored;
            return Turn(hand, degrees, reach, out ignored);
        }

        public override void ModifyMesh(VertexHelper mesh)
        {
            // With both hands still, the image's own quad is left as it is.
            if (!IsActive() || (!joints[0].Moving && !joints[1].Moving)) return;
            // The cast means this effect only works on a RawImage; any other graphic throws here.
            RawImage image = (RawImage)graphic;
            Rect rect = image.GetPixelAdjustedRect();
            Rect uv = image.uvRect;
            // After the clear, the vertex indices start at 0, so the row * (Columns + 1) + column
            // index below matches the order in which vertices are added.
            mesh.Clear();
            for (int row = 0; row <= Rows; row++)
            {
                float y = (float)row / Rows;
                for (int column = 0; column <= Columns; column++)
                {
                    float x = (float)column / Columns;
                    Vector2 point = new Vector2(x * ArtWidth, y * ArtHeight);
                    // The two hands' displacements are summed, so where their radii overlap, a
                    // point follows both.
                    Vector2 delta = point + joints[0].Skin(point) + joints[1].Skin(point);
                    // Positions use the bent point, but the UV uses the unbent grid position, so
                    // the texture stretches with the mesh instead of sliding across it.
                    mesh.AddVert(
                        new Vector2(rect.xMin + delta.x * rect.width / ArtWidth, rect.yMin + delta.y * rect.height / ArtHeight),
                        image.color,
                        new Vector4(uv.x + x * uv.width, uv.y + y * uv.height, 0f, 0f));
                    // Each vertex, except those in the first row and column, closes the cell
                    // behind and below it. Its neighbours are one back at vertex - 1, one row back
                    // at vertex - Columns - 1, and diagonal at vertex - Columns - 2.
                    if (column == 0 || row == 0) continue;
                    int vertex = row * (Columns + 1) + column;
                    mesh.AddTriangle(vertex - Columns - 2, vertex - 1, vertex);
                    mesh.AddTriangle(vertex, vertex - Columns - 1, vertex - Columns - 2);
                }
            }
        }
    }

    // Each martial ability's own movement: how high it reaches, how it
    // gathers, how far it leans and how long it winds, looked up by ability id.
    internal readonly struct MartialAttackMotion
    {
        public readonly float Height;
        public readonly float GatherHeight;
        public readonly float Lean;
        public readonly float WindTime;
        public readonly float Separation;

        /// <summary>
        /// Separation defaults to 0.10, and every table entry but five rogue ones uses that value.
        /// </summary>
        private MartialAttackMotion(float height, float gatherHeight, float lean, float windTime, float separation = 0.10f)
        {
            Height = height;
            GatherHeight = gatherHeight;
            Lean = lean;
            WindTime = windTime;
            Separation = separation;
        }

        /// <summary>
        /// Ids must match exactly. Any other id, null included, falls to the default, which has no
        /// height or lean and a wind time of 1.
        /// </summary>
        public static MartialAttackMotion For(string id)
        {
            switch (id)
            {
                case "warrior_blood_cut":
                    return new MartialAttackMotion(-0.070f, -0.06f, -4f, 0.84f, 0.10f);
                case "warrior_shield_breaker":
                    return new MartialAttackMotion(0.080f, -0.070f, -9f, 1.28f, 0.10f);
                case "warrior_reckoning":
                    return new MartialAttackMotion(0.160f, 0.14f, -8f, 1.55f, 0.10f);
                case "warrior_shield_slam":
                    return new MartialAttackMotion(0f, -0.105f, -5f, 0.91f, 0.10f);
                case "warrior_crushing_reprisal":
                    return new MartialAttackMotion(-0.060f, -0.12f, 6f, 1.40f, 0.10f);
                case "rogue_backstab":
                    return new MartialAttackMotion(0.100f, -0.13f, -9f, 1.46f, 0.075f);
                case "rogue_rupture":
                    return new MartialAttackMotion(0.020f, 0.07f, -5f, 1.18f, 0.25f);
                case "rogue_venom_strike":
                    return new MartialAttackMotion(-0.020f, -0.050f, 4f, 1.31f, 0.065f);
                case "rogue_flurry":
                    return new MartialAttackMotion(0.060f, 0.09f, -5f, 0.64f, 0.18f);
                case "rogue_hamstring":
                    return new MartialAttackMotion(-0.26f, -0.20f, 4f, 1.21f, 0.09f);
                default:
                    return new MartialAttackMotion(0f, -0.020f, 0f, 1f, 0.10f);
            }
        }
    }

    // How a held melee strike is shaped, by the kind of weapon motion: how
    // long it winds up, how it drives and leans, how far it steps and swings
    // back, and how much of the attack the swing and recovery take.
    internal readonly struct MeleeStroke
    {
        public readonly float Windup;
        public readonly float Drive;
        public readonly float Lean;
        public readonly float Step;
        public readonly float Backswing;
        public readonly float AimDuringWindup;
        public readonly float SwingFraction;
        public readonly float Recovery;

        private MeleeStroke(float windup, float drive, float lean, float step,
            float backswing, float aimDuringWindup, float swingFraction, float recovery)
        {
            Windup = windup;
            Drive = drive;
            Lean = lean;
            Step = step;
            Backswing = backswing;
            AimDuringWindup = aimDuringWindup;
            SwingFraction = swingFraction;
            Recovery = recovery;
        }

        /// <summary>
        /// Motion names are matched exactly. An unknown name gets the default stroke rather than an
        /// error.
        /// </summary>
        public static MeleeStroke For(string motion)
        {
            switch (motion)
            {
                case "pole":
                    return new MeleeStroke(0.19f, 0.24f, -13f, 0.014f, 3f, 0.89f, 0.45f, 0.23f);
                case "glaive":
                    return new MeleeStroke(0.18f, 0.29f, -10f, 0.048f, 35f, 0.10f, 0.84f, 0.29f);
                case "heavy":
                    return new MeleeStroke(0.28f, 0.26f, -15f, 0.084f, 53f, 0f, 0.52f, 0.35f);
                case "axe":
                    return new MeleeStroke(0.23f, 0.26f, -12f, 0.064f, 41f, 0f, 0.66f, 0.31f);
                case "greatsword":
                    return new MeleeStroke(0.24f, 0.32f, -11f, 0.045f, 48f, 0f, 0.94f, 0.33f);
                case "stab":
                    return new MeleeStroke(0.09f, 0.19f, -17f, 0.012f, 2f, 0.85f, 0.34f, 0.18f);
                case "paired":
                    return new MeleeStroke(0.13f, 0.23f, -12f, 0.061f, 23f, 0.08f, 0.68f, 0.23f);
                case "shears":
                    return new MeleeStroke(0.22f, 0.23f, -9f, 0.020f, 4f, 0.80f, 0.50f, 0.24f);
                case "shield":
                    return new MeleeStroke(0.18f, 0.27f, -11f, 0.035f, 12f, 0f, 0.75f, 0.27f);
                default:
                    return new MeleeStroke(0.15f, 0.26f, -8f, 0.041f, 30f, 0f, 0.88f, 0.25f);
            }
        }
    }

    // Opens a pair of shears drawn as a single image. The mesh is cut along
    // the seam and, in every band, the half on the moving side of the hinge
    // turns about it. A small disc at the hinge covers the gap where the
    // halves part.
    [DisallowMultipleComponent]
    public sealed class ShearJawMesh : BaseMeshEffect
    {
        /// <summary>
        /// Bind must be called before the mesh is reshaped; until then seam is null and ModifyMesh
        /// leaves the image alone.
        /// </summary>
        private RawImage blade;
        private Vector2 size;
        private Vector2 hinge;
        /// <summary>
        /// Seam x positions, one per row boundary, in art pixels. Band i is cut from seam[i] at its
        /// top to seam[i + 1] at its bottom.
        /// </summary>
        private int[] seam;
        private float angle;

        /// <summary>
        /// split needs at least five entries, because the hinge's x is read from split[4].
        /// </summary>
        internal void Bind(RawImage image, int width, int height, int hingeY, int[] split)
        {
            blade = image;
            size = new Vector2(width, height);
            seam = split;
            hinge = new Vector2(split[4], hingeY);
            // Starting at angle 0 leaves the image drawn as its plain quad until a real angle is
            // set.
            SetAngle(0f);
        }

        internal void SetAngle(float value)
        {
            angle = value;
            graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper mesh)
        {
            // Angles under 0.01 degrees skip the rebuild entirely and keep the stock quad.
            if (!IsActive() || seam == null || Mathf.Abs(angle) < 0.01f) return;
            mesh.Clear();
            Rect rect = blade.rectTransform.rect;
            Rect uv = blade.uvRect;
            Quaternion turn = Quaternion.Euler(0f, 0f, angle);

            // Each vertex keeps its unturned source point for UV, so the texture stays attached to
            // the half as that half turns about the hinge.
            int Vertex(float x, float y, bool moving)
            {
                Vector2 source = new Vector2(x, y);
                Vector2 point = moving ? hinge + (Vector2)(turn * (source - hinge)) : source;
                int index = mesh.currentVertCount;
                mesh.AddVert(rect.min + Vector2.Scale(rect.size, point / size), blade.color, uv.min + Vector2.Scale(uv.size, source / size));
                return index;
            }

            // Every band is split at the seam. Which half turns depends on the
            // side of the hinge the band sits on.
            for (int row = 0; row < seam.Length - 1; row++)
            {
                float top = Height(row);
                float bottom = Height(row + 1);
                for (int half = 0; half < 2; half++)
                {
                    bool left = half == 0;
                    // Bands at or past the hinge's y turn their left half, and bands before it
                    // turn their right half. Together these form the one jaw that crosses at the
                    // hinge.
                    bool moving = top >= hinge.y ? left : !left;
                    // Each half is a quad added as top-left, bottom-left, bottom-right and
                    // top-right, and the two triangles below use those four new indices.
                    int index = Vertex(left ? 0f : seam[row], top, moving);
                    Vertex(left ? 0f : seam[row + 1], bottom, moving);
                    Vertex(left ? seam[row + 1] : size.x, bottom, moving);
                    Vertex(left ? seam[row] : size.x, top, moving);
                    mesh.AddTriangle(index, index + 1, index + 2);
                    mesh.AddTriangle(index, index + 2, index + 3);
                }
            }

            // The cap hides the point where the two halves meet once the upper
            // one is off its cut line.
            const int steps = 16;
            // The cap's centre and rim are never turned, so it stays fixed over the hinge while
            // the jaw moves.
            int centre = Vertex(hinge.x, hinge.y, false);
            for (int step = 0; step <= steps; step++)
            {
                float around = 2f * Mathf.PI * step / steps;
                int edge = Vertex(hinge.x + 13f * Mathf.Cos(around), hinge.y + 13f * Mathf.Sin(around), false);
                // Step 0 only places the first rim vertex. Each later step makes a wedge with the
                // previous rim vertex, and step 16 repeats angle 0 to close the disc.
                if (step > 0) mesh.AddTriangle(centre, edge, edge - 1);
            }
        }

        // The height of each seam row: the blade, then the rows from the hinge
        // down to the grip.
        private float Height(int row)
        {
            // Rows 0 to 3 are fixed heights, and rows 4 to 8 are offsets from the hinge. Any
            // higher row is the full height, so a seam of ten entries ends its last band at the
            // bottom of the art.
            switch (row)
            {
                case 0: return 0f;
                case 1: return 55f;
                case 2: return 86f;
                case 3: return 108f;
                case 4: return hinge.y;
                case 5: return hinge.y + 26f;
                case 6: return hinge.y + 50f;
                case 7: return hinge.y + 78f;
                case 8: return hinge.y + 108f;
                default: return size.y;
            }
        }
    }

    /// <summary>
    /// Per-spell timing and flight shape: the form, the element style, the windup and flight times,
    /// the arc and wave lifts, and the ease applied to flight.
    /// </summary>
    internal readonly struct SpellMotion
    {
        public readonly SpellForm Form;
        public readonly CombatStrikeGraphic.Style Element;
        public readonly float Windup;
        public readonly float Flight;
        public readonly float Arc;
        public readonly float Wave;
        public readonly DG.Tweening.Ease FlightEase;

        private SpellMotion(SpellForm form, CombatStrikeGraphic.Style element,
            float windup, float flight, float arc = 0f, float wave = 0f,
            DG.Tweening.Ease ease = DG.Tweening.Ease.InOutSine)
        {
            Form = form;
            Element = element;
            Windup = windup;
            Flight = flight;
            Arc = arc;
            Wave = wave;
            FlightEase = ease;
        }

        // The flight line itself, position and heading. Most forms travel the
        // straight span lifted by their arc and wave; a few have a path of
        // their own.
        public Vector2 FlightPosition(Vector2 from, Vector2 span, float height, float floor, float t, out Vector2 tangent)
        {
            // Deep chill sinks to the floor first, crosses along it, and rises
            // to the target's height only at the end.
            if (Form == SpellForm.DeepChill)
            {
                // The first ramp runs over the first 30% of t and the second over the last 28%.
                // Between t = 0.30 and 0.72, both leave the bolt at floor.
                float riseEnd = Mathf.Clamp01(t / 0.30f);
                float releaseStart = Mathf.Clamp01((t - 0.72f) / 0.28f);
                float baseHeight = from.y - floor;
                float targetHeight = from.y + span.y - floor;
                // At t = 0 this gives floor + (from.y - floor) = from.y, and at t = 1 it gives
                // floor + target height = from.y + span.y, so the path starts and ends at the true
                // endpoints.
                float lift = floor
                    + baseHeight * (1f - Mathf.SmoothStep(0f, 1f, riseEnd))
                    + targetHeight * Mathf.SmoothStep(0f, 1f, releaseStart);
                // The tangent is the derivative with respect to t: x moves at span.x throughout,
                // and y uses the smoothstep slope 6x(1 - x), scaled by 1/0.30 or 1/0.28 for each
                // ramp.
                tangent = new Vector2(
                    span.x,
                    -baseHeight * 6f * riseEnd * (1f - riseEnd) / 0.30f
                    + targetHeight * 6f * releaseStart * (1f - releaseStart) / 0.28f);
                return new Vector2(from.x + span.x * t, lift);
            }

            // Pyroclasm rushes out and slows towards the target, lifted by a
            // single broad hump.
            if (Form == SpellForm.Pyroclasm)
            {
                const float eruptionWeight = 2.1f;
                // This ease-out covers most of the span early: by t = 0.5 it has gone 1 - 0.125 =
                // 0.875 of the way.
                float risen = 1f - Mathf.Pow(1f - t, 3f);
                // Both terms are derivatives of the position below, so the heading tilts up at
                // launch and down on arrival.
                tangent = span * (3f * (1f - t) * (1f - t)) + Vector2.up * (height * eruptionWeight * Mathf.PI * Mathf.Cos(Mathf.PI * t));
                return from + span * risen + Vector2.up * (height * eruptionWeight * Mathf.Sin(Mathf.PI * t));
            }

            // Here x advances linearly, and only the lift bends the path. The arc term 4t(1 - t)
            // peaks at 1 when t = 0.5, so Arc is the peak lift as a fraction of height: firebolt,
            // at arc 1, rises a full height.
            float a = 2f * Mathf.PI * t;
            // The wave runs one full sine cycle, so it is zero at both ends and the path still
            // meets its endpoints.
            float lift0 = Arc * 4f * t * (1f - t) + Wave * Mathf.Sin(a);
            // This is the t-derivative of lift0, used to turn the projectile along its path.
            float lift1 = Arc * 4f * (1f - 2f * t) + Wave * 2f * Mathf.PI * Mathf.Cos(a);
            tangent = span + Vector2.up * (height * lift1);
            return from + span * t + Vector2.up * (height * lift0);
        }

        public static SpellMotion For(string ability)
        {
            switch (ability)
            {
                case "mage_firebolt":
                    return new SpellMotion(SpellForm.Firebolt, CombatStrikeGraphic.Style.Fire, 0.22f, 0.34f, arc: 1f,
                        ease: DG.Tweening.Ease.InQuad);
                case "mage_cinder_lance":
                    return new SpellMotion(SpellForm.CinderLance, CombatStrikeGraphic.Style.Fire, 0.17f, 0.26f,
                        arc: -0.16f, ease: DG.Tweening.Ease.OutQuad);
                case "mage_pyroclasm":
                    return new SpellMotion(SpellForm.Pyroclasm, CombatStrikeGraphic.Style.Fire, 0.35f, 0.46f,
                        arc: 0f, ease: DG.Tweening.Ease.InQuad);
                case "mage_ice_lance":
                    return new SpellMotion(SpellForm.IceLance, CombatStrikeGraphic.Style.Frost, 0.24f, 0.29f,
                        ease: DG.Tweening.Ease.OutSine);
                case "mage_shatter":
                    return new SpellMotion(SpellForm.Shatter, CombatStrikeGraphic.Style.Frost, 0.19f, 0.32f,
                        arc: 0.32f, ease: DG.Tweening.Ease.InOutSine);
                case "mage_arcane_blast":
                    return new SpellMotion(SpellForm.ArcaneBlast, CombatStrikeGraphic.Style.Arcane, 0.32f, 0.35f,
                        arc: 0.24f, ease: DG.Tweening.Ease.InQuad);
                case "mage_hex":
                    return new SpellMotion(SpellForm.Hex, CombatStrikeGraphic.Style.Arcane, 0.20f, 0.42f,
                        wave: 0.85f, ease: DG.Tweening.Ease.InOutSine);
                case "mage_deep_chill":
                    return new SpellMotion(SpellForm.DeepChill, CombatStrikeGraphic.Style.Frost, 0.27f, 0.49f,
                        ease: DG.Tweening.Ease.InOutSine);
                case "mage_kindle":
                    return new SpellMotion(SpellForm.Kindle, CombatStrikeGraphic.Style.Fire, 0.16f, 0.23f,
                        arc: 0.5f, ease: DG.Tweening.Ease.InOutSine);
                case "mage_flame_ward":
                    return new SpellMotion(SpellForm.FlameWard, CombatStrikeGraphic.Style.Fire, 0.24f, 0.34f,
                        arc: 0.75f, ease: DG.Tweening.Ease.InOutSine);
                case "mage_frost_ward":
                    return new SpellMotion(SpellForm.FrostWard, CombatStrikeGraphic.Style.Frost, 0.25f, 0.33f,
                        arc: 0.48f, ease: DG.Tweening.Ease.InOutSine);
                case "mage_arcane_ward":
                    return new SpellMotion(SpellForm.ArcaneWard, CombatStrikeGraphic.Style.Arcane, 0.28f, 0.36f,
                        wave: 0.35f, ease: DG.Tweening.Ease.InOutSine);
                // An unlisted ability gets the all-zero struct, with zero windup and flight, and
                // Form and Element at their enums' zero values.
                default:
                    return default;
            }
        }
    }

    // A page of the book swinging over about its spine, drawn as a thin
    // curved strip shaded from dark to light across its edge. It is shown
    // only while a turn is under way.
    public sealed class TomePageGraphic : MaskableGraphic
    {
        private static readonly Color32 Shadow = new Color32(0x69, 0x42, 0x26, 0xff);
        private static readonly Color32 Parchment = new Color32(0xf3, 0xd5, 0x9d, 0xff);
        private static readonly Color32 Light = new Color32(0xff, 0xf1, 0xc5, 0xff);

        /// <summary>
        /// Progress of the turn from 0 to 1. The page is swung through turn × 180 degrees.
        /// </summary>
        private float turn;

        /// <summary>
        /// The page fills the book's rect, ignores pointer hits and starts disabled, so nothing is
        /// drawn until SetTurn moves it off either end.
        /// </summary>
        public static TomePageGraphic Attach(RectTransform book)
        {
            GameObject holder = new GameObject("TurningPage", typeof(RectTransform), typeof(CanvasRenderer), typeof(TomePageGraphic));
            TomePageGraphic page = holder.GetComponent<TomePageGraphic>();
            RectTransform rectangle = page.rectTransform;
            rectangle.SetParent(book, false);
            rectangle.anchorMin = Vector2.zero;
            rectangle.anchorMax = Vector2.one;
            rectangle.offsetMin = rectangle.offsetMax = Vector2.zero;
            page.raycastTarget = false;
            page.enabled = false;
            return page;
        }

        public void SetTurn(float value)
        {
            turn = value;
            // The page is hidden near 0 and 1, where it would lie flat on the book, and a rebuild
            // is only requested while it is visible.
            enabled = value > 0.005f && value < 0.995f;
            if (enabled) SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = GetPixelAdjustedRect();
            // through is 1 at half a turn and 0 at either end, while swing runs from 1 to -1 and
            // carries the page from the right side of the spine to the left.
            float angle = turn * Mathf.PI;
            float through = Mathf.Sin(angle);
            float swing = Mathf.Cos(angle);
            const int steps = 8;
            for (int i = 0; i <= steps; i++)
            {
                float y = (float)i / steps;
                float curve = Mathf.Sin(y * Mathf.PI) * through;
                // Station y runs from the spine at 0 to the page's far edge at 1. The spine stays
                // at half the width, and the edge swings between 0.95 and 0.05.
                float width = 0.5f + 0.45f * y * swing + curve * 0.06f;
                // At half a turn (swing 0, through 1), the edge sits at width 0.5 and height 0.74
                // + 0.20 + 0.45 = 1.39, above the book's rect, and the curve term is 0 there.
                float height = 0.74f + 0.20f * y + through * 0.45f * y + curve * 0.09f;
                float shade = (0.016f + 0.11f * through) * y;
                Vector2 local = new Vector2(rect.xMin + width * rect.width, rect.yMin + height * rect.height);
                // Each station adds three vertices: a shadow offset downward by an amount that
                // grows along the page, the parchment point itself, and a thin highlight above it.
                // All three are tinted by the graphic's color.
                mesh.AddVert(local - Vector2.up * (shade * rect.height), Shadow * color, Vector4.zero);
                mesh.AddVert(local, Parchment * color, Vector4.zero);
                mesh.AddVert(local + Vector2.up * 0.014f * rect.height, Light * color, Vector4.zero);
                if (i == 0) continue;
                // v is the shadow vertex of this station, and v - 3 the shadow of the previous
                // one. Lane 0 joins each shadow to its parchment vertex, and lane 1 joins each
                // parchment vertex to its highlight.
                int v = i * 3;
                for (int lane = 0; lane < 2; lane++)
                {
                    int back = v + lane;
                    mesh.AddTriangle(back - 3, back, back + 1);
                    mesh.AddTriangle(back - 3, back + 1, back - 2);
                }
            }
        }
    }

    // Loops a zone's ambience on the music channel. Two voices, so that moving
    // between zones crossfades: the new loop fades in while the old one fades
    // out, and the old source is stopped and cleared once the fade completes.
    [DisallowMultipleComponent]
    public sealed class ZoneAmbiencePlayer : MonoBehaviour
    {
        /// <summary>
        /// Index-paired: voices[i] plays the loop, and channels[i].BaseVolume is the only volume
        /// this class ever changes. fadeFrom[i] holds each voice's level when the current fade
        /// began.
        /// </summary>
        private readonly AudioSource[] voices = new AudioSource[2];
        private readonly Core.NativeAudioChannel[] channels = new Core.NativeAudioChannel[2];
        private readonly float[] fadeFrom = new float[2];
        private const float FadeSeconds = 0.65f;

        private string profile;
        /// <summary>
        /// -1 means no voice currently carries a zone.
        /// </summary>
        private int target = -1;
        private float elapsed;
        private float targetGain;
        private bool fading;

        public static void Set(MonoBehaviour owner, string zoneKey)
        {
            // Calls on an inactive owner or outside play mode do nothing.
            if (owner == null || !owner.isActiveAndEnabled || !Application.isPlaying) return;
            ZoneAmbiencePlayer player = owner.GetComponent<ZoneAmbiencePlayer>();
            // A component is only added when there is a zone to play. A null or empty key with no
            // player does nothing, while one with an existing player reaches SetZone and stops it.
            if (player == null && !string.IsNullOrEmpty(zoneKey))
                player = owner.gameObject.AddComponent<ZoneAmbiencePlayer>();
            if (player != null) player.SetZone(zoneKey);
        }

        public void SetZone(string zoneKey)
        {
            AudioClip clip;
            float gain;
            // An unknown zone, or a disabled player, silences both voices instead of keeping the
            // previous loop.
            if (!isActiveAndEnabled || !Application.isPlaying || !FantasyAudioPlayer.TryGetAmbience(zoneKey, out clip, out gain))
            {
                Stop();
                return;
            }
            // Asking again for the playing zone with the same clip keeps it running, with no
            // restart or fade.
            if (profile == zoneKey && target >= 0 && voices[target].clip == clip) return;

            EnsureVoices();
            // The louder voice is outgoing; the quieter one takes the new loop.
            target = channels[0].BaseVolume > channels[1].BaseVolume ? 1 : 0;
            // Both voices start from their current levels, so a zone change during a fade carries
            // on from where the volumes are. When both are silent the levels tie, and voice 0 is
            // chosen.
            for (int voice = 0; voice < channels.Length; voice++)
                fadeFrom[voice] = channels[voice].BaseVolume;
            // The incoming voice restarts from silence on its new clip, and only the other voice
            // fades from a nonzero level.
            voices[target].Stop();
            channels[target].BaseVolume = fadeFrom[target] = 0f;
            voices[target].clip = clip;
            voices[target].Play();
            targetGain = gain;
            elapsed = 0f;
            fading = true;
            profile = zoneKey;
        }

        private void EnsureVoices()
        {
            for (int voice = 0; voice < voices.Length; voice++)
            {
                if (voices[voice] != null) continue;
                // Voices are made once, lazily, as child objects with a looping, non-spatial
                // source whose channel is set to music at zero volume.
                GameObject channel = new GameObject("Zone ambience " + (voice + 1));
                channel.transform.SetParent(transform, false);
                voices[voice] = channel.AddComponent<AudioSource>();
                voices[voice].playOnAwake = false;
                voices[voice].loop = true;
                voices[voice].spatialBlend = 0f;
                voices[voice].priority = 160;
                channels[voice] = channel.AddComponent<Core.NativeAudioChannel>();
                channels[voice].Category = Core.NativeAudioCategory.Music;
                channels[voice].BaseVolume = 0f;
            }
        }

        private void Update()
        {
            if (!fading) return;
            // Unscaled time keeps the fade moving while game time is paused or slowed.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / FadeSeconds);
            for (int voice = 0; voice < channels.Length; voice++)
                channels[voice].BaseVolume = Mathf.Lerp(fadeFrom[voice], voice == target ? targetGain : 0f, t);
            if (t < 1f) return;

            // Once the fade is complete, the silent voice is stopped and its clip released, while
            // the target keeps looping.
            fading = false;
            for (int voice = 0; voice < voices.Length; voice++)
                if (voice != target)
                {
                    voices[voice].Stop();
                    voices[voice].clip = null;
                }
        }

        /// <summary>
        /// Both voices are silenced and cleared, but their objects are kept, so a later SetZone
        /// reuses them.
        /// </summary>
        public void Stop()
        {
            profile = null;
            target = -1;
            fading = false;
            for (int voice = 0; voice < voices.Length; voice++)
            {
                if (channels[voice] != null) channels[voice].BaseVolume = 0f;
                if (voices[voice] == null) continue;
                voices[voice].Stop();
                voices[voice].clip = null;
            }
        }

        /// <summary>
        /// Disabling the component silences it, so a later enable must call SetZone again to
        /// resume.
        /// </summary>
        private void OnDisable() => Stop();

        private void OnDestroy()
        {
            // The voice objects are children created by this component, so they are destroyed with
            // it.
            Stop();
            foreach (AudioSource voice in voices)
                if (voice != null) Destroy(voice.gameObject);
        }
    }
}
