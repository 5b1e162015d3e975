/*
 * Exposes the main menu's play, options and exit buttons as events, attaching click listeners
 * while enabled and detaching them when disabled. It also puts keyboard focus on Play one frame
 * after it is enabled.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class MainMenuPageView : MonoBehaviour
    {
        [SerializeField] private Button playButton;
        [SerializeField] private Button optionsButton;
        [SerializeField] private Button exitButton;

        public event Action PlayRequested;
        public event Action OptionsRequested;
        public event Action ExitRequested;
        public Button PlayButton => playButton;
        public Button OptionsButton => optionsButton;
        public Button ExitButton => exitButton;
        /// <summary>
        /// Reads the text under MenuPanel/Title with line breaks replaced by hyphens, so "A\nB"
        /// becomes "A-B"; a missing title or text component gives null.
        /// </summary>
        public string TitleText => transform.Find("MenuPanel/Title")
            ?.GetComponent<TextMeshProUGUI>()?.text.Replace("\n", "-");

        private void OnEnable()
        {
            if (playButton != null) playButton.onClick.AddListener(Play);
            if (optionsButton != null) optionsButton.onClick.AddListener(Options);
            if (exitButton != null) exitButton.onClick.AddListener(Exit);
            StartCoroutine(FocusNextFrame());
        }

        private void OnDisable()
        {
            if (playButton != null) playButton.onClick.RemoveListener(Play);
            if (optionsButton != null) optionsButton.onClick.RemoveListener(Options);
            if (exitButton != null) exitButton.onClick.RemoveListener(Exit);
        }

        private IEnumerator FocusNextFrame()
        {
            // Waits one frame before selecting, then checks again that an event system and the
            // button still exist.
            yield return null;
            if (EventSystem.current != null && playButton != null)
            {
                EventSystem.current.SetSelectedGameObject(playButton.gameObject);
            }
        }

        /// <summary>
        /// Each button only raises its event; what happens next is left to subscribers.
        /// </summary>
        private void Play() => PlayRequested?.Invoke();
        private void Options() => OptionsRequested?.Invoke();
        private void Exit() => ExitRequested?.Invoke();
    }
}
