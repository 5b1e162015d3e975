/*
 * Shows one ability book entry as a clickable row. It reports the player's pick through the
 * Selected event. Render writes the label, the category and state line, the state colour and the
 * icon tint from the entry data. Selection, focus and hover are three separate flags, and
 * UpdateSelection merges them into one highlight. ApplyPresentationSize switches between a list
 * row and a compact grid cell, and re-runs Render so the text matches the new layout. Source
 * builds the unlock description that UnlockText exposes.
 */
using System;
using TMPro;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Expedition.Client.UI;

/// <summary>Ability book row showing art and explicit unlocked or locked state.</summary>
[DisallowMultipleComponent]
public sealed class AbilityBookEntryView :
    MonoBehaviour,
    ISelectHandler,
    IDeselectHandler,
    IPointerEnterHandler,
    IPointerExitHandler
{
    /// <summary>
    /// Each serialized reference below may be left unassigned; Render and the list layout skip any
    /// that are null.
    /// </summary>
    [SerializeField] private RawImage icon;
    [SerializeField] private TextMeshProUGUI title;
    [SerializeField] private TextMeshProUGUI typeAndState;
    [SerializeField] private Button selectButton;
    [SerializeField] private Image surface;
    [SerializeField] private Image selectionMark;
    /// <summary>
    /// The three highlight flags are tracked separately so that losing hover or focus does not
    /// clear an active selection.
    /// </summary>
    private bool selected;
    private bool focused;
    private bool hovered;
    /// <summary>
    /// Read by Render: when true, the category line is left out of the state text.
    /// </summary>
    private bool compact;
    /// <summary>
    /// Kept so ApplyPresentationSize can call Render again without the caller passing the equipped
    /// state.
    /// </summary>
    private bool isEquipped;

    /// <summary>Entry currently rendered by this view.</summary>
    public AbilityBookEntryData Entry { get; private set; }
    /// <summary>Raised when the player selects this entry.</summary>
    public event Action<AbilityBookEntryData> Selected;
    public Button SelectButton => selectButton;
    /// <summary>
    /// Returns an empty string when no state label is assigned.
    /// </summary>
    public string StateText => typeAndState != null ? typeAndState.text : string.Empty;
    /// <summary>
    /// Empty until an entry has been rendered, because Source returns an empty string for null.
    /// </summary>
    public string UnlockText => Source(Entry);

    private void Awake()
    {
        if (selectButton != null)
        {
            // The listener is removed in OnDestroy, so each button click reaches Select exactly
            // once while this view exists.
            selectButton.onClick.AddListener(Select);
            FantasyControlFeedback.Install(
                selectButton,
                selectionMark != null ? selectionMark.rectTransform : null);
        }
    }
    private void OnDestroy()
    {
        if (selectButton != null) selectButton.onClick.RemoveListener(Select);
    }
    private void Select()
    {
        // Fires only after Render has bound an entry and only while the button is interactable, so
        // a row rendered as not selectable never raises Selected.
        if (Entry != null && selectButton != null && selectButton.interactable)
            Selected?.Invoke(Entry);
    }

    /// <summary>Rebinds icon, state, and disabled-row presentation.</summary>
    public void Render(
        AbilityBookEntryData ability,
        bool equipped,
        bool selectable)
    {
        // The ability argument must not be null, since its fields are read directly below.
        Entry = ability;
        isEquipped = equipped;
        if (title != null) title.text = ability.label;
        if (typeAndState != null)
        {
            string typeText = compact
                ? string.Empty
                : ItemPresentation.Capitalize(ability.category) + "\n";
            // The first match wins: basic abilities show "Always available" even when equipped,
            // and "Equipped" takes priority over "Unlocked".
            typeAndState.text = typeText + (
                ability.basic ? UiText.Get("book.always_available", "Always available") :
                equipped ? UiText.Get("book.equipped", "Equipped") :
                ability.unlocked ? UiText.Get("book.unlocked", "Unlocked") :
                UiText.Get("book.locked", "Locked"));
            // Equipped rows use a green-tinted text colour; every other state uses brown.
            typeAndState.color = equipped
                ? new Color32(40, 86, 65, 255)
                : new Color32(83, 62, 43, 255);
        }
        if (icon != null)
        {
            icon.texture = string.IsNullOrEmpty(ability.icon)
                ? null
                : ClientContent.Load<Texture2D>(ability.icon);
            // Locked abilities get a half-grey tint, so the art stays visible but looks dimmed.
            icon.color = ability.unlocked
                ? Color.white
                : new Color(0.5f, 0.5f, 0.5f, 1f);
        }
        if (selectButton != null) selectButton.interactable = selectable;
    }

    /// <summary>Marks this row as the active ability-book selection.</summary>
    public void SetSelected(bool selected)
    {
        this.selected = selected;
        UpdateSelection();
    }

    public void OnSelect(BaseEventData data)
    {
        focused = true;
        UpdateSelection();
    }

    public void OnDeselect(BaseEventData data)
    {
        focused = false;
        UpdateSelection();
    }

    public void OnPointerEnter(PointerEventData data)
    {
        hovered = true;
        UpdateSelection();
    }

    public void OnPointerExit(PointerEventData data)
    {
        hovered = false;
        UpdateSelection();
    }

    private void UpdateSelection()
    {
        if (surface != null)
        {
            // Only the alpha changes. Focus (0.25) outranks selection (0.15), which outranks hover
            // (0.09); with no flag set the surface is almost transparent (0.015).
            surface.color = new Color(
                0.25f,
                0.16f,
                0.08f,
                focused
                    ? 0.25f
                    : selected
                        ? 0.15f
                        : hovered
                            ? 0.09f
                            : 0.015f);
        }
        if (selectionMark != null)
            selectionMark.gameObject.SetActive(selected || focused || hovered);
        if (title != null)
        {
            title.color = new Color32(53, 37, 25, 255);
            // Hover alone shows the selection mark but does not make the title bold.
            title.fontStyle = selected || focused ? FontStyles.Bold : FontStyles.Normal;
        }
    }

    /// <summary>Applies record or grid presentation dimensions.</summary>
    public void ApplyPresentationSize(float height, bool compact = false)
    {
        this.compact = compact;
        // Renders again so the category line is added or removed for the new layout, keeping the
        // current interactable state as the selectable flag.
        if (Entry != null)
            Render(
                Entry,
                isEquipped,
                selectButton != null && selectButton.interactable);
        if (compact)
        {
            // Fits the icon into the height left above the two text bands. For example, a height
            // of 60 gives 16, which is clamped up to 24, and a height of 80 gives 36.
            float iconSize = Mathf.Clamp(height - 44f, 24f, 42f);
            if (icon != null)
            {
                icon.rectTransform.anchorMin = icon.rectTransform.anchorMax =
                    new Vector2(0.5f, 1f);
                icon.rectTransform.sizeDelta = new Vector2(iconSize, iconSize);
                icon.rectTransform.anchoredPosition =
                    new Vector2(0f, -3f - iconSize * 0.5f);
            }
            // The title and the state text are stacked along the bottom edge: the title fills 22
            // to 45 units above it and the state text fills 0 to 22.
            if (title != null)
            {
                title.rectTransform.anchorMin = Vector2.zero;
                title.rectTransform.anchorMax = new Vector2(1f, 0f);
                title.rectTransform.offsetMin = new Vector2(3f, 22f);
                title.rectTransform.offsetMax = new Vector2(-3f, 45f);
                title.alignment = TextAlignmentOptions.Center;
                title.fontSize = title.fontSizeMax = 16f;
                title.fontSizeMin = 11f;
                title.enableAutoSizing = true;
            }
            if (typeAndState != null)
            {
                typeAndState.rectTransform.anchorMin = Vector2.zero;
                typeAndState.rectTransform.anchorMax = new Vector2(1f, 0f);
                typeAndState.rectTransform.offsetMin = new Vector2(3f, 0f);
                typeAndState.rectTransform.offsetMax = new Vector2(-3f, 22f);
                typeAndState.alignment = TextAlignmentOptions.Center;
                typeAndState.fontSize = typeAndState.fontSizeMax = 12f;
                typeAndState.fontSizeMin = 10f;
                typeAndState.enableAutoSizing = true;
            }
            return;
        }
        // For example, a height of 64 gives a 44-unit icon centred 34 units from the left, with
        // the text starting at 66.
        float size = Mathf.Clamp(height - 20f, 36f, 58f);
        if (icon != null)
        {
            icon.rectTransform.sizeDelta = new Vector2(size, size);
            icon.rectTransform.anchorMin = icon.rectTransform.anchorMax =
                new Vector2(0f, 0.5f);
            icon.rectTransform.anchoredPosition = new Vector2(12f + size * 0.5f, 0f);
        }
        if (title != null)
        {
            // The title fills the upper half of the row and the state text fills the lower half,
            // both starting to the right of the icon.
            title.rectTransform.anchorMin = new Vector2(0f, 0.5f);
            title.rectTransform.anchorMax = new Vector2(1f, 1f);
            title.rectTransform.offsetMin = new Vector2(size + 22f, 0f);
            title.rectTransform.offsetMax = new Vector2(-6f, -4f);
            title.fontSize = title.fontSizeMax = 18f;
            title.fontSizeMin = 12f;
            title.enableAutoSizing = true;
            title.alignment = TextAlignmentOptions.BottomLeft;
        }
        if (typeAndState != null)
        {
            typeAndState.rectTransform.anchorMin = Vector2.zero;
            typeAndState.rectTransform.anchorMax = new Vector2(1f, 0.5f);
            typeAndState.rectTransform.offsetMin = new Vector2(size + 22f, 3f);
            typeAndState.rectTransform.offsetMax = new Vector2(-6f, -2f);
            typeAndState.alignment = TextAlignmentOptions.TopLeft;
            typeAndState.fontSize = typeAndState.fontSizeMax = 13f;
            typeAndState.fontSizeMin = 10f;
            typeAndState.enableAutoSizing = true;
        }
    }

    /// <summary>Formats the presentation-ready unlock source.</summary>
    public static string Source(AbilityBookEntryData ability)
    {
        var unlock = ability?.unlock;
        // Abilities unlocked by foray victories show progress as the foray name, the victories so
        // far and the required count.
        if (unlock != null && unlock.kind == "foray_victories")
        {
            // When no label is set, the foray key is turned into a name by replacing underscores
            // with spaces and capitalizing the result.
            string foray = string.IsNullOrEmpty(unlock.label)
                ? ItemPresentation.Capitalize(unlock.foray_key.Replace('_', ' '))
                : unlock.label;
            return UiText.Get("book.unlock_victories", "{0} victories: {1} / {2}", foray, ability.victories, unlock.count);
        }
        // Any other unlock kind falls back to a fixed description: a class basic ability when
        // basic is set, otherwise a starter ability.
        return ability == null
            ? string.Empty
            : ability.basic
                ? UiText.Get("book.class_basic", "Class basic ability")
                : UiText.Get("book.starter_ability", "Starter ability");
    }
}
