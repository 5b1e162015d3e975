/*
 * Renders the combat page from an expedition snapshot, or shows a restore placeholder while there
 * is no snapshot. Render handles one snapshot: it themes the panels, fills both combatant cards,
 * sizes them, fills the boss strategy card and rebuilds the ability buttons. LateUpdate runs every
 * frame after that. It re-checks whether the screen is compact, resizes fonts, spacing, the
 * strategy card and the command dock, and then fits the world stage to the viewport. The two paths
 * share the cached sizes and the boss text fields, so the text chosen in Render is replaced on the
 * next frame whenever the compact state has changed.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class CombatPageView : MonoBehaviour
    {
        /// <summary>
        /// Whether this is assigned picks the layout mode. When present, the combatant cards
        /// collapse and status chips are not rendered. When absent, the cards keep fixed heights
        /// that grow with the number of statuses.
        /// </summary>
        [SerializeField] private CombatWorldStage worldStage;
        [SerializeField] private ScrollRect pageScroll;
        [SerializeField] private TextMeshProUGUI zone;
        [SerializeField] private TextMeshProUGUI encounter;
        [SerializeField] private RectTransform progress;
        [SerializeField] private LayoutElement stageSize;
        [SerializeField] private LayoutElement playerCardSize;
        [SerializeField] private LayoutElement monsterCardSize;
        [SerializeField] private LayoutElement playerStatusSize;
        [SerializeField] private LayoutElement monsterStatusSize;
        [SerializeField] private TextMeshProUGUI playerName;
        [SerializeField] private TextMeshProUGUI playerLevel;
        [SerializeField] private TextMeshProUGUI playerHp;
        [SerializeField] private Image playerHpFill;
        [SerializeField] private RawImage playerPortrait;
        [SerializeField] private RectTransform playerStatuses;
        [SerializeField] private TextMeshProUGUI monsterName;
        [SerializeField] private TextMeshProUGUI monsterLevel;
        [SerializeField] private TextMeshProUGUI monsterHp;
        [SerializeField] private Image monsterHpFill;
        [SerializeField] private RawImage monsterPortrait;
        [SerializeField] private TextMeshProUGUI missingMonsterArt;
        [SerializeField] private RectTransform monsterStatuses;
        [SerializeField] private TextMeshProUGUI turnHint;
        [SerializeField] private TextMeshProUGUI bossStrategy;
        /// <summary>
        /// Full strategy text, with the current intent appended when there is one. It is shown on
        /// wide screens and always used as the tooltip.
        /// </summary>
        private string fullBossStrategy = string.Empty;
        private string bossIntentText = string.Empty;
        /// <summary>
        /// Intent text cut to the first sentence of its description, shown instead of the full
        /// strategy when the screen is compact.
        /// </summary>
        private string compactBossIntent = string.Empty;
        /// <summary>
        /// Recomputed every LateUpdate, so Render sees the value from the previous frame.
        /// </summary>
        private bool compactBattle;
        /// <summary>
        /// Strategy and zone font sizes start at zero and capture the authored size the first time
        /// LateUpdate runs. That lets the compact overrides be undone later.
        /// </summary>
        private float strategyFontSize;
        private float zoneFontSize;
        /// <summary>
        /// Minus one marks that the scroll content's authored spacing has not been captured yet.
        /// Zero is a valid spacing, so it cannot serve as the marker.
        /// </summary>
        private float contentSpacing = -1;
        [SerializeField] private RectTransform attackActions;
        [SerializeField] private RectTransform utilityActions;
        [SerializeField] private ResponsiveLinearLayoutGroup commandLayout;
        [SerializeField] private Button retryButton;
        [SerializeField] private CombatAbilityView abilityPrefab;
        [SerializeField] private CombatStatusChipView statusPrefab;
        [SerializeField] private HoverTooltipView tooltip;
        public string BossStrategyText => fullBossStrategy;
        public CombatWorldStage WorldStage => worldStage;
        public Button RetryButton => retryButton;
        public string ZoneText => zone != null ? zone.text : string.Empty;
        public RectTransform AttackActions => attackActions;
        /// <summary>
        /// Raised with the ability and the snapshot revision it was rendered for, forwarded from
        /// whichever ability view was clicked.
        /// </summary>
        public event Action<AbilityData, int> AbilitySelected;

        public void SetTooltip(HoverTooltipView view) => tooltip = view;

        /// <summary>
        /// Only runs in play mode, so inspecting the object in the editor does not rewrite the
        /// layout elements.
        /// </summary>
        private void OnEnable() { if (Application.isPlaying) RefreshLayout(); }
        private void OnRectTransformDimensionsChange() { if (Application.isPlaying) RefreshLayout(); }
        /// <summary>
        /// Forces the command layout to be horizontal. Each action column's parent gets zero
        /// minimum and preferred width and a flexible width of 1, so the two columns split the dock
        /// evenly whatever their content.
        /// </summary>
        private void RefreshLayout()
        {
            if (commandLayout == null) return;
            commandLayout.Vertical = false;
            foreach (var actions in new[] { attackActions, utilityActions })
            {
                var element = actions != null && actions.parent != null ? actions.parent.GetComponent<LayoutElement>() : null;
                if (element == null) continue;
                element.minWidth = element.preferredWidth = 0;
                element.maxWidth = float.MaxValue;
                element.flexibleWidth = 1;
            }
        }

        /// <summary>
        /// heading and failure replace the default header and hint texts when given. The retry
        /// button is shown so the player can try the restore again.
        /// </summary>
        public void ShowRestoreState(string heading = null, string failure = null)
        {
            ZoneAmbiencePlayer.Set(this, null);
            if (zone != null) zone.transform.parent.parent.gameObject.SetActive(true);
            if (encounter != null)
            {
                // Moves the encounter label out of its summary group into the zone's row and hides
                // the group. After the move the parent name no longer matches, so later calls skip
                // this.
                if (zone != null && encounter.transform.parent.name == "EncounterSummary")
                {
                    encounter.transform.parent.gameObject.SetActive(false);
                    encounter.transform.SetParent(zone.transform.parent, false);
                    encounter.alignment = TextAlignmentOptions.Left;
                }
                encounter.gameObject.SetActive(true);
            }
            if (worldStage != null) { worldStage.Clear(); worldStage.gameObject.SetActive(false); }
            if (stageSize != null && worldStage != null) stageSize.gameObject.SetActive(false);
            if (zone != null) zone.text = heading ?? UiText.Get("combat.restore.heading", "An unfinished adventure awaits");
            if (encounter != null) encounter.text = UiText.Get("combat.restore.checking", "Restoring your expedition...");
            // Caps the header at 80 preferred height with no minimum, so the short placeholder
            // text does not keep the full combat header height.
            if (zone != null) { var zone = this.zone.transform.parent.parent.GetComponent<LayoutElement>(); if (zone != null) { zone.minHeight = 0; zone.preferredHeight = 80; } }
            if (turnHint != null) turnHint.text = failure ?? UiText.Get("combat.restore.wait", "Please wait, then retry if necessary.");
            // Removes every ability button and status chip left from an earlier render.
            Clear(attackActions); Clear(utilityActions); Clear(playerStatuses); Clear(monsterStatuses);
            if (bossStrategy != null) bossStrategy.transform.parent.gameObject.SetActive(false);
            if (retryButton != null) retryButton.gameObject.SetActive(true);
        }

        public void Render(ExpeditionSnapshot snapshot, CharacterData hero, bool busy)
        {
            // A null snapshot means there is nothing to fight yet, so the restore placeholder is
            // shown instead.
            if (snapshot == null) { ShowRestoreState(); return; }
            // Daily boss runs use their own ambience key regardless of zone.
            ZoneAmbiencePlayer.Set(this, snapshot.activity_kind == "daily_boss" ? "daily_boss" : snapshot.zone_key);
            CombatPresentationTheme.Dock(transform.Find("CommandDock"));
            if (playerCardSize != null) CombatPresentationTheme.Paper(playerCardSize.GetComponent<Image>());
            if (monsterCardSize != null) CombatPresentationTheme.Paper(monsterCardSize.GetComponent<Image>());
            if (zone != null) CombatPresentationTheme.Paper(zone.transform.parent.parent.GetComponent<Image>());
            if (zone != null) zone.color = ParchmentUiTheme.Ink;
            if (encounter != null) encounter.color = ParchmentUiTheme.MutedInk;
            if (bossStrategy != null) { CombatPresentationTheme.Paper(bossStrategy.transform.parent.GetComponent<Image>()); bossStrategy.color = ParchmentUiTheme.Ink; }
            if (worldStage != null)
            {
                worldStage.gameObject.SetActive(true);
                worldStage.RenderSolo(snapshot, busy);
                // Counts the stage's ongoing presentation as busy, so the hint and ability buttons
                // treat the turn as resolving until the stage finishes.
                busy |= worldStage.IsPresenting;
            }
            if (retryButton != null) retryButton.gameObject.SetActive(false);
            // Falls back to the capitalized zone key when the display name is empty.
            if (zone != null) zone.text = !string.IsNullOrEmpty(snapshot.zone) ? snapshot.zone : ItemPresentation.Capitalize(snapshot.zone_key);
            CombatPresentationTheme.EncounterProgress(progress, snapshot.encounter_count, snapshot.encounter_index, playerHpFill != null ? playerHpFill.sprite : null);
            // The label returned here replaces the encounter field, and every later use of the
            // field, LateUpdate included, works on it.
            encounter = CombatPresentationTheme.EncounterCounter(progress, zone, encounter, snapshot.encounter_index, snapshot.encounter_count);
            SetCombatant(snapshot.player, hero != null ? hero.level : 0, playerName, playerLevel, playerHp, playerHpFill, playerPortrait, true);
            SetCombatant(snapshot.monster, snapshot.monster != null ? snapshot.monster.level : 0, monsterName, monsterLevel, monsterHp, monsterHpFill, monsterPortrait, false);
            if (missingMonsterArt != null) missingMonsterArt.gameObject.SetActive(monsterPortrait == null || monsterPortrait.texture == null);
            // With a world stage both chip lists get null, which only clears them.
            RenderStatuses(playerStatuses, worldStage == null ? snapshot.player_statuses : null);
            RenderStatuses(monsterStatuses, worldStage == null ? snapshot.monster_statuses : null);
            // Each status beyond the first two adds 32 pixels. For example, five statuses give (5
            // - 2) * 32 = 96 extra, and one or two give 0.
            var playerStatusHeight = Mathf.Max(0, (snapshot.player_statuses != null ? snapshot.player_statuses.Length : 0) - 2) * 32f;
            var monsterStatusHeight = Mathf.Max(0, (snapshot.monster_statuses != null ? snapshot.monster_statuses.Length : 0) - 2) * 32f;
            if (worldStage != null)
            {
                if (stageSize != null) stageSize.gameObject.SetActive(true);
                // The null status data makes each call count zero statuses, so both cards collapse
                // to zero height. As a result the stage row below is hidden.
                var playerHeight = CompactCombatant(playerPortrait, playerName, playerLevel, playerHp, playerHpFill, playerStatuses, playerStatusSize, playerCardSize, null);
                var monsterHeight = CompactCombatant(monsterPortrait, monsterName, monsterLevel, monsterHp, monsterHpFill, monsterStatuses, monsterStatusSize, monsterCardSize, null);
                SetHeight(stageSize, Mathf.Max(playerHeight, monsterHeight));
                if (stageSize != null) stageSize.gameObject.SetActive(playerHeight > 0 || monsterHeight > 0);
                var row = stageSize != null ? stageSize.GetComponent<HorizontalLayoutGroup>() : null;
                if (row != null) row.childForceExpandHeight = false;
                var versus = stageSize != null ? stageSize.transform.Find("Versus") : null;
                if (versus != null) versus.gameObject.SetActive(false);
            }
            else
            {
                // Fixed-card mode: the status strip is 72, the card 246 and the stage 255, each
                // plus the extra status height. With five player statuses the player card is 246 +
                // 96 = 342.
                SetHeight(playerStatusSize, 72f + playerStatusHeight); SetHeight(monsterStatusSize, 72f + monsterStatusHeight);
                SetHeight(playerCardSize, 246f + playerStatusHeight); SetHeight(monsterCardSize, 246f + monsterStatusHeight);
                SetHeight(stageSize, 255f + Mathf.Max(playerStatusHeight, monsterStatusHeight));
            }
            if (turnHint != null) turnHint.text = busy ? UiText.Get("combat.command.resolving", "Resolving the clash...") : UiText.Get("combat.command.choose", "Choose an action");
            if (bossStrategy != null)
            {
                var boss = snapshot.activity_kind == "daily_boss";
                bossStrategy.transform.parent.gameObject.SetActive(boss);
                if (boss)
                {
                    var intent = snapshot.monster?.intent;
                    // The daily boss record's strategy wins over the monster's own, and an empty
                    // string is used when neither is set.
                    fullBossStrategy = snapshot.daily_boss?.strategy ?? snapshot.monster?.strategy ?? string.Empty;
                    bossIntentText = intent != null
                        ? UiText.Get("combat.boss.preparing", "Preparing: {0} | {1} enemy turn(s)\n{2}", intent.label, intent.remaining, intent.description)
                        : UiText.Get("combat.boss.strategy_hint", "Boss strategy — hover or focus for details");
                    if (intent != null) fullBossStrategy += "\n\n" + bossIntentText;
                    var detail = intent?.description ?? string.Empty;
                    // Keeps the description up to and including its first period. "Charges. Then
                    // strikes." becomes "Charges.", and text with no period is kept whole.
                    var sentenceEnd = detail.IndexOf('.');
                    if (sentenceEnd >= 0) detail = detail.Substring(0, sentenceEnd + 1);
                    compactBossIntent = intent != null
                        ? UiText.Get("combat.boss.preparing", "Preparing: {0} | {1} enemy turn(s)\n{2}", intent.label, intent.remaining, detail)
                        : bossIntentText;
                    // Uses the compact state from the last frame. LateUpdate rewrites this text
                    // every frame while the card is active.
                    bossStrategy.text = compactBattle ? compactBossIntent : fullBossStrategy;
                    var card = bossStrategy.transform.parent.gameObject;
                    // The trigger and button are reused when already present, so repeated renders
                    // add nothing new. The tooltip always shows the full strategy.
                    var trigger = card.TryGetComponent<HoverTooltipTrigger>(out var existingTrigger) ? existingTrigger : card.AddComponent<HoverTooltipTrigger>();
                    trigger.SetView(tooltip);
                    trigger.SetText(fullBossStrategy);
                    var button = card.TryGetComponent<Button>(out var existingButton) ? existingButton : card.AddComponent<Button>();
                    // The button makes the card selectable for focus without any visual
                    // transition. raycastTarget lets pointer hover reach the text.
                    button.transition = Selectable.Transition.None;
                    bossStrategy.raycastTarget = true;
                }
            }
            RenderActions(snapshot.actions, snapshot.revision, busy);
        }

        private void LateUpdate()
        {
            // Compact mode is derived from this page's own rect every frame, so rotation or
            // resizing switches layouts without a new snapshot.
            compactBattle = CombatActionLayout.IsCompact((RectTransform)transform);
            if (zone != null) zone.transform.parent.parent.gameObject.SetActive(true);
            if (encounter != null && worldStage != null && worldStage.gameObject.activeSelf)
            {
                encounter.gameObject.SetActive(true);
                var header = zone.transform.parent.parent.GetComponent<LayoutElement>();
                var row = zone.transform.parent.parent.GetComponent<HorizontalLayoutGroup>();
                if (header != null)
                {
                    // The header is at least 52 tall and grows to the preferred height of its
                    // horizontal row when that is larger.
                    header.minHeight = header.preferredHeight = Mathf.Max(52f, row != null ? row.preferredHeight : 52f);
                    header.maxHeight = float.MaxValue;
                }
                if (zoneFontSize <= 0) zoneFontSize = zone.fontSize;
                zone.fontSize = compactBattle ? 20f : zoneFontSize;
            }
            var contentLayout = pageScroll != null && pageScroll.content != null ? pageScroll.content.GetComponent<VerticalLayoutGroup>() : null;
            if (contentLayout != null)
            {
                if (contentSpacing < 0) contentSpacing = contentLayout.spacing;
                // Compact screens tighten the scroll content to 6 spacing and otherwise restore
                // the captured original.
                contentLayout.spacing = compactBattle ? 6f : contentSpacing;
            }
            CombatPresentationTheme.FitDockInsets(commandLayout);
            foreach (var actions in new[] { attackActions, utilityActions })
            {
                // Buttons stay compact whenever a world stage is assigned, not only on small
                // screens.
                var compact = worldStage != null || compactBattle;
                CombatActionLayout.Arrange(actions, compact);
                foreach (var ability in actions.GetComponentsInChildren<CombatAbilityView>()) ability.SetCompact(compact);
                // Each action column's parent must hold a child named "Heading" with a
                // LayoutElement; its height and font shrink in compact mode.
                var heading = actions.parent.Find("Heading").GetComponent<LayoutElement>();
                heading.preferredHeight = compact ? 20f : 30f;
                var text = heading.GetComponent<TextMeshProUGUI>();
                if (text != null) text.fontSize = compact ? 16f : 22f;
            }
            // The turn hint is shown only while the world stage is inactive.
            if (turnHint != null && worldStage != null) turnHint.gameObject.SetActive(!worldStage.gameObject.activeSelf);
            if (bossStrategy != null && bossStrategy.gameObject.activeInHierarchy)
            {
                if (strategyFontSize <= 0) strategyFontSize = bossStrategy.fontSize;
                bossStrategy.fontSize = compactBattle ? 16f : strategyFontSize;
                bossStrategy.text = compactBattle ? compactBossIntent : fullBossStrategy;
                var textParent = (RectTransform)bossStrategy.transform.parent;
                // The inset vector is read as left x, bottom y, right z, top w, as the padding
                // mapping below shows.
                var inset = CombatPresentationTheme.PaperInsets(textParent.GetComponent<Image>(), 2);
                var group = textParent.GetComponent<VerticalLayoutGroup>();
                if (group != null)
                {
                    var padding = group.padding;
                    // Padding is reassigned only when it differs, because assigning a new
                    // RectOffset every frame would mark the layout dirty each frame.
                    if (padding.left != inset.x || padding.right != inset.z || padding.top != inset.w || padding.bottom != inset.y)
                        group.padding = new RectOffset((int)inset.x, (int)inset.z, (int)inset.w, (int)inset.y);
                }
                else
                {
                    bossStrategy.rectTransform.offsetMin = new Vector2(inset.x, inset.y);
                    bossStrategy.rectTransform.offsetMax = new Vector2(-inset.z, -inset.w);
                }
                var usableWidth = textParent.rect.width - inset.x - inset.z;
                if (usableWidth > 0)
                {
                    // The card height is the text's preferred height at the usable width plus the
                    // top and bottom insets, rounded up. Text 41.3 tall with insets of 8 and 8
                    // gives 58. Min, preferred and max are all pinned to it.
                    var preferred = Mathf.Ceil(bossStrategy.GetPreferredValues(bossStrategy.text, usableWidth, 0).y + inset.w + inset.y);
                    var height = textParent.GetComponent<LayoutElement>();
                    if (height != null) height.minHeight = height.preferredHeight = height.maxHeight = preferred;
                }
            }
            // Runs after the strategy card is resized, so the dock is measured after this frame's
            // heading and button changes.
            FitCommandDockHeight();
            // Reserves a fixed 156 + 56 + 32 = 244 when fitting the stage to the scroll viewport.
            if (worldStage != null) worldStage.FitHeightToViewport(pageScroll, 156f + 56f + 32f);
        }

        /// <summary>
        /// Sets the dock's LayoutElement height from its active, non-ignored children. Vertical
        /// stacking adds the heights plus spacing between them, and horizontal takes the tallest.
        /// With children of 100 and 120, 10 vertical padding and spacing 8, vertical gives 238 and
        /// horizontal gives 130.
        /// </summary>
        private void FitCommandDockHeight()
        {
            if (commandLayout == null) return;
            int count = 0; float stack = 0f;
            foreach (RectTransform child in commandLayout.transform)
            {
                if (!child.gameObject.activeSelf) continue;
                var childElement = child.GetComponent<LayoutElement>();
                if (childElement != null && childElement.ignoreLayout) continue;
                var preferred = LayoutUtility.GetPreferredHeight(child);
                stack = commandLayout.Vertical ? stack + preferred : Mathf.Max(stack, preferred);
                count++;
            }
            var height = commandLayout.padding.vertical + stack + (commandLayout.Vertical ? Mathf.Max(0, count - 1) * commandLayout.spacing : 0f);
            // A LayoutElement is added the first time if the dock has none.
            var element = commandLayout.TryGetComponent<LayoutElement>(out var existingElement) ? existingElement : commandLayout.gameObject.AddComponent<LayoutElement>();
            // Changes under half a pixel are ignored, so running every frame does not trigger a
            // layout rebuild every frame.
            if (Mathf.Abs(element.preferredHeight - height) < .5f && Mathf.Abs(element.minHeight - height) < .5f) return;
            element.minHeight = element.preferredHeight = height; element.maxHeight = float.MaxValue; element.flexibleHeight = 0f;
            LayoutRebuilder.MarkLayoutForRebuild((RectTransform)transform);
        }


        /// <summary>
        /// Hides the portrait, name, HP text, HP bar and level, and keeps only the status area. The
        /// returned height is 8 plus 32 per non-null status, for example 104 for three, or 0 with
        /// none, which callers use to hide the stage.
        /// </summary>
        private static float CompactCombatant(RawImage portrait, TextMeshProUGUI name, TextMeshProUGUI level,
            TextMeshProUGUI hp, Image hpFill, RectTransform statuses, LayoutElement statusSize, LayoutElement cardSize, StatusData[] data)
        {
            if (portrait != null) portrait.transform.parent.gameObject.SetActive(false);
            if (name != null) name.gameObject.SetActive(false);
            if (hp != null) hp.gameObject.SetActive(false);
            if (hpFill != null) hpFill.transform.parent.gameObject.SetActive(false);
            if (level != null)
            {
                level.gameObject.SetActive(false);
                var levelElement = level.GetComponent<LayoutElement>();
                // The level element keeps an 18 pixel height even though it is hidden.
                if (levelElement != null) { levelElement.minHeight = 0; SetHeight(levelElement, 18f); }
            }
            int active = 0;
            foreach (var status in data ?? new StatusData[0]) if (status != null) active++;
            if (statuses != null) statuses.gameObject.SetActive(active > 0);
            if (statusSize != null) statusSize.minHeight = 0;
            SetHeight(statusSize, active * 32f);
            var height = active > 0 ? 8f + active * 32f : 0f;
            if (cardSize != null)
            {
                cardSize.minHeight = 0; SetHeight(cardSize, height);
                var cardLayout = cardSize.GetComponent<HorizontalLayoutGroup>();
                // Tight 4 pixel padding and no spacing keep the collapsed card at exactly the
                // computed height.
                if (cardLayout != null) { cardLayout.padding = new RectOffset(4, 4, 4, 4); cardLayout.spacing = 0; cardLayout.childForceExpandHeight = false; }
                var column = level != null ? level.transform.parent.GetComponent<VerticalLayoutGroup>() : null;
                if (column != null) column.spacing = 0;
            }
            return height;
        }

        /// <summary>
        /// Fills one card. A null combatant shows placeholder name, level and "- / -" HP, an empty
        /// bar and no portrait.
        /// </summary>
        private void SetCombatant(CombatantData value, int level, TextMeshProUGUI name, TextMeshProUGUI levelLabel, TextMeshProUGUI hpLabel, Image hpFill, RawImage portrait, bool player)
        {
            if (name != null) name.text = value != null ? value.name : player ? UiText.Get("combat.actor.traveller", "Traveller") : UiText.Get("combat.actor.unfriendly", "Something unfriendly");
            // A level of 0 means unknown. The player then shows "Ready" and the monster "-".
            if (levelLabel != null) levelLabel.text = level > 0 ? UiText.Get("combat.actor.level", "Level {0}", level) : player ? UiText.Get("combat.actor.ready", "Ready") : "-";
            if (hpLabel != null) hpLabel.text = value != null ? value.hp + " / " + value.max_hp : "- / -";
            // Dividing by at least 1 avoids division by zero, and the clamp keeps overhealed or
            // negative HP inside the bar. For example, 30 of 120 fills a quarter.
            if (hpFill != null) hpFill.fillAmount = value != null ? Mathf.Clamp01((float)value.hp / Mathf.Max(1, value.max_hp)) : 0;
            // Players use the class portrait. Monsters prefer their explicit portrait asset path
            // and otherwise use the catalog entry for their key.
            if (portrait != null) portrait.texture = value == null ? null
                : player ? QuaveZoVisualCatalog.ClassPortrait(value.class_key)
                : !string.IsNullOrWhiteSpace(value.assets?.portrait) ? ClientContent.Load<Texture2D>(value.assets.portrait)
                : QuaveZoVisualCatalog.MonsterPortrait(value.key);
            if (portrait != null && portrait.texture != null)
            {
                var fitter = portrait.GetComponent<AspectRatioFitter>();
                // Matches the fitter to the loaded texture so the portrait is not stretched.
                if (fitter != null) fitter.aspectRatio = (float)portrait.texture.width / portrait.texture.height;
            }
        }

        /// <summary>
        /// Always clears first, so passing null empties the host. Null entries in the array are
        /// skipped.
        /// </summary>
        private void RenderStatuses(RectTransform host, StatusData[] statuses)
        {
            Clear(host);
            if (host == null || statusPrefab == null || statuses == null) return;
            foreach (var status in statuses)
                if (status != null) Instantiate(statusPrefab, host).Render(status, tooltip);
        }

        /// <summary>
        /// Rebuilds both action columns from scratch on every render, so old views and their
        /// Selected handlers are destroyed with them.
        /// </summary>
        private void RenderActions(AbilityData[] actions, int revision, bool busy)
        {
            Clear(attackActions); Clear(utilityActions);
            if (abilityPrefab == null || actions == null) return;
            Button firstCommand = null;
            foreach (var ability in actions)
            {
                // These two ability ids never get a button, and null entries are skipped.
                if (ability == null || ability.id == "dungeon_guard" || ability.id == "basic_attack") continue;
                // Anything not in the "utility" category, including a missing category, goes to
                // the attack column.
                var host = ability.category == "utility" ? utilityActions : attackActions;
                if (host == null) continue;
                var view = Instantiate(abilityPrefab, host);
                view.Render(ability, revision, busy, tooltip, commandLayout != null ? commandLayout.transform as RectTransform : null);
                view.Selected += ForwardAbility;
                if (firstCommand == null && view.Button != null && view.Button.interactable) firstCommand = view.Button;
            }

            // Focuses the first interactable button only when nothing active is selected. This
            // gives keyboard and gamepad users a starting point without taking focus away from a
            // control they are already on.
            var current = EventSystem.current;
            if (firstCommand != null && current != null && (current.currentSelectedGameObject == null || !current.currentSelectedGameObject.activeInHierarchy))
                current.SetSelectedGameObject(firstCommand.gameObject);
        }

        private void ForwardAbility(AbilityData ability, int revision) { AbilitySelected?.Invoke(ability, revision); }
        /// <summary>
        /// Pins preferred and max height and disables growth. Minimum height is left alone, which
        /// is why callers zero it first where needed.
        /// </summary>
        private static void SetHeight(LayoutElement element, float height)
        {
            if (element == null) return;
            element.preferredHeight = height;
            element.maxHeight = height;
            element.flexibleHeight = 0;
        }

        /// <summary>
        /// Walks backwards so indices stay valid. Children are deactivated before Destroy because
        /// Unity removes them only at the end of the frame, and until then they would still count
        /// in layout.
        /// </summary>
        private static void Clear(RectTransform host)
        {
            if (host == null) return;
            for (var index = host.childCount - 1; index >= 0; index--)
            {
                var child = host.GetChild(index).gameObject;
                child.SetActive(false);
                Destroy(child);
            }
        }
    }
}
