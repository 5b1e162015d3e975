/*
 * Exposes the recruit page: a name field, one button per class, create and back buttons and a
 * message line. A class button picks its class and marks it; create and back only raise events,
 * attached while enabled and detached when disabled. Each enable starts from an empty name, the
 * warrior class and no message.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class RecruitPageView : MonoBehaviour
    {
        [SerializeField] private TMP_InputField nameField;
        [SerializeField] private Button warriorButton;
        [SerializeField] private Button mageButton;
        [SerializeField] private Button rogueButton;
        [SerializeField] private Button createButton;
        [SerializeField] private Button backButton;
        [SerializeField] private TextMeshProUGUI message;

        private string classKey = "warrior";

        public event Action CreateRequested;
        public event Action BackRequested;
        public string CharacterName => nameField != null ? nameField.text : string.Empty;
        public string ClassKey => classKey;
        public string Message => message != null ? message.text : string.Empty;

        private void OnEnable()
        {
            if (warriorButton != null) warriorButton.onClick.AddListener(ChooseWarrior);
            if (mageButton != null) mageButton.onClick.AddListener(ChooseMage);
            if (rogueButton != null) rogueButton.onClick.AddListener(ChooseRogue);
            if (createButton != null) createButton.onClick.AddListener(Create);
            if (backButton != null) backButton.onClick.AddListener(Back);
            if (nameField != null) nameField.SetTextWithoutNotify(string.Empty);
            ChooseClass("warrior");
            ShowMessage(string.Empty);
        }

        private void OnDisable()
        {
            if (warriorButton != null) warriorButton.onClick.RemoveListener(ChooseWarrior);
            if (mageButton != null) mageButton.onClick.RemoveListener(ChooseMage);
            if (rogueButton != null) rogueButton.onClick.RemoveListener(ChooseRogue);
            if (createButton != null) createButton.onClick.RemoveListener(Create);
            if (backButton != null) backButton.onClick.RemoveListener(Back);
        }

        /// <summary>
        /// The chosen class's button takes the theme's selected colour and the others its control
        /// colour.
        /// </summary>
        public void ChooseClass(string value)
        {
            classKey = value;
            Mark(warriorButton, value == "warrior");
            Mark(mageButton, value == "mage");
            Mark(rogueButton, value == "rogue");
        }

        public void SetBusy(bool busy)
        {
            if (nameField != null) nameField.interactable = !busy;
            if (warriorButton != null) warriorButton.interactable = !busy;
            if (mageButton != null) mageButton.interactable = !busy;
            if (rogueButton != null) rogueButton.interactable = !busy;
            if (createButton != null) createButton.interactable = !busy;
            if (backButton != null) backButton.interactable = !busy;
        }

        public void ShowMessage(string text)
        {
            if (message != null) message.text = text ?? string.Empty;
        }

        private static void Mark(Button button, bool chosen)
        {
            if (button != null && button.targetGraphic != null)
                button.targetGraphic.color = chosen ? FantasyUiTheme.Selected : FantasyUiTheme.Control;
        }

        private void ChooseWarrior() => ChooseClass("warrior");
        private void ChooseMage() => ChooseClass("mage");
        private void ChooseRogue() => ChooseClass("rogue");
        private void Create() => CreateRequested?.Invoke();
        private void Back() => BackRequested?.Invoke();
    }
}
