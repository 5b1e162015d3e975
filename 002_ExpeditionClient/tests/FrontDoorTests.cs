/*
 * The front door and the game shell as their scenes build them, against the game server stand-in:
 * the main menu's three buttons, the login page's password sign-in, registration, website sign-in
 * and back, the options page's settings kept across a restart, and the shell's side navigation and
 * logout. Then the rules they rest on: ClientLoginProof, the redeem polling's stop on expiry,
 * NativeSettings' clamping and resolution choice, and SceneFlowController's guards from the shell.
 *
 * The login, options and shell scenes fill the screen and hold their controls in named rows and
 * sections that their layout code looks up by name; ShapeLogin, ShapeOptions and ShapeShell stretch
 * the helper-built page and move its controls into those rows, as each scene has them.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Expedition.Client.Core;
using Expedition.Client.UI;
using FenvoVio.GameServer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Expedition.Client.Tests
{
    /// <summary>
    /// Tests under Jobs drive whole pages through clicks against a ClientRun. Tests under the rules
    /// heading check static helpers directly and start a run only where booted state is needed. The
    /// helpers at the end build the scene hierarchies the layout code looks up by name.
    /// </summary>
    public sealed class FrontDoorTests
    {
        /// <summary>
        /// Each of these routes is registered with the shell presenter and ShapeShell in OpenTown,
        /// so every destination of the side navigation loads a shaped shell.
        /// </summary>
        private static readonly GameRoute[] ShellRoutes =
        {
            GameRoute.Town, GameRoute.Character, GameRoute.Leaderboard, GameRoute.AbilityBook, GameRoute.Talents, GameRoute.Forge, GameRoute.Shop
        };

        // ---- Jobs ----

        [Fact]
        public void TheMainMenuOpensLoginAndOptionsAndExitSavesAndQuits()
        {
            // Routes must be registered before Boot, because the boot loads the first scene and
            // needs its presenter.
            using var run = new ClientRun();
            RegisterFrontDoor();
            run.Boot();
            MainMenuPageView menu = Pages.Find<MainMenuPageView>();
            Pages.Click(menu.PlayButton);
            run.Until(() => run.At(GameRoute.Login));
            Pages.Click(Pages.Find<LoginPageView>().BackButton);
            run.Until(() => run.At(GameRoute.MainMenu));
            Pages.Click(menu.OptionsButton);
            run.Until(() => run.At(GameRoute.Options));
            // Signed out, Options goes back to the login page.
            Pages.Click(Pages.Find<OptionsPageView>().BackButton);
            run.Until(() => run.At(GameRoute.Login));
            Pages.Click(Pages.Find<LoginPageView>().BackButton);
            run.Until(() => run.At(GameRoute.MainMenu));

            // A change not yet saved is written by Exit itself, before the player quits.
            NativeSettings.Instance.SetMusicVolume(0.3f);
            Pages.Click(menu.ExitButton);
            // The prefs file is read straight from disk, which shows the value was written out and
            // is not only in memory.
            Assert.Contains("f\texpedition_music_volume\t0.3", File.ReadAllText(PlayerPrefs.FilePath));
            Assert.True(StandInPlayer.QuitRequested);
            StandInPlayer.Run();
        }

        [Fact]
        public void PasswordSignInOpensTheRosterAndAWrongPasswordShowsTheServersMessage()
        {
            using var run = new ClientRun();
            // The account is registered on the server before the page opens, so only the sign-in
            // itself runs through the client.
            ClientRun.Call("POST", "/auth/register", new { username = "walker", email = "walker@example.org", password = "secret-pass" });
            LoginPageView page = OpenLogin(run);
            page.UsernameField.text = "walker";
            page.PasswordField.text = "wrong-pass";
            Pages.Click(page.SubmitButton);
            // The reply comes back over later frames, so the test waits for any message before
            // comparing it.
            run.Until(() => page.Message.Length > 0);
            Assert.Equal("The username or password is incorrect.", page.Message);
            Assert.True(run.At(GameRoute.Login));

            page.PasswordField.text = "secret-pass";
            Pages.Click(page.SubmitButton);
            run.Until(() => run.At(GameRoute.Roster));
            Assert.Equal("walker", run.Session.Account.username);
            // The token is stored under the same key ClientRun.Boot writes before a boot, which is
            // how a later start would resume this session.
            Assert.Equal(run.Session.Token, PlayerPrefs.GetString(GameSession.TokenPreferenceKey));
            // Requests are recorded as the method, a space and the full address, so the last POST
            // must be the login call.
            Assert.Equal("POST " + ClientRun.Api + "/auth/login", run.Requests.Last(request => request.StartsWith("POST")));
        }

        [Fact]
        public void RegistrationCreatesTheAccountAndReturnsToSignIn()
        {
            using var run = new ClientRun();
            // Registering the name first sets up the username clash checked further down.
            ClientRun.Call("POST", "/auth/register", new { username = "taken", email = "taken@example.org", password = "secret-pass" });
            LoginPageView page = OpenLogin(run);
            // The page's layout sizes the card for the form shown: taller with the registration rows.
            LayoutElement card = page.transform.Find("Stage/LoginCard").GetComponent<LayoutElement>();
            Assert.Equal(374f, card.preferredHeight);
            Pages.Click(page.RegisterButton);
            Assert.True(page.IsRegistering);
            Assert.True(page.EmailField.gameObject.activeInHierarchy);
            Assert.Equal(534f, card.preferredHeight);
            page.UsernameField.text = "taken";
            page.EmailField.text = "new@example.org";
            page.PasswordField.text = "secret-pass";
            page.ConfirmPasswordField.text = "other-pass";
            Pages.Click(page.SubmitButton);
            // No wait comes before this assertion, so the mismatch is caught on the page itself,
            // before any request is sent.
            Assert.Equal("The passwords do not match.", page.Message);

            // One submit is taken per frame, as one Return press can reach the page twice.
            run.Frames(1);
            page.ConfirmPasswordField.text = "secret-pass";
            Pages.Click(page.SubmitButton);
            run.Until(() => page.Message.Length > 0);
            Assert.Equal("That username is already taken.", page.Message);

            run.Frames(1);
            // The username is given with spaces around it, and the store lookup below uses the
            // bare name, which shows the client or the server trims it.
            page.UsernameField.text = " newcomer ";
            // The chained assignment fills both password fields with the same value.
            page.PasswordField.text = page.ConfirmPasswordField.text = "secret-pass";
            Pages.Click(page.SubmitButton);
            run.Until(() => !page.IsRegistering);
            Assert.Equal("Account created. Check your email to verify it, then sign in.", page.Message);
            Assert.False(page.EmailField.gameObject.activeInHierarchy);
            Assert.Equal(374f, card.preferredHeight);
            // A successful registration returns to sign-in without signing in.
            Assert.False(run.Session.IsAuthenticated);
            lock (run.Store.Sync) Assert.Equal("new@example.org", run.Store.FindAccount("newcomer").Email);
        }

        [Fact]
        public void WebsiteSignInOpensTheVerificationLinkAndPollsUntilTheWebsiteApproves()
        {
            using var run = new ClientRun();
            // The player's clock runs eight times faster, so each poll interval passes in fewer
            // real frames.
            StandInPlayer.ClockRate = 8;
            ClientRun.Call("POST", "/auth/register", new { username = "browser", email = "browser@example.org", password = "secret-pass" });
            LoginPageView page = OpenLogin(run);
            Pages.Click(page.WebsiteButton);
            run.Until(() => StandInPlayer.OpenedUrls.Count == 1);
            string link = StandInPlayer.OpenedUrls[0];
            // The request id is everything after the client_login fragment marker; the next
            // assertion checks the rest of the link exactly.
            string requestId = link.Substring(link.IndexOf("#client_login=", StringComparison.Ordinal) + "#client_login=".Length);
            Assert.Equal("https://localhost:5181/account/manage#client_login=" + requestId, link);
            string code;
            // The display code is read from the server's pending client-login entry under the
            // store's lock, then matched against the page's message.
            lock (run.Store.Sync) code = run.Store.ClientLogins[requestId].DisplayCode;
            Assert.Equal("Finish signing in in your browser. Match this code: " + code, page.Message);
            // While waiting, the same button cancels, and the rest of the form is locked.
            Assert.False(page.SubmitButton.interactable);
            Assert.True(page.WebsiteButton.interactable);

            // The redeem is polled and answers pending until the website approves the request.
            run.Until(() => run.Requests.Count(request => request.EndsWith("/auth/client-login/redeem")) >= 1);
            Assert.True(run.At(GameRoute.Login));
            // The approval is sent straight to the server, as the website would send it.
            AssertApproved(ClientRun.Call("POST", "/auth/client-login/approve", new { request_id = requestId, username = "browser", password = "secret-pass" }));
            run.Until(() => run.At(GameRoute.Roster));
            Assert.Equal("browser", run.Session.Account.username);
            // The server answers the client's new token with the same account, which shows the
            // redeemed token is live.
            Assert.Equal("browser", ClientRun.Call("GET", "/auth/me", null, run.Session.Token).GetProperty("account").GetProperty("username").GetString());
        }

        [Fact]
        public void WebsiteSignInCanBeCancelledAndBackReturnsToTheMainMenu()
        {
            using var run = new ClientRun();
            LoginPageView page = OpenLogin(run);
            Pages.Click(page.WebsiteButton);
            run.Until(() => StandInPlayer.OpenedUrls.Count == 1);
            // A second click on the same button cancels the wait.
            Pages.Click(page.WebsiteButton);
            Assert.Equal("Website sign-in cancelled.", page.Message);
            Assert.True(page.SubmitButton.interactable);
            // RunUntil with a condition that never holds just runs frames for 1.5 seconds of
            // player time. An unchanged request count shows that polling stopped with the cancel.
            int sent = run.Requests.Count;
            StandInPlayer.RunUntil(() => false, 1.5f);
            Assert.Equal(sent, run.Requests.Count);

            // While waiting, Back cancels first; once idle it leaves for the main menu.
            Pages.Click(page.WebsiteButton);
            run.Until(() => StandInPlayer.OpenedUrls.Count == 2);
            Pages.Click(page.BackButton);
            Assert.Equal("Website sign-in cancelled.", page.Message);
            Assert.True(run.At(GameRoute.Login));
            Pages.Click(page.BackButton);
            run.Until(() => run.At(GameRoute.MainMenu));
        }

        [Fact]
        public void TheLoginPageShowsTheStartupErrorOnEntry()
        {
            using var run = new ClientRun();
            RegisterFrontDoor();
            // The token is signed in and then logged out on the server, so the boot below presents
            // a session the server no longer accepts.
            string token = ClientRun.SignIn("returning");
            ClientRun.Call("POST", "/auth/logout", null, token);
            run.Boot(token);
            // Boot has already waited for a ready page, so this checks where the failed restore
            // landed without any further wait.
            Assert.True(run.At(GameRoute.Login));
            LoginPageView page = Pages.Find<LoginPageView>();
            Assert.False(string.IsNullOrEmpty(run.Flow.StartupError));
            Assert.Equal(run.Flow.StartupError, page.Message);
        }

        [Fact]
        public void OptionsApplyAtOnceAndPersistAcrossARestart()
        {
            // The screen belongs to the whole process, so the finally block puts back the size the
            // other tests expect even when an assertion fails.
            try
            {
                using var run = new ClientRun();
                RegisterFrontDoor();
                run.Boot();
                OptionsPageView page = OpenOptions(run);
                NativeSettings settings = NativeSettings.Instance;

                // The sliders run from 0 to 100 and the settings from 0 to 1, so 40 becomes 0.4;
                // the master volume also drives the audio listener's volume.
                page.MasterSlider.value = 40;
                page.MusicSlider.value = 20;
                Assert.Equal((0.4f, 0.2f), (settings.MasterVolume, settings.MusicVolume));
                Assert.Equal(0.4f, AudioListener.volume);
                Assert.Equal("40%", Pages.Get<TextMeshProUGUI>(page, "masterValue").text);
                // The page's layout pass sized its panel for the full-height window.
                Assert.Equal(64f, page.transform.Find("OptionsPanel/Title").GetComponent<LayoutElement>().preferredHeight);

                // Borderless on the 1920x1080 display offers 1280x720, 1366x768, 1600x900 and 1920x1080.
                Assert.Equal(new[] { "1280x720", "1366x768", "1600x900", "1920x1080" }, NativeSettings.CommonResolutions.Select(Size));
                Assert.False(page.ApplyEnabled);
                // Slider value 2 is an index into the four-entry list, which gives 1600x900.
                // Choosing it only enables Apply; the screen keeps its old size until the button
                // is clicked.
                page.ResolutionSlider.value = 2;
                Assert.True(page.ApplyEnabled);
                Assert.Equal("Select Apply resolution to use this size.", page.DisplayStatusText);
                Assert.NotEqual(1600, Screen.width);
                Pages.Click(page.ApplyResolutionButton);
                Assert.Equal((1600, 900), (Screen.width, Screen.height));
                Assert.Equal("Resolution saved.", page.DisplayStatusText);
                Assert.False(page.ApplyEnabled);

                // Windowed keeps the closest size that fits inside the window frame.
                page.WindowModeDropdown.value = 1;
                Assert.Equal(NativeWindowMode.Windowed, settings.WindowMode);
                Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
                // 1600x900 survives the switch because it fits in the window frame.
                Assert.Equal("1600x900", Size(settings.SelectedResolution));

                // The remember-login-device toggle is a button the page adds to its list.
                Assert.True(run.Flow.Api.RemembersLoginDevice);
                Button device = Pages.Get<Button>(page, "loginDeviceButton");
                Assert.Equal("Remember this device · On", device.GetComponentInChildren<TextMeshProUGUI>(true).text);
                Pages.Click(device);
                Assert.False(run.Flow.Api.RemembersLoginDevice);
                Assert.Equal("Remember this device · Off", device.GetComponentInChildren<TextMeshProUGUI>(true).text);

                // A volume is kept in memory until Back saves it.
                page.EffectsSlider.value = 70;
                Assert.Equal(0.7f, settings.EffectsVolume);
                Assert.DoesNotContain(NativeSettings.EffectsVolumePreferenceKey, File.ReadAllText(PlayerPrefs.FilePath));
                Pages.Click(page.BackButton);
                Assert.Contains(NativeSettings.EffectsVolumePreferenceKey, File.ReadAllText(PlayerPrefs.FilePath));
                run.Until(() => run.At(GameRoute.Login));

                // A new start of the player reads the saved values back.
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                // The same run boots again, so NativeSettings.Instance and the Options page below
                // are the new ones, read from the saved prefs.
                run.Boot();
                page = OpenOptions(run);
                settings = NativeSettings.Instance;
                Assert.Equal((0.4f, 0.2f, 0.7f), (settings.MasterVolume, settings.MusicVolume, settings.EffectsVolume));
                Assert.Equal((40f, 20f, 70f), (page.MasterSlider.value, page.MusicSlider.value, page.EffectsSlider.value));
                Assert.Equal(NativeWindowMode.Windowed, settings.WindowMode);
                Assert.Equal(1, page.WindowModeDropdown.value);
                Assert.Equal("1600x900", Size(settings.SelectedResolution));
                Assert.Equal((1600, 900), (Screen.width, Screen.height));
                Assert.False(run.Flow.Api.RemembersLoginDevice);
                Assert.Equal("Remember this device · Off", Pages.Get<Button>(page, "loginDeviceButton").GetComponentInChildren<TextMeshProUGUI>(true).text);
            }
            finally
            {
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            }
        }

        [Fact]
        public void TheShellsNavigationReachesEachRouteAndLogoutReturnsToLogin()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("navigator");
            int id = ClientRun.CreateCharacter(token, "Nara");
            GameShellView shell = OpenTown(run, token);
            (Func<GameShellView, Button> button, GameRoute route)[] links =
            {
                (s => s.CharacterButton, GameRoute.Character), (s => s.LeaderboardButton, GameRoute.Leaderboard),
                (s => s.AbilityBookButton, GameRoute.AbilityBook), (s => s.TalentsButton, GameRoute.Talents),
                (s => s.ForgeButton, GameRoute.Forge), (s => s.ShopButton, GameRoute.Shop), (s => s.TownButton, GameRoute.Town),
            };
            foreach (var (button, route) in links)
            {
                Pages.Click(button(shell));
                run.Until(() => run.At(route));
                // The shell is looked up again after each click, since each route's scene is built
                // with its own shell.
                shell = Pages.Find<GameShellView>();
                // The presenter's private route field is read by reflection, to confirm the shell
                // knows which route it is serving.
                Assert.Equal(route, Pages.Get<GameRoute>(Pages.Find<GameShellPresenter>(), "route"));
                Assert.True(Pages.Get<RectTransform>(shell, "sidebar").gameObject.activeSelf);
            }

            // Without the overlay's prefab Options opens as its page; restarting the guide there
            // writes a fresh guide record and returns to the route it was opened from.
            string guide = JourneyGuideProgress.Key(run.Flow.Api.ApiBaseUrl, run.Session.Account.id, id);
            new JourneyGuideProgress { step = JourneyGuideStep.Skipped, introductions = 31 }.Save(guide);
            Pages.Click(shell.OptionsButton);
            run.Until(() => run.At(GameRoute.Options));
            OptionsPageView options = Pages.Find<OptionsPageView>();
            Pages.Click(options.GuideButton);
            run.Until(() => run.At(GameRoute.Town));
            Assert.Equal(JourneyGuideStep.Profile, JourneyGuideProgress.Load(guide).step);

            shell = Pages.Find<GameShellView>();
            // Characters clears the selected character but keeps the account signed in.
            Pages.Click(shell.CharactersButton);
            run.Until(() => run.At(GameRoute.Roster));
            Assert.Equal(0, run.Session.SelectedCharacterId);
            Assert.True(run.Session.IsAuthenticated);

            run.SelectFirstCharacter();
            run.Until(() => run.At(GameRoute.Town));
            Pages.Click(Pages.Find<GameShellView>().LogoutButton);
            run.Until(() => run.At(GameRoute.Login));
            Assert.False(run.Session.IsAuthenticated);
            // Logout clears the saved token, and the server refuses the old token with
            // AUTH_REQUIRED, so the session is ended on both sides. The login page shows no
            // message afterwards.
            Assert.Equal(string.Empty, PlayerPrefs.GetString(GameSession.TokenPreferenceKey));
            Assert.Equal("AUTH_REQUIRED", ClientRun.Call("GET", "/auth/me", null, token).GetProperty("error").GetProperty("code").GetString());
            Assert.Equal(string.Empty, Pages.Find<LoginPageView>().Message);
        }

        // ---- The rules they rest on ----

        [Fact]
        public void TheProofIsAnS256ChallengeOfARandomVerifier()
        {
            string verifier = ClientLoginProof.CreateVerifier();
            // Forty-three base64url characters without padding encode 32 bytes, the size of a
            // SHA-256 digest.
            Assert.Matches("^[A-Za-z0-9_-]{43}$", verifier);
            Assert.NotEqual(verifier, ClientLoginProof.CreateVerifier());
            // The challenge is the verifier's SHA-256 in base64url without padding, as the server checks it.
            string challenge = ClientLoginProof.Challenge(verifier);
            Assert.Matches("^[A-Za-z0-9_-]{43}$", challenge);
            // Restoring the standard alphabet and one = brings the 43 characters to 44, the padded
            // length Convert.FromBase64String needs for 32 bytes.
            string padded = challenge.Replace('-', '+').Replace('_', '/') + "=";
            Assert.Equal(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)), Convert.FromBase64String(padded));
            // The client's challenge must equal the server's Challenge for the same verifier, so
            // the two sides agree.
            Assert.Equal(FenvoVio.GameServer.Endpoints.ClientLoginEndpoints.Challenge(verifier), challenge);
        }

        [Theory]
        [InlineData("https://localhost:5181/account/manage#client_login=abc", true)]
        [InlineData("https://LOCALHOST:5181/account/manage#client_login=abc", true)]
        [InlineData("http://localhost:5181/account/manage#client_login=abc", false)]
        [InlineData("https://localhost:5182/account/manage#client_login=abc", false)]
        [InlineData("https://evil.example/account/manage#client_login=abc", false)]
        [InlineData("https://user@localhost:5181/account/manage#client_login=abc", false)]
        [InlineData("https://localhost:5181/account/manage?x=1#client_login=abc", false)]
        [InlineData("https://localhost:5181/account/manage/#client_login=abc", false)]
        [InlineData("https://localhost:5181/account/manage#client_login=abd", false)]
        [InlineData("https://localhost:5181/account/manage", false)]
        [InlineData("/account/manage#client_login=abc", false)]
        public void OnlyTheWebsitesManagePageForThisRequestIsOpened(string url, bool accepted)
        {
            // Only the exact https origin and port, the manage path with no trailing slash or
            // query, no user info, and the matching request id in the fragment pass. The host
            // compares without case.
            Assert.Equal(accepted, ClientLoginProof.IsExpectedVerificationUrl(url, "https://localhost:5181", "abc"));
            // With no website configured, every URL is refused.
            Assert.False(ClientLoginProof.IsExpectedVerificationUrl(url, null, "abc"));
        }

        [Fact]
        public void AWebsiteSignInThatIsNotLinkedToTheConfiguredWebsiteOpensNothing()
        {
            // The server is told of a different website, so the verification link it hands out
            // does not match the one the client expects.
            using var run = new ClientRun(new GameServerSettings { WebsiteUrl = "https://elsewhere.example" });
            LoginPageView page = OpenLogin(run);
            Pages.Click(page.WebsiteButton);
            // The wait ends when the form unlocks again; no link was opened and no redeem was ever
            // sent.
            run.Until(() => page.SubmitButton.interactable);
            Assert.Equal("Website sign-in is unavailable. Try again.", page.Message);
            Assert.Empty(StandInPlayer.OpenedUrls);
            Assert.DoesNotContain(run.Requests, request => request.EndsWith("/redeem"));
        }

        [Fact]
        public void RedeemPollingStopsWhenTheSignInExpires()
        {
            // The server grants four seconds; the client counts them on the player's clock, which runs
            // eight times faster here, so the server still answers pending when the client gives up.
            using var run = new ClientRun(new GameServerSettings { ClientLoginLifetimeSeconds = 4, ClientLoginIntervalSeconds = 1 });
            StandInPlayer.ClockRate = 8;
            LoginPageView page = OpenLogin(run);
            Pages.Click(page.WebsiteButton);
            // A 20-second limit covers the server's four-second lifetime plus the polls, at the
            // faster clock.
            run.Until(() => page.SubmitButton.interactable, 20f);
            Assert.Equal("Website sign-in expired. Start again from the game.", page.Message);
            // An interval under three seconds is taken as three: a poll at 3 s, and one at 6 s unless
            // the first answer came back after the deadline; a one-second interval would poll four times.
            Assert.InRange(run.Requests.Count(request => request.EndsWith("/auth/client-login/redeem")), 1, 2);
            // A run of 1.5 seconds of player time with no new request shows that polling stays
            // stopped after the expiry.
            int sent = run.Requests.Count;
            StandInPlayer.RunUntil(() => false, 1.5f);
            Assert.Equal(sent, run.Requests.Count);
            Assert.True(run.At(GameRoute.Login));
            Assert.False(run.Session.IsAuthenticated);
        }

        [Fact]
        public void NativeSettingsClampVolumesAndChooseTheClosestResolution()
        {
            // Values above 1 or below 0 are pulled to the nearest bound.
            Assert.Equal(1f, NativeSettings.ClampVolume(1.4f, 0.5f));
            Assert.Equal(0f, NativeSettings.ClampVolume(-0.2f, 0.5f));
            // NaN and infinity fall back to the default given, and a NaN default falls back to 1.
            Assert.Equal(0.65f, NativeSettings.ClampVolume(float.NaN, 0.65f));
            Assert.Equal(0.85f, NativeSettings.ClampVolume(float.PositiveInfinity, 0.85f));
            Assert.Equal(1f, NativeSettings.ClampVolume(float.NaN, float.NaN));

            try
            {
                using var run = new ClientRun();
                // Stored values from an older build: a legacy resolution index past the list, an
                // unknown window mode and an out-of-range volume.
                PlayerPrefs.SetInt(NativeSettings.ResolutionPreferenceKey, 12);
                PlayerPrefs.SetInt(NativeSettings.WindowModePreferenceKey, 0);
                PlayerPrefs.SetFloat(NativeSettings.MasterVolumePreferenceKey, 3f);
                PlayerPrefs.Save();
                run.Boot();
                NativeSettings settings = NativeSettings.Instance;
                // The unknown window mode 0 becomes Borderless and is written back as 1.
                Assert.Equal(NativeWindowMode.Borderless, settings.WindowMode);
                Assert.Equal(1, PlayerPrefs.GetInt(NativeSettings.WindowModePreferenceKey));
                // A stored master volume of 3 is clamped to 1.
                Assert.Equal(1f, settings.MasterVolume);
                // The legacy index 12 is clamped to the last preset, 3840x2160, added after the sorted list.
                Assert.Equal(new[] { "1280x720", "1366x768", "1600x900", "1920x1080", "3840x2160" }, NativeSettings.CommonResolutions.Select(Size));
                Assert.Equal("3840x2160", Size(settings.SelectedResolution));
                // The legacy index key is removed and replaced by a stored width, so the old value
                // is not read again on the next start.
                Assert.False(PlayerPrefs.HasKey(NativeSettings.ResolutionPreferenceKey));
                Assert.Equal(3840, PlayerPrefs.GetInt(NativeSettings.ResolutionWidthPreferenceKey));
                Assert.Equal((3840, 2160), (Screen.width, Screen.height));

                // 1700x950 is closest to index 2, which is 1600x900 in the five-entry list;
                // 800x600 is closest to the smallest size, index 0.
                Assert.Equal(2, NativeSettings.FindClosestResolutionIndex(1700, 950));
                Assert.Equal(0, NativeSettings.FindClosestResolutionIndex(800, 600));
                // Out-of-range indexes clamp: -3 selects the first size and 99 the last.
                settings.SetResolutionIndex(-3);
                Assert.Equal("1280x720", Size(settings.SelectedResolution));
                settings.SetResolutionIndex(99);
                Assert.Equal("3840x2160", Size(settings.SelectedResolution));

                // Windowed leaves out sizes that need the whole display: on 1920x1080 at most 1026 high.
                settings.SetWindowMode(NativeWindowMode.Windowed);
                // Switching to Windowed leaves three sizes, and the 3840x2160 selection falls to
                // 1600x900, the largest size left.
                Assert.Equal(new[] { "1280x720", "1366x768", "1600x900" }, NativeSettings.CommonResolutions.Select(Size));
                Assert.Equal("1600x900", Size(settings.SelectedResolution));
                Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
                // The setters clamp too: NaN for master gives 1 and -1 for music gives 0.
                settings.SetMasterVolume(float.NaN);
                Assert.Equal(1f, settings.MasterVolume);
                settings.SetMusicVolume(-1f);
                Assert.Equal(0f, settings.MusicVolume);
            }
            finally
            {
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            }
        }

        [Fact]
        public void TheShellShowsTheFlowsRejectionsAndItsGuardsHoldThePage()
        {
            using var run = new ClientRun();
            string token = ClientRun.SignIn("guarded");
            int id = ClientRun.CreateCharacter(token, "Gale");
            GameShellView shell = OpenTown(run, token);
            GameObject toast = Pages.Get<GameObject>(shell, "toast");
            TextMeshProUGUI toastText = Pages.Get<TextMeshProUGUI>(shell, "toastMessage");
            Assert.False(toast.activeSelf);

            // A page's guard vetoes leaving: the shell's buttons stay on Town and show why.
            Func<string> guard = () => "Wait for the sale to finish.";
            run.Flow.NavigationGuard += guard;
            Pages.Click(shell.LeaderboardButton);
            Assert.True(toast.activeSelf);
            Assert.Equal("Wait for the sale to finish.", toastText.text);
            // Logout and Characters are refused by the same guard, so none of the three clicks
            // leaves Town.
            Pages.Click(shell.LogoutButton);
            Pages.Click(shell.CharactersButton);
            // A few frames pass so a navigation queued by mistake would have time to happen before
            // the route is checked.
            run.Frames(5);
            Assert.True(run.At(GameRoute.Town));
            Assert.True(run.Session.IsAuthenticated);
            // The guard is removed before the next part, so the later refusals come from the
            // pending command alone.
            run.Flow.NavigationGuard -= guard;

            // The toast hides itself after three seconds.
            run.Until(() => !toast.activeSelf);

            // An unconfirmed combat action locks the activity: the side navigation, Characters and
            // Options hide; Logout stays and is refused with the flow's message, as is any route
            // but Combat and Options.
            run.Session.SetPendingSoloCommand(new SoloCommandData { character_id = id, kind = "action", action_id = "strike", request_id = Guid.NewGuid().ToString(), run_id = Guid.NewGuid().ToString(), revision = 1 });
            Assert.False(Pages.Get<RectTransform>(shell, "sidebar").gameObject.activeSelf);
            Assert.False(shell.CharactersButton.gameObject.activeSelf);
            Assert.False(shell.OptionsButton.gameObject.activeSelf);
            Pages.Click(shell.LogoutButton);
            Assert.True(toast.activeSelf);
            Assert.Equal("Finish or resolve the current activity before logging out.", toastText.text);
            // A refused navigation returns false and puts the flow's own message on the toast.
            Assert.False(run.Flow.Navigate(GameRoute.Forge));
            Assert.Equal("Finish the current adventure before leaving combat.", toastText.text);
            Assert.False(run.Flow.ReturnToCharacterSelection());
            Assert.Equal("Confirm your last action with Retry before changing characters.", toastText.text);
            run.Frames(5);
            Assert.True(run.At(GameRoute.Town));
            Assert.True(run.Session.IsAuthenticated);
            // No logout request reached the server, so the refusal happened in the client.
            Assert.DoesNotContain(run.Requests, request => request.EndsWith("/auth/logout"));
        }

        // ---- Helpers ----

        private static void RegisterFrontDoor()
        {
            // Login and Options get builders that shape their scenes; the main menu and the roster
            // are used as built.
            Pages.Register<MainMenuPagePresenter>(GameRoute.MainMenu);
            Pages.Register<LoginPagePresenter>(GameRoute.Login, ShapeLogin);
            Pages.Register<OptionsPagePresenter>(GameRoute.Options, ShapeOptions);
            Pages.Register<RosterPagePresenter>(GameRoute.Roster);
        }

        private static LoginPageView OpenLogin(ClientRun run)
        {
            // OpenLogin registers the routes itself, so a caller must not register them again
            // before using it.
            RegisterFrontDoor();
            run.Boot();
            Pages.Click(Pages.Find<MainMenuPageView>().PlayButton);
            run.Until(() => run.At(GameRoute.Login));
            return Pages.Find<LoginPageView>();
        }

        private static OptionsPageView OpenOptions(ClientRun run)
        {
            // OpenOptions does not register or boot; it expects a booted player sitting on the
            // main menu.
            Pages.Click(Pages.Find<MainMenuPageView>().OptionsButton);
            run.Until(() => run.At(GameRoute.Options));
            return Pages.Find<OptionsPageView>();
        }

        /// <summary>Boots on the stored session and selects the account's first character into Town.</summary>
        private static GameShellView OpenTown(ClientRun run, string token)
        {
            // Each shell route is registered after the front door, all with ShapeShell.
            RegisterFrontDoor();
            foreach (GameRoute route in ShellRoutes) Pages.Register<GameShellPresenter>(route, ShapeShell);
            run.Boot(token);
            run.SelectFirstCharacter();
            run.Until(() => run.At(GameRoute.Town));
            return Pages.Find<GameShellView>();
        }

        private static void AssertApproved(System.Text.Json.JsonElement reply) =>
            Assert.Equal("approved", reply.GetProperty("state").GetString());

        /// <summary>
        /// Formatting a resolution as width x height lets whole lists be compared as strings.
        /// </summary>
        private static string Size(NativeResolution resolution) => resolution.Width + "x" + resolution.Height;

        /// <summary>
        /// The login scene's rows: the stage column with the welcome plaque, the card with one row
        /// per field (caption and input), the message, the actions, the account help and Back.
        /// </summary>
        private static void ShapeLogin(LoginPagePresenter presenter)
        {
            LoginPageView page = Pages.Get<LoginPageView>(presenter, "page");
            // Both the presenter and the page are stretched, so the page fills the screen, as the
            // layout code expects.
            Stretch(presenter.transform, page.transform);
            Transform stage = Node(page.transform, "Stage", typeof(VerticalLayoutGroup));
            Transform plaque = Node(stage, "WelcomePlaque");
            Move(page, "welcomeTitle", plaque, "WelcomeTitle");
            Move(page, "welcomeSubtitle", plaque, "WelcomeSubtitle");
            Transform card = Node(stage, "LoginCard", typeof(VerticalLayoutGroup));
            Move(page, "formTitle", card, "FormTitle");
            foreach (string row in new[] { "Username", "Email", "Password", "ConfirmPassword" })
            {
                Transform holder = Node(card, row + "Row");
                Node(holder, "Caption", typeof(TextMeshProUGUI));
                // The field name is the row name with its first letter lowered, so
                // ConfirmPasswordRow holds the confirmPassword input, renamed ConfirmPassword.
                Move(page, char.ToLowerInvariant(row[0]) + row.Substring(1), holder, row);
            }
            Move(page, "message", card, "Message");
            Transform actions = Node(card, "Actions");
            // The nested Move first moves the button into Actions as SubmitButton, then moves the
            // label into that button as Label.
            Move(page, "submitLabel", Move(page, "submitButton", actions, "SubmitButton"), "Label");
            Transform secondary = Node(actions, "SecondaryActions", typeof(HorizontalLayoutGroup));
            Move(page, "registerLabel", Move(page, "registerButton", secondary, "RegisterButton"), "Label");
            Move(page, "websiteLabel", Move(page, "websiteButton", secondary, "WebsiteButton"), "Label");
            Move(page, "accountHelp", stage, "AccountHelp");
            Move(page, "backButton", stage, "BackButton");
            // The layout component is reused if the page already has one, and its private stage
            // field is pointed at the Stage node built above.
            Set(Add<LoginPageLayout>(page.gameObject), "stage", stage);
        }

        /// <summary>
        /// The options scene's panel: a title, a scroll list holding the display section and the
        /// audio section (heading, saved hint and one row per volume), and the action row with Back.
        /// </summary>
        private static void ShapeOptions(OptionsPagePresenter presenter)
        {
            OptionsPageView page = Pages.Get<OptionsPageView>(presenter, "page");
            Stretch(presenter.transform, page.transform);
            Transform panel = Node(page.transform, "OptionsPanel", typeof(VerticalLayoutGroup));
            Node(panel, "Eyebrow", typeof(LayoutElement));
            Node(panel, "Title", typeof(LayoutElement), typeof(TextMeshProUGUI));
            Transform scroll = Node(panel, "Scroll", typeof(ScrollRect));
            var list = scroll.GetComponent<ScrollRect>();
            // The scroll view's viewport and content are made here and wired to the ScrollRect,
            // and every section below goes under the content.
            list.viewport = (RectTransform)Node(scroll, "Viewport");
            list.content = (RectTransform)Node(list.viewport, "Content", typeof(VerticalLayoutGroup));

            // Move adds LayoutElement and VerticalLayoutGroup to the display section only when it
            // lacks them.
            Transform display = Move(page, "nativeDisplay", list.content, "NativeDisplay", typeof(LayoutElement), typeof(VerticalLayoutGroup));
            Node(display, "ResolutionHeading", typeof(LayoutElement));
            Slider(Move(page, "resolution", display, "Resolution"));
            Transform endpoints = Node(display, "ResolutionEndpoints", typeof(LayoutElement));
            Move(page, "resolutionValue", endpoints, "Value");
            Transform resolutionActions = Node(display, "ResolutionActions", typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            Move(page, "applyResolutionButton", resolutionActions, "ApplyResolution", typeof(LayoutElement));
            Move(page, "displayStatus", resolutionActions, "Status");
            Node(display, "ModeHeading", typeof(LayoutElement));
            Move(page, "windowMode", display, "WindowMode", typeof(LayoutElement));
            Transform web = Move(page, "webDisplay", list.content, "WebDisplay");
            Move(page, "browserFullscreenButton", web, "BrowserFullscreen");
            Move(page, "webStatus", web, "Status");

            Transform audio = Node(list.content, "Audio", typeof(LayoutElement), typeof(VerticalLayoutGroup));
            Node(audio, "Heading", typeof(LayoutElement));
            Node(audio, "SavedHint", typeof(LayoutElement), typeof(TextMeshProUGUI));
            foreach (string volume in new[] { "master", "music", "effects" })
            {
                // Each row's name is the volume with its first letter raised, so master gives
                // MasterRow.
                Transform row = Node(audio, char.ToUpperInvariant(volume[0]) + volume.Substring(1) + "Row", typeof(LayoutElement));
                Node(row, "Heading", typeof(LayoutElement));
                Slider(Move(page, volume, row, "Slider"));
                Move(page, volume + "Value", row, "Value");
            }

            Transform actions = Node(panel, "Actions", typeof(HorizontalLayoutGroup));
            Move(page, "backLabel", Move(page, "backButton", actions, "BackButton", typeof(LayoutElement)), "Label");
        }

        /// <summary>
        /// The game shell's frame: the top bar (location, traveller summary with identity and
        /// meters, and the right group with the currency and the quick actions: Characters, Options
        /// and Logout), the side navigation, the toast and the modal layer.
        /// </summary>
        private static void ShapeShell(GameShellPresenter presenter)
        {
            GameShellView shell = Pages.Get<GameShellView>(presenter, "shell");
            // Stretch returns its last argument, so the root is the shell's own transform.
            Transform root = Stretch(presenter.transform, shell.transform);
            Move(shell, "backdrop", root, "Backdrop");
            Move(shell, "pageRoot", root, "PageRoot");
            Transform top = Move(shell, "topBar", root, "TopBar", typeof(HorizontalLayoutGroup));
            Transform location = Move(shell, "location", top, "Location", typeof(LayoutElement));
            Move(shell, "locationTitle", location, "Title");
            Move(shell, "locationContext", location, "Context");
            Transform summary = Node(top, "TravellerSummary", typeof(HorizontalLayoutGroup));
            Transform identity = Move(shell, "heroIdentity", summary, "HeroIdentity", typeof(LayoutElement));
            Move(shell, "heroPortrait", identity, "Portrait");
            Move(shell, "heroName", identity, "Name");
            Move(shell, "heroLevel", identity, "Level");
            foreach (string meter in new[] { "health", "experience" })
            {
                // Each meter block is named after its meter with the first letter raised, Health
                // or Experience. The fill goes into a new Bar inside the block, and the value
                // stays on the block.
                Transform block = Move(shell, meter + "Block", summary, char.ToUpperInvariant(meter[0]) + meter.Substring(1), typeof(LayoutElement));
                Node(block, "Caption", typeof(TextMeshProUGUI));
                Move(shell, meter + "Fill", Node(block, "Bar", typeof(LayoutElement)), "Fill");
                Move(shell, meter + "Value", block, "Value");
            }
            Move(shell, "activityState", summary, "ActivityState");
            Transform right = Move(shell, "rightGroup", top, "RightGroup", typeof(LayoutElement), typeof(HorizontalLayoutGroup));
            CurrencyBarView currency = Pages.Get<CurrencyBarView>(shell, "currencyBar");
            // The currency bar is moved into the right group as Currency, and a GoldToken node is
            // made inside it.
            Transform token = Node(Move(shell, "currencyBar", right, "Currency", typeof(LayoutElement)), "GoldToken", typeof(LayoutElement));
            Node(token, "Icon", typeof(Image));
            Move(currency, "templateAmount", token, "Value", typeof(LayoutElement));
            // The shell's own gold label is destroyed, and the shell's goldValue field is pointed
            // at the currency bar's template amount, so gold written by the shell appears in the
            // token.
            UnityEngine.Object.Destroy(Pages.Get<TextMeshProUGUI>(shell, "goldValue").gameObject);
            Set(shell, "goldValue", Pages.Get<TextMeshProUGUI>(currency, "templateAmount"));
            Transform quick = Node(right, "QuickActions", typeof(HorizontalLayoutGroup));
            Move(shell, "charactersButton", quick, "CharactersButton");
            Move(shell, "optionsButton", quick, "OptionsButton");
            // Logout stays shown while the side navigation hides, so it sits with the quick actions.
            Move(shell, "logoutButton", quick, "LogoutButton");
            Transform side = Move(shell, "sidebar", root, "Sidebar", typeof(VerticalLayoutGroup));
            // Each sidebar button's object name is its field prefix with the first letter raised,
            // so abilityBook gives AbilityBookButton.
            foreach (string button in new[] { "town", "character", "leaderboard", "abilityBook", "talents", "forge", "shop" })
                Move(shell, button + "Button", side, char.ToUpperInvariant(button[0]) + button.Substring(1) + "Button");
            Move(shell, "toastMessage", Move(shell, "toast", root, "Toast"), "Message");
            Node(root, "ModalLayer");
        }

        /// <summary>A slider row's track and fill area, which the options layout resizes.</summary>
        private static void Slider(Transform slider)
        {
            // The slider gets a LayoutElement only when it lacks one, plus empty Track and
            // FillArea children for the layout to resize.
            Add<LayoutElement>(slider.gameObject);
            Node(slider, "Track");
            Node(slider, "FillArea");
        }

        /// <summary>Stretches each object over its parent, as a page fills the screen; returns the last.</summary>
        private static Transform Stretch(params Transform[] objects)
        {
            // The cast throws for any object without a RectTransform. Zero-to-one anchors with a
            // zero size delta and position make each rect cover its parent exactly.
            foreach (RectTransform rect in objects.Cast<RectTransform>())
            {
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.sizeDelta = rect.anchoredPosition = Vector2.zero;
            }
            return objects.Last();
        }

        private static Transform Node(Transform parent, string name, params Type[] components)
        {
            // A RectTransform always comes first, so every node can sit in UI layout; the
            // requested components follow it.
            var node = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            // Passing false keeps the node's local values instead of its world position, so it is
            // placed relative to its new parent.
            node.transform.SetParent(parent, false);
            return node.transform;
        }

        /// <summary>Moves the object behind one of the view's fields into its row and names it as the scene does.</summary>
        private static Transform Move(Component owner, string field, Transform parent, string name, params Type[] components)
        {
            object value = Pages.Get<object>(owner, field);
            // The field may hold a GameObject or a component; for a component, its GameObject is
            // moved.
            GameObject target = value as GameObject ?? ((Component)value).gameObject;
            target.transform.SetParent(parent, false);
            target.name = name;
            foreach (Type type in components)
                if (!target.GetComponentsInChildren<Component>(true).Any(component => component.gameObject == target && type.IsInstanceOfType(component)))
                    EngineCore.AddComponent(target, type);
            return target.transform;
        }

        /// <summary>
        /// GetComponent comes first, so a component the view already added is reused rather than
        /// duplicated.
        /// </summary>
        private static T Add<T>(GameObject target) where T : Component => target.GetComponent<T>() ?? target.AddComponent<T>();

        /// <summary>
        /// Only private instance fields are found here; a public or static field name gives a null
        /// FieldInfo.
        /// </summary>
        private static void Set(object owner, string field, object value) =>
            owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(owner, value);
    }
}
