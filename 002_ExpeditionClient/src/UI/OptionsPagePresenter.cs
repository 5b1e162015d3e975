/*
 * Shows the settings page either as a routed page in the front-door flow or as an overlay placed
 * in a game shell's modal layer. EnterPage caches the flow controller and settings singletons and
 * fills the view. It then subscribes view events to handlers or directly to settings setters, and
 * subscribes the view to settings events. LeavePage removes the same subscriptions. Resolution and
 * window-mode changes save at once, and every exit through Back saves again. The overlay flag set
 * by ConfigureOverlay decides whether Back destroys this instance or hands control back to the
 * flow controller.
 */
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>The Options page: settings apply immediately.</summary>
    [DisallowMultipleComponent]
    public sealed class OptionsPagePresenter : ReusablePagePresenter, ICancelHandler
    {
        /// <summary>
        /// Key passed to ClientContent.Load for the overlay prefab; if the load returns null,
        /// OpenGameplayOverlay returns false.
        /// </summary>
        private const string OverlayResource = "QuaveZo/UguiOptionsPage";
        [SerializeField] private OptionsPageView page;
        /// <summary>
        /// Both singletons are cached in EnterPage and stay null until the page has entered.
        /// </summary>
        private SceneFlowController flow;
        private NativeSettings settings;
        /// <summary>
        /// Set only through ConfigureOverlay; on the front-door route these keep their defaults.
        /// </summary>
        private Button returnFocus;
        private bool overlay;

        /// <summary>Opens the full settings view over the current game shell.</summary>
        public static bool OpenGameplayOverlay(GameShellView shell)
        {
            if (shell == null)
            {
                return false;
            }
            // Find with a plain name searches only direct children, so ModalLayer must be an
            // immediate child of the shell.
            var host = shell.transform.Find("ModalLayer");
            if (host == null)
            {
                return false;
            }
            // The true argument includes inactive presenters, so while one exists a further
            // request creates nothing and still reports success.
            if (host.GetComponentInChildren<OptionsPagePresenter>(true) != null)
            {
                return true;
            }
            var prefab = ClientContent.Load<OptionsPagePresenter>(OverlayResource);
            if (prefab == null)
            {
                return false;
            }
            var presenter = Instantiate(prefab, host);
            // Stretches the instance over the whole modal layer: anchors at opposite corners with
            // zero offsets.
            if (presenter.transform is RectTransform rect)
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            // Marks this instance as an overlay so Back destroys it and selects the shell's
            // options button.
            presenter.ConfigureOverlay(shell.OptionsButton);
            return true;
        }

        private void ConfigureOverlay(Button focusButton)
        {
            overlay = true;
            returnFocus = focusButton;
        }

        protected override void EnterPage()
        {
            // Without the view nothing is bound, and LeavePage's null checks then skip every
            // unsubscribe.
            if (page == null)
            {
                Debug.LogError("Options uGUI page is missing its serialized view.");
                return;
            }
            flow = SceneFlowController.Instance;
            settings = NativeSettings.Instance;
            UguiCancelInput.Bind(this);
            var frontDoor = GetComponentInParent<FrontDoorCanvasView>();
            if (frontDoor != null)
            {
                frontDoor.SetRoute(GameRoute.Options);
            }
            page.SetOverlay(overlay);
            page.SetSettings(settings, false);
            // The login-device row is shown only off WebGL and when the API is configured.
            if (Application.platform != RuntimePlatform.WebGLPlayer && flow.Api.IsConfigured)
            {
                page.ShowLoginDeviceSetting(flow.Api.RemembersLoginDevice);
            }
            page.FocusInitial();

            page.ResolutionApplied += ApplyResolution;
            page.WindowModeChanged += SetWindowMode;
            // Volume events go straight to the settings setters and are not saved here; Back saves
            // them when the page closes.
            page.MasterChanged += settings.SetMasterVolume;
            page.MusicChanged += settings.SetMusicVolume;
            page.EffectsChanged += settings.SetEffectsVolume;
            page.BrowserFullscreenRequested += settings.RequestBrowserFullscreen;
            page.BackRequested += Back;
            page.GuideRequested += RestartGuide;
            page.LoginDeviceSettingRequested += ToggleLoginDeviceSetting;
            // These subscriptions keep references to this page, so LeavePage must remove them or a
            // closed page would keep redrawing.
            settings.DisplayStatusChanged += page.ShowDisplayStatus;
            settings.SettingsChanged += Refresh;
        }

        protected override void LeavePage()
        {
            if (page != null)
            {
                page.ResolutionApplied -= ApplyResolution;
                page.WindowModeChanged -= SetWindowMode;
                if (settings != null)
                {
                    page.MasterChanged -= settings.SetMasterVolume;
                    page.MusicChanged -= settings.SetMusicVolume;
                    page.EffectsChanged -= settings.SetEffectsVolume;
                    page.BrowserFullscreenRequested -= settings.RequestBrowserFullscreen;
                }
                page.BackRequested -= Back;
                page.GuideRequested -= RestartGuide;
                page.LoginDeviceSettingRequested -= ToggleLoginDeviceSetting;
            }
            // Removed only when both exist, matching EnterPage, which subscribes only after
            // finding the view.
            if (settings != null && page != null)
            {
                settings.DisplayStatusChanged -= page.ShowDisplayStatus;
                settings.SettingsChanged -= Refresh;
            }
        }

        /// <summary>
        /// Cancel closes the page like the Back button; Use marks the event consumed.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            Back();
            eventData.Use();
        }

        /// <summary>Redraws the controls after the settings change.</summary>
        private void Refresh()
        {
            page.SetSettings(settings, true);
        }

        /// <summary>Flips and persists the opt-in remembered login device id.</summary>
        private void ToggleLoginDeviceSetting()
        {
            var api = flow.Api;
            // Reads the value back after writing so the view shows what the API holds.
            api.SetRememberLoginDevice(!api.RemembersLoginDevice);
            page.ShowLoginDeviceSetting(api.RemembersLoginDevice);
        }

        private void ApplyResolution(int index)
        {
            // Saves at once, then reloads the view from settings so the controls reflect the
            // stored value.
            settings.SetResolutionIndex(index);
            settings.Save();
            page.SetSettings(settings, false);
            page.ConfirmResolutionSaved();
        }

        private void SetWindowMode(NativeWindowMode mode)
        {
            settings.SetWindowMode(mode);
            settings.Save();
            page.SetSettings(settings, false);
        }

        /// <summary>Begins a deliberate local replay of the selected character's guide.</summary>
        private void RestartGuide()
        {
            var session = GameSession.Instance;
            // Needs a signed-in session, a positive character id and an API; otherwise nothing
            // happens and the page stays open.
            if (!session.IsAuthenticated || session.SelectedCharacterId <= 0 || flow?.Api == null)
            {
                return;
            }
            // A missing account passes 0 as the account id.
            JourneyGuideProgress.Begin(flow.Api.ApiBaseUrl, session.Account?.id ?? 0, session.SelectedCharacterId);
            // Only a guide view already in the scene is reloaded; Back then closes the page.
            var guide = FindAnyObjectByType<JourneyGuideView>();
            if (guide != null)
            {
                guide.Reload();
            }
            Back();
        }

        private void Back()
        {
            // Saves on every exit, covering volume changes that were not saved when made.
            settings.Save();
            if (overlay)
            {
                // Closing the overlay restores focus to the control that opened it.
                gameObject.SetActive(false);
                if (EventSystem.current != null && returnFocus != null)
                {
                    EventSystem.current.SetSelectedGameObject(returnFocus.gameObject);
                }
                Destroy(gameObject);
                return;
            }
            // Non-overlay pages hand navigation back to the flow controller.
            flow.ReturnFromOptions();
        }
    }
}
