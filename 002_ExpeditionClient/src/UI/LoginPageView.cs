/*
 * Drives a sign-in and registration form: it shows or hides the registration-only fields, keeps
 * labels in step with the mode and busy state, and turns button clicks, field submits and Enter
 * presses into events for other code to handle. Callers wrap their work in SetBusy, which locks
 * every control and remembers the focused one to restore afterwards. SetWebsiteWaiting then
 * reopens the website and back buttons so a pending browser sign-in can be cancelled. Update adds
 * Tab and Shift+Tab cycling through a fixed focus order and ignores keys while an IME composition
 * is in progress.
 */
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class LoginPageView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI welcomeTitle;
        [SerializeField] private TextMeshProUGUI welcomeSubtitle;
        [SerializeField] private TextMeshProUGUI formTitle;
        [SerializeField] private TMP_InputField username;
        [SerializeField] private TMP_InputField email;
        [SerializeField] private TMP_InputField password;
        [SerializeField] private TMP_InputField confirmPassword;
        [SerializeField] private TextMeshProUGUI accountHelp;
        [SerializeField] private TextMeshProUGUI message;
        [SerializeField] private Button submitButton;
        [SerializeField] private TextMeshProUGUI submitLabel;
        [FormerlySerializedAs("toggleButton")] [SerializeField] private Button registerButton;
        [FormerlySerializedAs("toggleLabel")] [SerializeField] private TextMeshProUGUI registerLabel;
        [SerializeField] private Button backButton;
        [SerializeField] private Button websiteButton;
        [SerializeField] private TextMeshProUGUI websiteLabel;
        /// <summary>
        /// Tab order for keyboard cycling and also the set of controls SetBusy locks; built in
        /// OnEnable, so it is null before the first enable.
        /// </summary>
        private Selectable[] focusOrder;
        /// <summary>
        /// The control inside this page that was selected when busy began; restored when busy ends,
        /// then cleared.
        /// </summary>
        private Selectable focusBeforeBusy;
        private bool busy;
        /// <summary>
        /// Time.frameCount of the last accepted submit; -1 matches no frame, so the first submit
        /// always passes.
        /// </summary>
        private int submittedFrame = -1;
        /// <summary>
        /// True while a website sign-in is pending; lets Back and the website button work even
        /// while busy.
        /// </summary>
        private bool websiteWaiting;
        public event Action SubmitRequested;
        public event Action RegisterRequested;
        public event Action BackRequested;
        public event Action WebsiteSignInRequested;

        /// <summary>
        /// These accessors return an empty string when the field is unassigned, never null.
        /// </summary>
        public string Username => username == null ? string.Empty : username.text;
        public string Email => email == null ? string.Empty : email.text;
        public string Password => password == null ? string.Empty : password.text;
        public string ConfirmPassword => confirmPassword == null ? string.Empty : confirmPassword.text;
        public bool IsRegistering { get; private set; }
        public string Message => message == null ? string.Empty : message.text;
        public Button SubmitButton => submitButton;
        public TMP_InputField PasswordField => password;
        public TMP_InputField UsernameField => username;
        public TMP_InputField EmailField => email;
        public TMP_InputField ConfirmPasswordField => confirmPassword;
        public Button RegisterButton => registerButton;
        public Button BackButton => backButton;
        public Button WebsiteButton => websiteButton;

        private void OnEnable()
        {
            if (submitButton != null) submitButton.onClick.AddListener(Submit);
            if (registerButton != null) registerButton.onClick.AddListener(Register);
            if (backButton != null) backButton.onClick.AddListener(Back);
            if (websiteButton != null) websiteButton.onClick.AddListener(WebsiteSignIn);
            if (username != null) username.onSubmit.AddListener(SubmitFromField);
            if (email != null) email.onSubmit.AddListener(SubmitFromField);
            if (password != null) password.onSubmit.AddListener(SubmitFromField);
            if (confirmPassword != null) confirmPassword.onSubmit.AddListener(SubmitFromField);
            // Array order is the Tab order: fields first, then submit, website, register, back.
            // Null entries are kept and skipped wherever the array is walked.
            focusOrder = new Selectable[] { username, email, password, confirmPassword, submitButton, websiteButton, registerButton, backButton };
            // Each enable returns the form to sign-in mode with empty passwords and focus on the
            // username, unless busy is still set, in which case SetRegistering returns early.
            ResetForm();
        }

        private void OnDisable()
        {
            if (submitButton != null) submitButton.onClick.RemoveListener(Submit);
            // Stops a pending FocusNextFrame so it cannot select a field after the page is hidden.
            StopAllCoroutines();
            if (registerButton != null) registerButton.onClick.RemoveListener(Register);
            if (backButton != null) backButton.onClick.RemoveListener(Back);
            if (websiteButton != null) websiteButton.onClick.RemoveListener(WebsiteSignIn);
            if (username != null) username.onSubmit.RemoveListener(SubmitFromField);
            if (email != null) email.onSubmit.RemoveListener(SubmitFromField);
            if (password != null) password.onSubmit.RemoveListener(SubmitFromField);
            if (confirmPassword != null) confirmPassword.onSubmit.RemoveListener(SubmitFromField);
            // Passwords are wiped whenever the page is disabled, so they are not there at the next
            // showing.
            ClearPasswords();
        }

        public void ResetForm()
        {
            SetRegistering(false);
        }

        public void SetRegistering(bool registering)
        {
            // Mode changes are refused while busy, so the visible fields cannot change under a
            // pending request.
            if (busy) return;
            IsRegistering = registering;
            ClearPasswords();
            // The field's parent object is toggled rather than the field, so everything in that
            // parent is shown or hidden with it.
            if (email != null) email.transform.parent.gameObject.SetActive(registering);
            if (confirmPassword != null) confirmPassword.transform.parent.gameObject.SetActive(registering);
            if (accountHelp != null) accountHelp.gameObject.SetActive(!registering);
            if (websiteButton != null) websiteButton.gameObject.SetActive(!registering);
            RefreshLabels();
            ShowMessage(string.Empty, false);
            // The layout component is optional; refreshing it after the visibility changes lets it
            // account for the rows just shown or hidden.
            var layout = GetComponent<LoginPageLayout>();
            if (layout != null) layout.Refresh();
            // Focus waits a frame so it is set after this frame's activation and layout changes.
            StartCoroutine(FocusNextFrame());
        }

        private void ClearPasswords()
        {
            if (password != null) password.text = string.Empty;
            if (confirmPassword != null) confirmPassword.text = string.Empty;
        }

        private void RefreshLabels()
        {
            Set(welcomeTitle, UiText.Get("frontdoor.welcome", "Welcome,\nwayfarer"));
            Set(welcomeSubtitle, UiText.Get("frontdoor.welcome_subtitle", "Your next journey starts here."));
            Set(formTitle, IsRegistering ? UiText.Get("frontdoor.register_title", "Create your account") : UiText.Get("frontdoor.sign_in_title", "Sign in to FenvoVio"));
            // Submit text follows both mode and busy: registering and busy gives the registering
            // text, sign-in and idle gives the sign-in text.
            Set(submitLabel, IsRegistering ? (busy ? UiText.Get("frontdoor.registering", "Registering...") : UiText.Get("frontdoor.register", "Register")) : (busy ? UiText.Get("frontdoor.signing_in", "Signing in...") : UiText.Get("frontdoor.sign_in", "Sign in")));
            // While registering, the register button becomes the way back to sign-in.
            Set(registerLabel, IsRegistering ? UiText.Get("frontdoor.back_to_sign_in", "Back to sign in") : UiText.Get("frontdoor.register", "Register"));
            Set(accountHelp, UiText.Get("frontdoor.website_help", "Use Google sign-in or recover your password on the FenvoVio website."));
            Set(websiteLabel, UiText.Get("frontdoor.google_sign_in", "Google sign-in"));
        }

        /// <summary>
        /// Works only after SetBusy(true): SetBusy locks every control in focusOrder, and this
        /// re-enables the website button, plus the back button when waiting. A later SetBusy call
        /// locks them again.
        /// </summary>
        public void SetWebsiteWaiting(bool waiting)
        {
            websiteWaiting = waiting;
            if (websiteButton != null)
            {
                websiteButton.interactable = true;
            }

            // While waiting for the website sign-in, back stays usable as an escape.
            if (waiting && backButton != null)
            {
                backButton.interactable = true;
            }

            // While waiting, the website button reads Cancel, and a second press raises
            // WebsiteSignInRequested again.
            Set(websiteLabel, waiting ? UiText.Get("common.cancel", "Cancel") : UiText.Get("frontdoor.google_sign_in", "Google sign-in"));
        }

        private void WebsiteSignIn()
        {
            // Ignored while busy unless a website sign-in is pending, so the same button stays
            // usable as the cancel control.
            if (busy && !websiteWaiting)
            {
                return;
            }

            WebsiteSignInRequested?.Invoke();
        }

        public void ShowMessage(string text, bool success = false)
        {
            if (message == null) return;
            // Null text is shown as empty. Success uses a light green and failure a light red.
            message.text = text ?? string.Empty;
            message.color = success
                ? new Color(0.69f, 0.86f, 0.67f, 1f)
                : new Color(1f, 0.68f, 0.61f, 1f);
        }

        public void SetBusy(bool busy)
        {
            bool wasBusy = this.busy;
            EventSystem eventSystem = EventSystem.current;
            // Focus is captured only on the idle-to-busy edge and only if the selection lies
            // inside this page; a repeated SetBusy(true) keeps the first capture.
            if (busy && !wasBusy)
            {
                GameObject current = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
                focusBeforeBusy = current != null && current.transform.IsChildOf(transform)
                    ? current.GetComponent<Selectable>()
                    : null;
            }

            this.busy = busy;
            // Every control in focusOrder, back and website included, is locked or unlocked
            // together.
            foreach (Selectable selectable in focusOrder)
            {
                if (selectable != null) selectable.interactable = !busy;
            }

            RefreshLabels();
            // Focus is restored only on the busy-to-idle edge, only if nothing else took the
            // selection meanwhile, and only if the remembered control is still active and usable.
            // For example, if the password field was focused at submit and the selection was
            // cleared, it gets the selection and editing back.
            if (!busy && wasBusy
                && eventSystem != null
                && eventSystem.currentSelectedGameObject == null
                && focusBeforeBusy != null
                && focusBeforeBusy.IsActive()
                && focusBeforeBusy.IsInteractable())
            {
                eventSystem.SetSelectedGameObject(focusBeforeBusy.gameObject);
                if (focusBeforeBusy is TMP_InputField input) input.ActivateInputField();
            }

            // Cleared on every idle call so a stale control is never restored by a later busy
            // period.
            if (!busy)
            {
                focusBeforeBusy = null;
            }
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            // Keys are handled only when idle, a keyboard exists, navigation events are on, the
            // selection is inside this page and no IME text is being composed.
            if (busy || keyboard == null || selected == null || !eventSystem.sendNavigationEvents ||
                !selected.transform.IsChildOf(transform) || HasImeComposition())
            {
                return;
            }

            if (keyboard.tabKey.wasPressedThisFrame)
            {
                int current = Array.FindIndex(
                    focusOrder,
                    item => item != null && item.gameObject == selected);
                // A selection not in focusOrder gets no Tab handling.
                if (current < 0) return;

                int direction = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed ? -1 : 1;
                // Walks at most one full circle, so it can land back on the current control.
                // Adding Length keeps the index non-negative: from index 0 with Shift held, step 1
                // gives (0 - 1 + 8) % 8 = 7, the back button.
                for (int step = 1; step <= focusOrder.Length; step++)
                {
                    Selectable previous = focusOrder[(current + direction * step + focusOrder.Length) % focusOrder.Length];
                    // Inactive controls, such as the hidden email field during sign-in, and locked
                    // ones are skipped.
                    if (previous == null || !previous.IsActive() || !previous.IsInteractable()) continue;

                    // TMP's field state is separate from EventSystem selection,
                    // so leave editing of the current field explicitly.
                    if (selected.GetComponent<TMP_InputField>() is TMP_InputField selectedInput)
                    {
                        selectedInput.DeactivateInputField();
                    }

                    eventSystem.SetSelectedGameObject(previous.gameObject);
                    if (previous is TMP_InputField previousInput) previousInput.ActivateInputField();
                    return;
                }
                return;
            }

            // The Enter fallback applies only when an input field is selected; Submit's frame
            // check drops the duplicate when the field's own submit also fires.
            if ((keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame) &&
                selected.GetComponent<TMP_InputField>() != null)
            {
                Submit();
            }
        }

        private IEnumerator FocusNextFrame()
        {
            yield return null;
            // Rechecked after the wait, since the page may have become busy or the field unusable
            // during that frame.
            if (!busy && EventSystem.current != null && username != null && username.IsInteractable())
            {
                EventSystem.current.SetSelectedGameObject(username.gameObject);
                username.ActivateInputField();
            }
        }

        private static void Set(TextMeshProUGUI label, string value)
        {
            if (label != null) label.text = value;
        }

        private static bool HasImeComposition()
        {
            EventSystem events = EventSystem.current;
            BaseInputModule module = events != null ? events.currentInputModule : null;
            // True when the input module reports a non-empty composition string, meaning IME text
            // is still being entered.
            return module != null && module.input != null && !string.IsNullOrEmpty(module.input.compositionString);
        }

        private void SubmitFromField(string _)
        {
            // A submit while an IME composition is active is ignored.
            if (!HasImeComposition()) Submit();
        }

        private void Submit()
        {
            // The field's submit event and the keyboard enter fallback can both
            // see the same Return press; accept only one submit per frame.
            if (busy || submittedFrame == Time.frameCount) return;
            // Recorded before invoking, so a handler that re-enters Submit in the same frame is
            // also ignored.
            submittedFrame = Time.frameCount;
            SubmitRequested?.Invoke();
        }
        private void Register()
        {
            // Register clicks are dropped while busy.
            if (!busy) RegisterRequested?.Invoke();
        }
        private void Back()
        {
            // Back is blocked while busy, except during a website wait, where it serves as the
            // escape.
            if (busy && !websiteWaiting)
            {
                return;
            }

            BackRequested?.Invoke();
        }
    }
}
