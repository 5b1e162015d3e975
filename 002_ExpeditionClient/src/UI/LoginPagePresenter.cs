/*
 * Drives the login page and runs at most one server request at a time, as a coroutine. On entry it
 * binds the page view's submit, register, back and website-sign-in events, and it unbinds them on
 * leave. Password login and registration post once and report the outcome. Website sign-in posts a
 * start request, opens the returned browser link, then polls a redeem endpoint until it is
 * authorized, fails or expires. requestInFlight blocks new actions while a request runs.
 * websiteGeneration and a SceneRequestScope let an abandoned coroutine see it is stale and exit,
 * and a successful login starts the authenticated session and moves to the roster.
 */
using System.Collections;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class LoginPagePresenter : ReusablePagePresenter, ICancelHandler
    {
        [SerializeField] private FrontDoorCanvasView canvas;
        [SerializeField] private LoginPageView page;
        private SceneFlowController flow;
        private GameSession session;
        /// <summary>
        /// Set from the start of a request until its coroutine finishes or is cancelled. Submit,
        /// Register, Back, website sign-in and cancel input all ignore new actions while it is set.
        /// </summary>
        private bool requestInFlight;
        private bool websiteWaiting;
        /// <summary>
        /// Incremented by each website attempt, by cancellation and on leaving the page. A polling
        /// coroutine keeps the value it started with and stops as soon as the two differ.
        /// </summary>
        private int websiteGeneration;

        protected override void EnterPage()
        {
            if (canvas == null || page == null)
            {
                Debug.LogError("Login uGUI scene is missing its serialized canvas or page view.");
                return;
            }

            flow = SceneFlowController.Instance;
            session = GameSession.Instance;
            UguiCancelInput.Bind(this);
            canvas.SetRoute(GameRoute.Login);
            page.SubmitRequested += Submit;
            page.RegisterRequested += Register;
            page.BackRequested += Back;
            page.WebsiteSignInRequested += WebsiteSignIn;
            if (!string.IsNullOrEmpty(flow.StartupError))
            {
                page.ShowMessage(flow.StartupError, success: false);
            }
        }

        /// <summary>
        /// Unsubscribing here keeps a later EnterPage from double-subscribing. Bumping
        /// websiteGeneration makes any polling coroutine stop at its next check.
        /// </summary>
        protected override void LeavePage()
        {
            websiteWaiting = requestInFlight = false;
            if (page == null)
            {
                return;
            }

            page.SubmitRequested -= Submit;
            page.RegisterRequested -= Register;
            page.BackRequested -= Back;
            page.WebsiteSignInRequested -= WebsiteSignIn;
            websiteGeneration++;
        }

        /// <summary>
        /// A cancel first stops a waiting website sign-in. It is then ignored while a request runs,
        /// next leaves registration mode, and only otherwise goes back to the main menu. The event
        /// is consumed in every case except a request in flight.
        /// </summary>
        public void OnCancel(BaseEventData eventData)
        {
            if (websiteWaiting)
            {
                CancelWebsiteSignIn();
                eventData.Use();
                return;
            }

            if (requestInFlight)
            {
                return;
            }

            if (page.IsRegistering)
            {
                page.SetRegistering(false);
            }
            else
            {
                Back();
            }

            eventData.Use();
        }

        private void Back()
        {
            if (websiteWaiting)
            {
                CancelWebsiteSignIn();
                return;
            }

            if (requestInFlight)
            {
                return;
            }

            flow.Navigate(GameRoute.MainMenu);
        }

        private void Register()
        {
            if (!requestInFlight)
            {
                page.SetRegistering(!page.IsRegistering);
            }
        }

        /// <summary>
        /// The running coroutine checks both the generation and its scope's IsCurrent after each
        /// wait and post. Bumping the generation and starting a new scope make it exit without
        /// writing to the page again.
        /// </summary>
        private void CancelWebsiteSignIn()
        {
            websiteGeneration++;
            flow.BeginRequestScope();
            websiteWaiting = requestInFlight = false;
            page.SetBusy(false);
            page.SetWebsiteWaiting(false);
            page.ShowMessage(UiText.Get("frontdoor.website_cancelled", "Website sign-in cancelled."));
        }

        /// <summary>
        /// The website button toggles: pressing it while already waiting cancels the attempt.
        /// </summary>
        private void WebsiteSignIn()
        {
            if (websiteWaiting)
            {
                CancelWebsiteSignIn();
                return;
            }

            if (requestInFlight)
            {
                return;
            }

            StartCoroutine(WebsiteSignInRoutine());
        }

        private IEnumerator WebsiteSignInRoutine()
        {
            // Captures this attempt's generation; every resume point below compares it with the
            // field.
            int expected = ++websiteGeneration;
            websiteWaiting = requestInFlight = true;
            page.SetBusy(true);
            page.SetWebsiteWaiting(true);
            page.ShowMessage(UiText.Get("frontdoor.website_opening", "Opening website sign-in…"));
            // The verifier stays in this coroutine. Only ClientLoginProof.Challenge of it goes to
            // the start call, and the verifier itself is sent only with each redeem.
            string verifier = ClientLoginProof.CreateVerifier();
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<ClientLoginStartResponse> started = null;
            yield return flow.Api.Post<ClientLoginStartResponse>(
                "/auth/client-login/start",
                new ClientLoginStartRequest { code_challenge = ClientLoginProof.Challenge(verifier) },
                scope,
                value => started = value);

            // A stale attempt exits without touching the page, because a newer attempt or page now
            // owns it.
            if (expected != websiteGeneration || !scope.IsCurrent)
            {
                yield break;
            }

            ClientLoginStartResponse grant = started?.Value;
            // The grant is rejected unless its link passes
            // ClientLoginProof.IsExpectedVerificationUrl against the configured website base and
            // this request_id. It also needs a poll token and a positive lifetime, and no link is
            // opened before these checks pass.
            if (started == null
                || !started.Succeeded
                || grant == null
                || !ClientLoginProof.IsExpectedVerificationUrl(grant.verification_uri, flow.Api.WebsiteBaseUrl, grant.request_id)
                || string.IsNullOrEmpty(grant.poll_token)
                || grant.expires_in <= 0)
            {
                FinishWebsiteSignIn(started?.Failure?.Message
                    ?? UiText.Get("frontdoor.website_unavailable", "Website sign-in is unavailable. Try again."));
                yield break;
            }

            Application.OpenURL(grant.verification_uri);
            page.ShowMessage(UiText.Get(
                "frontdoor.website_confirm",
                "Finish signing in in your browser. Match this code: {0}",
                grant.display_code));

            // Polling stops after the server's lifetime, capped at 300 seconds, measured in real
            // time. The interval is clamped to 3–10 seconds, so 0 becomes 3 and 30 becomes 10.
            float deadline = Time.realtimeSinceStartup + Mathf.Min(grant.expires_in, 300);
            int interval = Mathf.Clamp(grant.interval, 3, 10);
            while (expected == websiteGeneration && scope.IsCurrent && Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSecondsRealtime(interval);
                if (expected != websiteGeneration || !scope.IsCurrent)
                {
                    yield break;
                }

                ApiResult<ClientLoginRedeemResponse> redeemed = null;
                yield return flow.Api.Post<ClientLoginRedeemResponse>(
                    "/auth/client-login/redeem",
                    new ClientLoginRedeemRequest
                    {
                        request_id = grant.request_id,
                        poll_token = grant.poll_token,
                        code_verifier = verifier
                    },
                    scope,
                    value => redeemed = value);
                if (expected != websiteGeneration || !scope.IsCurrent)
                {
                    yield break;
                }

                if (redeemed == null || !redeemed.Succeeded)
                {
                    FinishWebsiteSignIn(redeemed?.Failure?.Message
                        ?? UiText.Get("frontdoor.website_interrupted", "Sign-in was interrupted. Start website sign-in again."));
                    yield break;
                }

                // "pending" means the browser step is not done yet, so the loop waits another
                // interval.
                if (redeemed.Value?.state == "pending")
                {
                    continue;
                }

                // Any other state, or an authorized reply lacking a token or account, ends the
                // attempt.
                if (redeemed.Value?.state != "authorized"
                    || string.IsNullOrEmpty(redeemed.Value.token)
                    || redeemed.Value.account == null)
                {
                    FinishWebsiteSignIn(UiText.Get("frontdoor.login_incomplete", "The server returned an incomplete login response."));
                    yield break;
                }

                // FinishWebsiteSignIn clears the busy and waiting state before navigating.
                session.BeginAuthenticatedSession(redeemed.Value.token, redeemed.Value.account);
                FinishWebsiteSignIn(string.Empty);
                flow.Navigate(GameRoute.Roster);
                yield break;
            }

            // The loop ends here only once the deadline passes; cancellation and scope changes
            // already left through the checks inside it.
            if (expected == websiteGeneration)
            {
                FinishWebsiteSignIn(UiText.Get("frontdoor.website_expired", "Website sign-in expired. Start again from the game."));
            }
        }

        private void FinishWebsiteSignIn(string message)
        {
            websiteWaiting = requestInFlight = false;
            page.SetBusy(false);
            page.SetWebsiteWaiting(false);
            page.ShowMessage(message);
        }

        /// <summary>
        /// The same submit action posts a registration or a login, depending on the page's mode.
        /// </summary>
        private void Submit()
        {
            if (!requestInFlight)
            {
                StartCoroutine(page.IsRegistering ? RegisterRoutine() : SubmitRoutine());
            }
        }

        /// <summary>
        /// Inputs are validated before requestInFlight is set, so a validation failure leaves the
        /// page idle. Username and email are trimmed, but the password is sent as typed.
        /// </summary>
        private IEnumerator RegisterRoutine()
        {
            string name = page.Username.Trim();
            string email = page.Email.Trim();
            if (name.Length == 0 || email.Length == 0 || string.IsNullOrEmpty(page.Password))
            {
                page.ShowMessage(UiText.Get(
                    "frontdoor.registration_required",
                    "Enter your username, email and password."));
                yield break;
            }

            if (page.Password != page.ConfirmPassword)
            {
                page.ShowMessage(UiText.Get("frontdoor.password_mismatch", "The passwords do not match."));
                yield break;
            }

            requestInFlight = true;
            page.SetBusy(true);
            page.ShowMessage(string.Empty);
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<RegisterResponse> registration = null;
            RegisterRequest request = new()
            {
                username = name,
                email = email,
                password = page.Password
            };
            yield return flow.Api.Post<RegisterResponse>(
                "/auth/register",
                request,
                scope,
                result => registration = result);

            // Busy state is cleared before the scope check, so a superseded request still releases
            // the page's controls.
            requestInFlight = false;
            page.SetBusy(false);
            if (!scope.IsCurrent)
            {
                yield break;
            }

            // Success needs an account with a positive id. Registration does not sign in; it
            // returns to login mode with a success message.
            if (registration == null
                || !registration.Succeeded
                || registration.Value?.account == null
                || registration.Value.account.id <= 0)
            {
                page.ShowMessage(registration?.Failure?.Message
                    ?? UiText.Get(
                        "frontdoor.registration_incomplete",
                        "Registration could not be confirmed. Check your email before trying again."));
                yield break;
            }

            page.SetRegistering(false);
            page.ShowMessage(
                UiText.Get(
                    "frontdoor.registration_complete",
                    "Account created. Check your email to verify it, then sign in."),
                success: true);
        }

        private IEnumerator SubmitRoutine()
        {
            string name = page.Username.Trim();
            if (name.Length == 0 || string.IsNullOrEmpty(page.Password))
            {
                page.ShowMessage(UiText.Get("frontdoor.login_required", "Enter your name and password."));
                yield break;
            }

            requestInFlight = true;
            page.SetBusy(true);
            page.ShowMessage(string.Empty);
            SceneRequestScope scope = flow.BeginRequestScope();
            ApiResult<LoginResponse> login = null;
            LoginRequest request = new()
            {
                username = name,
                password = page.Password
            };
            yield return flow.Api.Post<LoginResponse>(
                "/auth/login",
                request,
                scope,
                result => login = result);

            // Unlike registration, a superseded login still tells the player it was interrupted.
            requestInFlight = false;
            page.SetBusy(false);
            if (!scope.IsCurrent)
            {
                page.ShowMessage(UiText.Get("frontdoor.login_superseded", "Sign-in was interrupted. Please try again."));
                yield break;
            }

            // A login without a token or account counts as a failure, and the server's failure
            // message is preferred over the local one.
            if (login == null || !login.Succeeded || login.Value == null || string.IsNullOrEmpty(login.Value.token) || login.Value.account == null)
            {
                page.ShowMessage(login != null && login.Failure != null
                    ? login.Failure.Message
                    : UiText.Get("frontdoor.login_incomplete", "Sign-in could not be confirmed. Please try again."));
                yield break;
            }

            session.BeginAuthenticatedSession(login.Value.token, login.Value.account);
            flow.Navigate(GameRoute.Roster);
        }
    }
}
