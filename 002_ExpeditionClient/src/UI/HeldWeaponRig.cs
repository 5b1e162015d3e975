/*
 * Overlays a held weapon on a portrait RawImage. Bind attaches or reuses one rig per portrait.
 * Show resolves a weapon family from a JSON catalogue, loaded once into static fields, picks an
 * atlas cell by rarity, and builds child layers for the weapon, its finger grip and any bare
 * hands. Placement is measured in a 640 by 1024 art space and scaled to the portrait's rect, so
 * Resize and Pose must rerun when that rect changes. Pose is the single step that turns a hand
 * angle and reach into layer position and rotation; Arc, Stroke, the melee methods and Animate
 * only schedule DOTween callbacks that call it, and handPoses keeps the last pose so recovery can
 * start where a swing stopped.
 */
using DG.Tweening;

namespace Expedition.Client.UI
{
    /// <summary>Keeps the cut-out weapons shared by class art and equipment identical.</summary>
    [UnityEngine.DisallowMultipleComponent]
    [UnityEngine.RequireComponent (typeof (UnityEngine.UI.RawImage))]
    public sealed class HeldWeaponRig : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Shape of the catalogue JSON read by JsonUtility, so field names must match the JSON
        /// keys; each family indexes a run of cells.
        /// </summary>
        [System.Serializable]
        sealed class Catalogue
        {
            public Cell[] cells;
            public Family[] families;
        }

        [System.Serializable]
        sealed class Cell
        {
            /// <summary>
            /// x, y, w, h are a pixel rect in a 2048-pixel atlas chosen by page; gx, gy are the
            /// grip point and tx, ty the tip point, both in cell pixels; hingeY goes to
            /// ShearJawMesh.
            /// </summary>
            public int page, x, y, w, h, gx, gy, tx, ty, hingeY;
            /// <summary>
            /// Used only when it holds exactly 10 values.
            /// </summary>
            public int[] seam;
            /// <summary>
            /// Added to the main hand's rest angle and subtracted from the off hand's.
            /// </summary>
            public float roll;
        }

        [System.Serializable]
        sealed class Family
        {
            /// <summary>
            /// style also selects the tome and paired layouts, tone picks the tint, and a non-empty
            /// motion overrides style as the animation name.
            /// </summary>
            public string key, style, tone, motion;
            /// <summary>
            /// Variants are cells[first] to cells[first + count - 1], chosen by rarity.
            /// </summary>
            public int first, count;
            /// <summary>
            /// Weapon height as a fraction of the portrait's height.
            /// </summary>
            public float height;
        }

        const string Root = "QuaveZo/Art/HeldWeapons/";
        /// <summary>
        /// Shared by every rig; stays null while the catalogue asset is missing, so each Show tries
        /// loading again.
        /// </summary>
        static Cell[] cells;
        /// <summary>
        /// Ordinal keys; a duplicate family key in the JSON overwrites the earlier one.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Family> Families = new System.Collections.Generic.Dictionary<string, Family> (System.StringComparer.Ordinal);
        /// <summary>
        /// The grip texture holds 96-pixel tiles across 672 pixels, seven in all; a hand index
        /// picks its tile, and bare hands use tiles 5 and 6.
        /// </summary>
        const float FingerTile = 96f / 672f;

        public string ClassKey { get; private set; }
        public string WeaponKey  { get; private set; }
        public string Rarity  { get; private set; }
        public bool IsArmed { get { return cell != null; } }

        /// <summary>
        /// Indexed by hand style: 0 warrior, 1 mage, 2 rogue main hand, 3 mirrored off hand, 4
        /// tome. Points are art pixels with y growing downward.
        /// </summary>
        static readonly UnityEngine.Vector2[] Hands = {
            new UnityEngine.Vector2 (51, 415), new UnityEngine.Vector2 (570, 369), new UnityEngine.Vector2 (518.07F, 508.08F),
            new UnityEngine.Vector2 (191.15F, 499.28F), new UnityEngine.Vector2 (169, 393)
        };

        /// <summary>
        /// Same indexing as Hands, handed to HeldWristMesh.BindHand.
        /// </summary>
        static readonly UnityEngine.Vector2[] Wrists = {
            new UnityEngine.Vector2 (90, 421), new UnityEngine.Vector2 (529, 380), new UnityEngine.Vector2 (497.33F, 481.33F),
            new UnityEngine.Vector2 (205.33F, 469.33F), new UnityEngine.Vector2 (169, 412)
        };
        const float RogueMainRest = -74.24F, RogueOffRest = -105.77F;

        /// <summary>
        /// Child layers are made lazily by Layer and reused across weapon changes; body is the
        /// portrait itself.
        /// </summary>
        UnityEngine.UI.RawImage body, main, off, fingers, offFingers, bareMain, bareOff;
        HeldWristMesh wrists;
        TomePageGraphic leaf;
        ShearJawMesh jaws;
        /// <summary>
        /// Multiplied into the weapon colour by SyncTint.
        /// </summary>
        UnityEngine.Color steel = UnityEngine.Color.white;
        Family family;
        Cell cell;
        float restAngle;
        /// <summary>
        /// Only the equip flourish started by Bind; killed on rebind and on disable.
        /// </summary>
        DG.Tweening.Tween equipMotion;
        /// <summary>
        /// Last (degrees, reach) requested per hand, written by Pose before GripAngle softens it.
        /// </summary>
        readonly UnityEngine.Vector2[] handPoses = new UnityEngine.Vector2[2];

        /// <summary>
        /// Null when no family is resolved, so every motion comparison fails for unarmed rigs.
        /// </summary>
        internal string Motion { get {
            if (!string.IsNullOrEmpty (family?.motion)) return family.motion;
            return family?.style;
        } }

        /// <summary>Adds the held weapon artwork to a portrait.</summary>
        public static HeldWeaponRig Bind (UnityEngine.UI.RawImage portrait, string classKey, string key, string rarity, bool animateSwap = false)
        {
            // Reuses the existing rig, so rebinding never stacks components.
            var rig = portrait.TryGetComponent (out HeldWeaponRig existingHeldWeaponRig) ? existingHeldWeaponRig : portrait.gameObject.AddComponent<HeldWeaponRig> ();
            rig.body = portrait;
            bool behind = rig.WeaponKey != key || rig.Rarity != rarity || rig.ClassKey != classKey;
            // Plays the flourish only when replacing an earlier weapon, so a first bind appears
            // without it.
            bool animate = animateSwap && behind && !string.IsNullOrEmpty (rig.WeaponKey);
            if (behind) {
                // Stop the previous flourish and return to rest before Show rebuilds the layers.
                rig.equipMotion?.Kill ();
                rig.ResetPose ();
            }
            rig.Show (classKey, key, rarity);
            if (animate && rig.IsArmed && rig.isActiveAndEnabled) {
                // SetUpdate(true) runs on unscaled time, so it plays while time is paused; SetLink
                // kills it with the GameObject.
                var motion = DG.Tweening.DOTween.Sequence ().SetUpdate (true).SetLink (rig.gameObject);
                // Animates as a utility gesture: non-mages use the gentle (12, 5) arc; timings
                // total 0.29 seconds.
                rig.Animate (motion, true, 0.08F, 0.06F, 0.15F);
                rig.equipMotion = motion;
            }
            return rig;
        }

        static void LoadCatalogue ()
        {
            // Once loaded, the catalogue is never reread.
            if (cells != null) return;
            var asset = Expedition.Client.Core.ClientContent.Load<UnityEngine.TextAsset> (Root + "Catalogue");
            if (asset == null) return;
            var data = UnityEngine.JsonUtility.FromJson<Catalogue> (asset.text);
            foreach (var family in data.families) Families[family.key] = family;
            cells = data.cells;
        }

        void Show (string classKey, string key, string rarity)
        {
            LoadCatalogue ();
            // Any other class gets no source art and takes the hidden branch below.
            bool playable = classKey == "warrior" || classKey == "mage" || classKey == "rogue";
            // A null key becomes empty, since Dictionary lookups reject null keys.
            Families.TryGetValue (key ?? string.Empty, out var resolved);
            bool armed = resolved != null;
            // Mages holding a tome, or unarmed, use the tome body art.
            bool tome = classKey == "mage" && (resolved?.style == "tome" || key == "unarmed");
            var source = playable && !string.IsNullOrEmpty (key)
                ? Expedition.Client.Core.ClientContent.Load<UnityEngine.Texture2D> (Root + (tome ? "mage_tome" : classKey)) : null;
            bool rogue = classKey == "rogue";
            // Rogues need the grip texture even to show their body.
            var gripSource = rogue && source != null ? Expedition.Client.Core.ClientContent.Load<UnityEngine.Texture2D> (Root + "Fingers") : null;
            // Missing art or an unknown key (other than unarmed) hides every layer, yet records
            // the request so Bind sees it as current; the portrait texture stays unchanged here.
            if (source == null || (rogue && gripSource == null) || (!armed && key != "unarmed")) {
                ClassKey = classKey; WeaponKey = key; Rarity = rarity; family = null; cell = null;
                Visible (false, false);
                ShowBareHands (null, false, false);
                return;
            }
            body.texture = source;
            // Same request already built: only refresh tints. Unarmed counts as built although
            // cell is null.
            if (ClassKey == classKey && WeaponKey == key && Rarity == rarity && (cell != null || key == "unarmed")) {
                SyncTint ();
                return;
            }
            // Clearing cell makes Resize, SyncTint and Pose skip until the new layers are ready.
            ClassKey = classKey; WeaponKey = key; Rarity = rarity; family = resolved; cell = null;
            Visible (false, false);
            gripSource = gripSource ?? Expedition.Client.Core.ClientContent.Load<UnityEngine.Texture2D> (Root + "Fingers");
            // Unarmed: a rogue shows both bare hands, other classes none.
            if (family == null) { ShowBareHands (gripSource, rogue, rogue); return; }
            // epic gives 3, rare 2, uncommon 1, anything else 0; clamped to count - 1, so an epic
            // item in a two-cell family uses cells[first + 1].
            int variant = rarity == "epic" ? 3 : rarity == "rare" ? 2 : rarity == "uncommon" ? 1 : 0;
            var selected = cells[family.first + UnityEngine.Mathf.Min (variant, family.count - 1)];
            // Page 0 loads "Weapons"; page 2 loads "Weapons2".
            var atlas = Expedition.Client.Core.ClientContent.Load<UnityEngine.Texture2D> (Root + (selected.page == 0 ? "Weapons" : "Weapons" + selected.page));
            bool loaded = atlas != null && gripSource != null;
            bool pairedArt = family.style == "paired";
            // A rogue shows the main bare hand only if the atlas or grips failed, and the off bare
            // hand also when the weapon is not paired.
            ShowBareHands (gripSource, rogue && !loaded, rogue && (!loaded || !pairedArt));
            // Returns with cell still null, so IsArmed stays false.
            if (!loaded) return;
            cell = selected;
            if (wrists == null) wrists = gameObject.AddComponent<HeldWristMesh> ();
            // Tome style overrides the class; 3 is never chosen here, being reserved for the
            // mirrored off hand.
            int style = family.style == "tome" ? 4 : classKey == "mage" ? 1 : classKey == "rogue" ? 2 : 0;
            steel = family.tone == "frost" ? new UnityEngine.Color (0.72F, 0.88F, 1) : family.tone == "void" ? new UnityEngine.Color (0.85F, 0.7F, 1) : UnityEngine.Color.white;
            // Rest angle per style in degrees; the trailing 0 is never reached from the styles
            // above.
            restAngle = style == 0 ? 14 : style == 1 ? 4.81F : style == 2 ? RogueMainRest : style == 4 ? 7 : 0;
            SetupHand (ref main, ref fingers, "Main", style, atlas, gripSource);
            // Jaws are added to the main layer once and enabled below only for shears with a full
            // seam.
            if (Motion == "shears" && cell.seam?.Length == 10) {
                if (jaws == null) jaws = main.gameObject.AddComponent<ShearJawMesh> ();
                jaws.Bind (main, cell.w, cell.h, cell.hingeY, cell.seam);
            }
            if (jaws != null) jaws.enabled = Motion == "shears" && cell.seam != null && cell.seam.Length == 10;
            // The page graphic stays attached after later weapon changes; Animate turns it only
            // for tome families.
            if (family.style == "tome" && leaf == null) leaf = TomePageGraphic.Attach (main.rectTransform);
            if (pairedArt) SetupHand (ref off, ref offFingers, "Off", 3, atlas, gripSource);
            // Layers must be visible and cell set before Resize sizes them, ResetPose places them
            // and SyncTint colours them.
            Visible (true, pairedArt);
            Resize ();
            ResetPose ();
            SyncTint ();
        }

        void SetupHand (ref UnityEngine.UI.RawImage weapon, ref UnityEngine.UI.RawImage grip, string side, int hand,
                        UnityEngine.Texture atlas, UnityEngine.Texture grips)
        {
            if (weapon == null) weapon = Layer (side + "HandWeapon");
            if (grip == null) grip = Layer (side + "HandFingers");
            // Re-sorted on every setup so fingers draw above the weapon.
            grip.transform.SetAsLastSibling ();
            var handMeasure = Hands[hand];
            // Hand 3 is the mirrored copy: it uses wrist slot 1 and a flipped UV.
            bool mirror = hand == 3;
            wrists.BindHand (mirror ? 1 : 0, handMeasure, Wrists[hand], hand == 2 || mirror);
            // Converts art pixels to an upward normalized anchor; warrior (51, 415) gives about
            // (0.080, 0.595).
            var anchor = new UnityEngine.Vector2 (handMeasure.x / 640, 1 - handMeasure.y / 1024);
            weapon.texture = atlas;
            // A negative UV width starting at the cell's right edge flips the art horizontally.
            int sourceX = mirror ? cell.x + cell.w : cell.x;
            float sourceWidth = mirror ? -cell.w : cell.w;
            weapon.uvRect = new UnityEngine.Rect (sourceX / 2048F, cell.y / 2048F, sourceWidth / 2048F, cell.h / 2048F);
            var rect = weapon.rectTransform;
            rect.anchorMin = rect.anchorMax = anchor;
            float gripX = (float)cell.gx / cell.w, gripY = (float)cell.gy / cell.h;
            // Pivot at the grip point, so rotations spin the weapon around the hand.
            rect.pivot = new UnityEngine.Vector2 (mirror ? 1 - gripX : gripX, gripY);
            rect.anchoredPosition = UnityEngine.Vector2.zero;

            grip.texture = grips;
            grip.uvRect = new UnityEngine.Rect (hand * FingerTile, 0, FingerTile, 1);
            var fingerRect = grip.rectTransform;
            fingerRect.anchorMin = fingerRect.anchorMax = anchor;
            // Rogue and mirrored grips pivot at the tile centre; others sit at 46 of 96 pixels
            // vertically.
            fingerRect.pivot = hand == 2 || mirror ? UnityEngine.Vector2.one * 0.5F : new UnityEngine.Vector2 (0.5F, 46 / 96.0F);
            fingerRect.anchoredPosition = UnityEngine.Vector2.zero;
        }

        void ShowBareHands (UnityEngine.Texture atlas, bool primary, bool secondary)
        {
            LoadHand (ref bareMain, primary, false);
            LoadHand (ref bareOff, secondary, true);

            void LoadHand (ref UnityEngine.UI.RawImage hand, bool visible, bool rear)
            {
                // Hides an existing layer when not requested or the texture is missing.
                if (!visible || atlas == null) {
                    if (hand != null) hand.enabled = false;
                    return;
                }
                if (hand == null) {
                    hand = Layer (rear ? "BareOffHand" : "BareMainHand");
                    // First sibling, so bare hands draw beneath every other overlay.
                    hand.transform.SetAsFirstSibling ();
                    var measure = rear ? new UnityEngine.Vector2 (116, 343) : new UnityEngine.Vector2 (348, 349);
                    var rect = hand.rectTransform;
                    // 72-pixel square in a 480 by 768 space; the main hand spans x 0.725 to 0.875
                    // and y about 0.452 to 0.546, and zero offsets make the anchors the exact
                    // bounds.
                    rect.anchorMin = new UnityEngine.Vector2 (measure.x / 480, 1 - (measure.y + 72) / 768F);
                    rect.anchorMax = new UnityEngine.Vector2 ((measure.x + 72) / 480, 1 - measure.y / 768F);
                    rect.offsetMin = rect.offsetMax = UnityEngine.Vector2.zero;
                    // Tile 5 or 6, 72 of 672 pixels wide, covering the top three quarters of the
                    // texture.
                    hand.uvRect = new UnityEngine.Rect ((rear ? 6 : 5) * FingerTile, 0.25F, 72F / 672F, 0.75F);
                }
                hand.enabled = true;
                hand.texture = atlas;
                hand.color = body.color;
            }
        }

        UnityEngine.UI.RawImage Layer (string label)
        {
            var layer = new UnityEngine.GameObject (label, typeof (UnityEngine.RectTransform),
                                                    typeof (UnityEngine.UI.RawImage)).GetComponent<UnityEngine.UI.RawImage> ();
            layer.transform.SetParent (transform, false);
            // Overlays never take pointer hits, so clicks fall through to the portrait.
            layer.raycastTarget = false;
            return layer;
        }

        void Visible (bool primary, bool secondary)
        {
            // SetupHand always creates weapon and grip together, so the grip is non-null here.
            if (main != null) main.enabled = fingers.enabled = primary;
            if (off != null) off.enabled = offFingers.enabled = secondary;
            if (leaf != null) leaf.SetTurn (0);
        }

        /// <summary>
        /// Unity callback on rect size change; keeps sizes proportional to the portrait.
        /// </summary>
        void OnRectTransformDimensionsChange () { Resize (); }

        void Resize ()
        {
            if (cell == null || main == null || fingers == null) return;
            // A 512-high portrait with height 0.5 gives a 256-high weapon at the cell's aspect
            // ratio, and fingers 512 * 96 / 1024 = 48 square.
            float height = body.rectTransform.rect.height, swordHeight = height * family.height;
            main.rectTransform.sizeDelta = new UnityEngine.Vector2 (swordHeight * cell.w / cell.h, swordHeight);
            fingers.rectTransform.sizeDelta = UnityEngine.Vector2.one * (height * 96 / 1024F);
            if (off == null) return;
            off.rectTransform.sizeDelta = main.rectTransform.sizeDelta;
            offFingers.rectTransform.sizeDelta = fingers.rectTransform.sizeDelta;
        }

        public void SyncTint ()
        {
            if (bareMain != null) bareMain.color = body.color;
            if (bareOff != null) bareOff.color = body.color;
            if (cell == null) return;
            // Componentwise product, so steel only ever darkens or shifts the portrait tint.
            main.color = body.color * steel;
            fingers.color = body.color;
            if (off != null) {
                off.color = main.color;
                offFingers.color = body.color;
            }
            if (leaf != null) leaf.color = body.color;
        }

        public void AttachAtTip (UnityEngine.RectTransform effect)
        {
            // Parenting to the weapon makes the effect follow every pose rotation.
            effect.SetParent (main.rectTransform, false);
            var tip = new UnityEngine.Vector2 ((float)cell.tx / cell.w, (float)cell.ty / cell.h);
            effect.anchorMin = effect.anchorMax = tip;
            effect.anchoredPosition = UnityEngine.Vector2.zero;
        }

        /// <summary>Returns the main-hand tip in world space.</summary>
        /// <returns>World position of the main-hand tip.</returns>
        public UnityEngine.Vector3 TipWorld ()
        {
            return TipWorld (0);
        }

        /// <summary>Returns the off hand's tip while the paired weapon is shown.</summary>
        public bool TryOffHandTip (out UnityEngine.Vector3 point)
        {
            // Ready only while the paired off hand is shown.
            bool ready = IsArmed && off != null && off.enabled;
            point = ready ? TipWorld (1) : UnityEngine.Vector3.zero;
            return ready;
        }

        internal UnityEngine.Vector3 TipWorld (int hand)
        {
            var rect = (hand == 0 ? main : off).rectTransform;
            // Tip offset from the pivot, scaled from cell pixels to rect units; the off hand's x
            // is negated because its art is mirrored. With w 100, gx 20, tx 90 and a 50-wide rect,
            // x is 35.
            var local = new UnityEngine.Vector3 ((hand == 0 ? 1 : -1) * (cell.tx - cell.gx) * rect.rect.width / cell.w,
                                                 (cell.ty - cell.gy) * rect.rect.height / cell.h);
            return rect.TransformPoint (local);
        }

        internal float AimHand (int hand, float direction)
        {
            var held = hand == 0 ? main : off;
            // Grip-to-tip vector in rig space, giving the current tip heading.
            var aim = (UnityEngine.Vector2)transform.InverseTransformVector (TipWorld (hand) - held.rectTransform.position);
            float tip = UnityEngine.Mathf.Atan2 (aim.y, aim.x) * UnityEngine.Mathf.Rad2Deg;
            // Signed shortest turn, within -180 to 180, that points the tip along direction.
            return UnityEngine.Mathf.DeltaAngle (tip, direction);
        }

        /// <summary>Returns the turn that aims the tip at a given height.</summary>
        internal float AimAtHeight (int hand, UnityEngine.Quaternion lean, float height, float reach, float limit)
        {
            var rect = body.rectTransform.rect;
            var held = hand == 0 ? main : off;
            // Grip point and leaned tip vector in rig space; height is compared in this space.
            var origin = (UnityEngine.Vector2)transform.InverseTransformPoint (held.rectTransform.position);
            var local = lean * UnityEngine.Vector3.Scale (transform.localScale, transform.InverseTransformVector (TipWorld (hand) - held.rectTransform.position));
            var aim = (UnityEngine.Vector2)local;
            float tip = UnityEngine.Mathf.Atan2 (aim.y, aim.x) * UnityEngine.Mathf.Rad2Deg;
            float requested = 0;
            // The first pass assumes no turn; the second repeats with the wrist travel that the
            // first estimate causes.
            for (int pass = 0; pass < 2; pass++) {
                var wrist = wrists.PreviewTravel (hand, GripAngle (requested), reach);
                // Wrist travel comes in art pixels and is scaled to the portrait's rect.
                var measured = origin + UnityEngine.Vector2.Scale (wrist, new UnityEngine.Vector2 (rect.width / 640, rect.height / 1024));
                var shoulder = (UnityEngine.Vector2)(lean * UnityEngine.Vector3.Scale (transform.localScale, measured));
                // The ratio is clamped to [-1, 1] to keep Asin defined, and the length floored at
                // 1 to avoid dividing by zero; the angle is capped at plus or minus limit.
                requested = UnityEngine.Mathf.DeltaAngle (tip, UnityEngine.Mathf.Clamp (UnityEngine.Mathf.Asin (
                    UnityEngine.Mathf.Clamp ((height - shoulder.y) / UnityEngine.Mathf.Max (1, aim.magnitude), -1, 1)) * UnityEngine.Mathf.Rad2Deg, -limit, limit));
            }
            return requested;
        }

        internal UnityEngine.Vector2 ContactPose (int hand, float degrees, float extension)
        {
            // Poses, reads the tip in rig space, then leaves the hand at rest whatever its earlier
            // pose.
            Pose (hand, degrees, extension);
            var contact = (UnityEngine.Vector2)transform.InverseTransformPoint (TipWorld (hand));
            Pose (hand, 0, 0);
            return contact;
        }

        internal void Stroke (DG.Tweening.Sequence action, int hand, float start, float duration,
                              UnityEngine.Vector2 from, UnityEngine.Vector2 to, DG.Tweening.Ease ease)
        {
            // Unclamped lerp lets overshooting eases carry the pose past both ends.
            action.Insert (start, DG.Tweening.DOVirtual.Float (0, 1, duration, delegate (float t) {
                var p = UnityEngine.Vector2.LerpUnclamped (from, to, t);
                Pose (hand, p.x, p.y);
            }).SetEase (ease));
        }

        /// <summary>Raises the swing and starts its sweeping strike.</summary>
        public UnityEngine.Vector2 WindUpMelee (DG.Tweening.Sequence sequence, float windup, float drive,
                                                bool shieldFirst, UnityEngine.Quaternion bodyLean, float contactHeight)
        {
            // A shield lead uses a fixed -18; otherwise the turn aiming at contactHeight, capped
            // at 53 there and then clamped to plus or minus 112.
            float taught = shieldFirst ? -18 : UnityEngine.Mathf.Clamp (AimAtHeight (0, bodyLean, contactHeight, 0, 53), -112, 112);
            var stroke = MeleeStroke.For (shieldFirst ? "shield" : Motion);
            // With taught 40, AimDuringWindup 0.5 and Backswing 30, start is 20 - 30 = -10;
            // Mathf.Sign treats 0 as positive.
            float start = taught * stroke.AimDuringWindup - UnityEngine.Mathf.Sign (taught) * stroke.Backswing;
            // Measures the contact point at the strike angle, then returns to rest before
            // scheduling.
            Pose (0, taught);
            var contact = (UnityEngine.Vector2)transform.InverseTransformPoint (TipWorld ());
            Pose (0, 0);
            sequence.Insert (0, DG.Tweening.DOVirtual.Float (0, start, windup, delegate (float v) { Pose (0, v); })
                     .SetEase (DG.Tweening.Ease.OutSine));
            float down = drive * stroke.SwingFraction;
            // The strike fills only the last SwingFraction of drive, ending at windup + drive.
            sequence.Insert (windup + drive - down, DG.Tweening.DOVirtual.Float (start, taught, down, delegate (float v) { Pose (0, v); })
                     .SetEase (DG.Tweening.Ease.InQuad));
            if (jaws != null && jaws.isActiveAndEnabled) {
                // Jaws open to 24 during windup and snap to -13 over the last 35 percent of drive.
                sequence.Insert (0, DG.Tweening.DOVirtual.Float (0, 24, windup, jaws.SetAngle)
                         .SetEase (DG.Tweening.Ease.OutSine));
                sequence.Insert (windup + drive * 0.65F, DG.Tweening.DOVirtual.Float (24, -13, drive * 0.35F, jaws.SetAngle)
                         .SetEase (DG.Tweening.Ease.InQuad));
            }
            return contact;
        }

        /// <summary>Carries follow-through, then returns the grip to ready.</summary>
        public void RecoverMelee (DG.Tweening.Sequence sequence, float hold, float duration)
        {
            if (!IsArmed) return;
            // Pole and paired motions pull each hand's reach to -16 while holding its angle, then
            // ease both back to zero.
            if (Motion == "pole" || Motion == "paired") {
                int hands = Motion == "paired" ? 2 : 1;
                for (int hand = 0; hand < hands; hand++) {
                    UnityEngine.Vector2 start = handPoses[hand];
                    var peak = new UnityEngine.Vector2 (start.x, -16);
                    Stroke (sequence, hand, hold, duration * 0.4F, start, peak, DG.Tweening.Ease.OutQuad);
                    Stroke (sequence, hand, hold + duration * 0.4F, duration * 0.6F, peak, UnityEngine.Vector2.zero, DG.Tweening.Ease.InOutSine);
                }
                return;
            }
            if (jaws != null && jaws.isActiveAndEnabled) {
                sequence.Insert (hold, DG.Tweening.DOVirtual.Float (-13, 0, duration, jaws.SetAngle)
                         .SetEase (DG.Tweening.Ease.OutSine));
            }
            // Slack overshoots by 15 percent of the closing angle, capped at 12: 40 gives 46, and
            // 100 gives 112.
            float close = handPoses[0].x, slack = close + UnityEngine.Mathf.Clamp (close * 0.15F, -12, 12);
            // Inserted at 0, so the overshoot fills the hold before recovery.
            sequence.Insert (0, DG.Tweening.DOVirtual.Float (close, slack, hold, delegate (float v) { Pose (0, v); })
                     .SetEase (DG.Tweening.Ease.OutQuad));
            sequence.Insert (hold, DG.Tweening.DOVirtual.Float (slack, 0, duration,
                             delegate (float v) { Pose (0, v); }).SetEase (DG.Tweening.Ease.OutCubic));
            if (off == null || !off.enabled) return;
            float shield = handPoses[1].x;
            sequence.Insert (hold, DG.Tweening.DOVirtual.Float (shield, 0, duration, delegate (float v) { Pose (1, v); })
                     .SetEase (DG.Tweening.Ease.OutSine));
        }

        public void Animate (DG.Tweening.Sequence sequence, bool utility, float windup, float release, float settle)
        {
            // Delegates with a default gesture.
            Animate (sequence, utility, windup, release, settle, default);
        }

        internal void Animate (DG.Tweening.Sequence sequence, bool utility, float windup, float release, float settle, AbilityGesture gesture)
        {
            if (cell == null) return;
            float ready, strike;
            // Ready and strike angles in degrees per motion; unknown motions swing the opposite
            // way.
            switch (Motion) {
                case "cast": (ready, strike) = (19, -30); break;
                case "wand": (ready, strike) = (-9, -36); break;
                case "tome": (ready, strike) = (7, -9); break;
                case "focus": (ready, strike) = (-5, 8); break;
                case "pole": (ready, strike) = (12, -42); break;
                case "heavy": (ready, strike) = (39, -58); break;
                case "axe": (ready, strike) = (32, -50); break;
                case "glaive": (ready, strike) = (27, -48); break;
                case "greatsword": (ready, strike) = (39, -62); break;
                case "shears": (ready, strike) = (-13, -20); break;
                case "stab": (ready, strike) = (-18, -22); break;
                case "swing": (ready, strike) = (19, -48); break;
                default: (ready, strike) = (-13, 40); break;
            }
            if (utility && ClassKey != "mage") (ready, strike) = (12, 5);
            // A timed gesture replaces the table, scaled down for tome and focus and up for wand.
            if (gesture.ReleaseTime > 0) {
                float scale = Motion == "tome" ? 0.28F : Motion == "focus" ? 0.48F : Motion == "wand" ? 1.14F : 1F;
                (ready, strike) = (gesture.Gather.Weapon * scale, gesture.Release.Weapon * scale);
            }
            // Jaws snap only on attacks, never on utility gestures.
            if (!utility && jaws != null && jaws.isActiveAndEnabled)
                Arc (sequence, jaws.SetAngle, 24, -13, windup, release, settle, 0);
            if (Motion == "focus") {
                // Focus weapons shrink, pulse larger, then return to full size.
                sequence.Insert (0, main.rectTransform.DOScale (0.97F, windup).SetEase (DG.Tweening.Ease.InSine));
                sequence.Insert (windup, main.rectTransform.DOScale (1.05F, release).SetEase (DG.Tweening.Ease.OutQuad));
                sequence.Insert (windup + release, main.rectTransform.DOScale (1, settle).SetEase (DG.Tweening.Ease.OutSine));
            }
            if (family.style == "tome")
                sequence.Insert (0, DG.Tweening.DOVirtual.Float (0, 1, windup + release + settle * 0.75F,
                                 leaf.SetTurn).SetEase (DG.Tweening.Ease.InOutSine));
            Arc (sequence, delegate (float degrees) { Pose (0, degrees); }, ready, strike, windup, release, settle, 0);
            if (off != null && off.enabled) {
                // Mirrored angles; the off hand starts 13 percent of settle late and settles in 83
                // percent, finishing just before the main hand.
                Arc (sequence, delegate (float degrees) { Pose (1, degrees); }, -ready, -strike,
                     windup, release, settle * 0.83F, settle * 0.13F);
            }
        }

        float GripAngle (float requested)
        {
            // Only rogues are softened; other classes keep the requested angle.
            if (ClassKey != "rogue") return requested;
            float extra = UnityEngine.Mathf.Max (0, UnityEngine.Mathf.Abs (requested) - 42);
            // Turns beyond 42 degrees are damped: 62 becomes 52, and 100 becomes about 56.9.
            return requested - UnityEngine.Mathf.Sign (requested) * extra * extra / (20 + extra);
        }

        void Pose (int hand, float degrees, float reach = 0)
        {
            var held = hand == 0 ? main : off;
            // No-op until a weapon is fully built.
            if (held == null || wrists == null || cell == null) return;
            var grip = hand == 0 ? fingers : offFingers;
            handPoses[hand] = new UnityEngine.Vector2 (degrees, reach);
            degrees = GripAngle (degrees);
            // The wrist mesh returns the wrist in art pixels and the grip's own angle.
            var wrist = wrists.Turn (hand, degrees, reach, out float gripAngle);
            var size = body.rectTransform.rect.size;
            var shown = new UnityEngine.Vector2 (wrist.x * size.x / 640, wrist.y * size.y / 1024);
            // Weapon and fingers share one anchored position so the grip stays on the hand.
            held.rectTransform.anchoredPosition = grip.rectTransform.anchoredPosition = shown;
            // The main hand rests at restAngle plus roll; the off hand always uses RogueOffRest
            // minus roll.
            held.rectTransform.localRotation = UnityEngine.Quaternion.Euler (0, 0, (hand == 0 ? restAngle + cell.roll
                                                                                       : RogueOffRest - cell.roll) + degrees);
            grip.rectTransform.localRotation = UnityEngine.Quaternion.Euler (0, 0, gripAngle);
        }

        static void Arc (DG.Tweening.Sequence sequence, DG.Tweening.TweenCallback<float> pose,
                         float ready, float strike, float windup, float release, float settle, float offset)
        {
            // Three phases: rise to ready over windup, drive to strike over release, then settle
            // back to 0.
            sequence.Insert (offset, DG.Tweening.DOVirtual.Float (0, ready, windup, pose).SetEase (DG.Tweening.Ease.OutQuad));
            sequence.Insert (offset + windup, DG.Tweening.DOVirtual.Float (ready, strike, release, pose).SetEase (DG.Tweening.Ease.InQuad));
            sequence.Insert (offset + windup + release, DG.Tweening.DOVirtual.Float (strike, 0, settle, pose).SetEase (DG.Tweening.Ease.OutCubic));
        }

        void OnDisable ()
        {
            // Stopping the flourish before resetting keeps it from reposing the layers afterwards.
            equipMotion?.Kill ();
            ResetPose ();
        }

        public void ResetPose ()
        {
            // Closes the page, jaws, focus scale and both hands, in that order.
            if (leaf != null) leaf.SetTurn (0);
            if (jaws != null) jaws.SetAngle (0);
            if (main != null) {
                main.rectTransform.localScale = UnityEngine.Vector3.one;
                Pose (0, 0);
            }
            if (off != null) Pose (1, 0);
        }
    }
}
