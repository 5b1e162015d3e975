/*
 * Resolves and checks the server address from a packaged configuration, or on WebGL from the page
 * origin. It then runs JSON requests as Unity coroutines that attach release version headers, a
 * bearer token and, on sign-in, a remembered login device marker. Send answers locally when the
 * client is unconfigured, needs an update or has no release identity. It enforces its own deadline
 * alongside the request timeout and drops callbacks once the caller's scope stops being current.
 * Failures are read from the response envelope and routed to events for expired sessions and
 * required updates.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Expedition.Client.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace Expedition.Client.Core
{
    /// <summary>
    /// Sends JSON requests to the API and converts responses into the
    /// typed objects used by the client.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ExpeditionApiClient : MonoBehaviour
    {
        /// <summary>
        /// Mirrors the packaged configuration JSON; JsonUtility fills these fields by their exact
        /// names, and a field absent from the JSON stays null.
        /// </summary>
        [Serializable] private sealed class ConnectionConfiguration { public string api_base_url; public string website_base_url; }

        /// <summary>
        /// Empty means not configured; otherwise an absolute URL whose path is exactly /api with no
        /// trailing slash, as set by SetApiBaseUrl.
        /// </summary>
        private string apiBaseUrl = string.Empty;
        /// <summary>
        /// Used both as the UnityWebRequest timeout, rounded up to whole seconds, and as the
        /// real-time deadline Send checks each frame.
        /// </summary>
        private const float ClientTimeoutSeconds = 20f;
        private const string LoginDeviceHeader = "X-FenvoVio-Login-Device";

        /// <summary>
        /// Raised on every failed response whose code is AUTH_REQUIRED or SESSION_REPLACED.
        /// </summary>
        public event Action<ApiFailure> AuthenticationExpired;
        /// <summary>
        /// Raised only when the update flag turns on; later rejections are absorbed while it stays
        /// set.
        /// </summary>
        public event Action<ApiFailure> CompatibilityRejected;
        /// <summary>
        /// Once set, Send fails every request locally with status 426; only SetApiBaseUrl switching
        /// to a different address clears it.
        /// </summary>
        public bool IsUpdateRequired { get; private set; }
        public string CompatibilityMessage =>
            Application.platform != RuntimePlatform.WebGLPlayer
                ? UiText.Get("core.update.windows", "The game needs an update. Close it and restart the FenvoVio launcher.")
                : UiText.Get("core.update.web", "The game needs an update. Reload the official game page before continuing.");

        /// <summary>
        /// True when a connection target is configured and accepted for this build.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrEmpty(apiBaseUrl);

        /// <summary>
        /// Explains why the client is unable to check account state.
        /// </summary>
        public string ConfigurationError { get; private set; }

        /// <summary>
        /// Anchored with \A and \z, so the whole value must be 1 to 128 letters, digits,
        /// underscores, dots or hyphens; applied to both the stored and the server-issued marker.
        /// </summary>
        private static readonly Regex LoginDevicePattern = new Regex(@"\A[A-Za-z0-9_.-]{1,128}\z");

        /// <summary>
        /// Both keys include the base address, so each server keeps its own marker and preference.
        /// </summary>
        private string LoginDeviceKey => "fenvovio.login_device." + apiBaseUrl;
        private string RememberLoginDeviceKey => "fenvovio.remember_login_device." + apiBaseUrl;
        /// <summary>
        /// Off on WebGL and when unconfigured; an unset preference counts as on because of the
        /// default of 1.
        /// </summary>
        public bool RemembersLoginDevice =>
            Application.platform != RuntimePlatform.WebGLPlayer &&
            IsConfigured &&
            PlayerPrefs.GetInt(RememberLoginDeviceKey, 1) == 1;
        public string ApiBaseUrl => apiBaseUrl;
        public string WebsiteBaseUrl { get; private set; }

        private void Awake()
        {
            // Keeps the client across scene loads; a null address makes SetApiBaseUrl use the
            // packaged configuration.
            DontDestroyOnLoad(gameObject);
            SetApiBaseUrl(null);
        }

        public void SetRememberLoginDevice(bool remember)
        {
            if (!IsConfigured || Application.platform == RuntimePlatform.WebGLPlayer) return;
            // Turning remembering off, or back on after it was off, deletes the stored marker so
            // no earlier one survives the switch.
            if (!remember || !RemembersLoginDevice) PlayerPrefs.DeleteKey(LoginDeviceKey);
            PlayerPrefs.SetInt(RememberLoginDeviceKey, remember ? 1 : 0);
            PlayerPrefs.Save();
        }

        public void SetApiBaseUrl(string baseUrl)
        {
            // The website address always comes from the packaged file, even when the caller passes
            // an explicit API address; a parse error just leaves it unset.
            var configuration = ClientContent.Load<TextAsset>("FenvoVio/ClientConfiguration");
            ConnectionConfiguration packagedTarget = null;
            try {
                if (configuration != null) packagedTarget = JsonUtility.FromJson<ConnectionConfiguration>(configuration.text);
            } catch (Exception) { }
            WebsiteBaseUrl = null;
            // The website address must be absolute with no user info, query or fragment and only
            // the root path; HTTPS is required except for loopback hosts in the editor or debug
            // builds, and only scheme, host and port are kept.
            if (Uri.TryCreate(packagedTarget?.website_base_url, UriKind.Absolute, out var website) &&
                string.IsNullOrEmpty(website.UserInfo) && string.IsNullOrEmpty(website.Query) && string.IsNullOrEmpty(website.Fragment) &&
                website.AbsolutePath == "/") {
                if (website.Scheme == Uri.UriSchemeHttps || (website.IsLoopback && (Application.isEditor || Debug.isDebugBuild))) WebsiteBaseUrl = website.GetLeftPart(UriPartial.Authority);
            }

            // With no explicit address the packaged api_base_url is used; on WebGL an empty one
            // falls back to the hosting page's origin plus /api.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                var packaged = ClientContent.Load<TextAsset>("FenvoVio/ClientConfiguration");
                try { baseUrl = packaged != null ? JsonUtility.FromJson<ConnectionConfiguration>(packaged.text)?.api_base_url : null; }
                catch (Exception) { baseUrl = null; }
                if (string.IsNullOrWhiteSpace(baseUrl) &&
                    Application.platform == RuntimePlatform.WebGLPlayer &&
                    Uri.TryCreate(Application.absoluteURL, UriKind.Absolute, out var page))
                {
                    baseUrl = page.GetLeftPart(UriPartial.Authority) + "/api";
                }
            }

            // Trailing slashes are trimmed first, so an address ending in /api/ passes while
            // /api/v1 or one with a query is rejected; plain HTTP is accepted only for loopback
            // hosts in the editor or debug builds.
            if (!Uri.TryCreate(baseUrl?.Trim().TrimEnd('/'), UriKind.Absolute, out var target) ||
                !string.IsNullOrEmpty(target.UserInfo) || !string.IsNullOrEmpty(target.Query) ||
                !string.IsNullOrEmpty(target.Fragment) || target.AbsolutePath != "/api" ||
                (target.Scheme != Uri.UriSchemeHttps &&
                 !(target.Scheme == Uri.UriSchemeHttp && target.IsLoopback && (Application.isEditor || Debug.isDebugBuild))))
            {
                // An empty address makes IsConfigured false, so Send answers SERVER_NOT_CONFIGURED
                // with this message; the update flag is left as it was.
                apiBaseUrl = string.Empty;
                ConfigurationError = UiText.Get("core.server.not_configured", "This copy of the game cannot connect. Download the current version from the official website.");
                return;
            }

            var normalized = target.AbsoluteUri.TrimEnd('/');
            // The update flag belongs to an address: reapplying the same one keeps it, switching
            // to another clears it.
            if (apiBaseUrl != normalized) IsUpdateRequired = false;
            apiBaseUrl = normalized;
            ConfigurationError = null;
        }

        public bool TryGetAccountPageUrl(string path, out string url)
        {
            url = null;
            // Only these four account paths are accepted, and the page is built on the API
            // server's origin rather than on WebsiteBaseUrl.
            if (!IsConfigured || (path != "/account/forgot-password" && path != "/account/resend-verification" && path != "/account/manage" && path != "/account/register")) return false;
            url = new Uri(apiBaseUrl).GetLeftPart(UriPartial.Authority) + path;
            return true;
        }

        public bool TryGetWebsiteSignInUrl(out string url)
        {
            url = string.IsNullOrEmpty(WebsiteBaseUrl) ? null : WebsiteBaseUrl + "/account/manage#play=1";
            return url != null;
        }

        /// <summary>
        /// Get, Post and Delete return the Send coroutine for the caller to start; Unity runs a
        /// yielded IEnumerator as a nested coroutine, so completed fires inside it.
        /// </summary>
        public IEnumerator Get<T>(string path, SceneRequestScope scope, Action<ApiResult<T>> completed)
            where T : class
        {
            yield return Send("GET", path, null, scope, completed);
        }

        public IEnumerator Post<T>(string path, object payload, SceneRequestScope scope, Action<ApiResult<T>> completed)
            where T : class
        {
            yield return Send("POST", path, payload, scope, completed);
        }

        public IEnumerator Delete<T>(string path, object payload, SceneRequestScope scope, Action<ApiResult<T>> completed)
            where T : class
        {
            yield return Send("DELETE", path, payload, scope, completed);
        }

        public IEnumerator Send<T>(string method, string path, object payload, SceneRequestScope scope, Action<ApiResult<T>> completed)
            where T : class
        {
            // A scope that is no longer current ends the request silently; completed is not
            // invoked here or at the later scope checks.
            if (scope != null && !scope.IsCurrent) {
                yield break;
            }

            // These checks answer without any network traffic, in this order: missing address,
            // required update, unverifiable release.
            if (!IsConfigured)
            {
                completed?.Invoke(ApiResult<T>.FromFailure(new ApiFailure("SERVER_NOT_CONFIGURED", ConfigurationError)));
                yield break;
            }
            if (IsUpdateRequired)
            {
                completed?.Invoke(ApiResult<T>.FromFailure(new ApiFailure("CLIENT_UPDATE_REQUIRED", CompatibilityMessage, 426)));
                yield break;
            }
            var release = ClientReleaseIdentity.Current;
            if (release == null)
            {
                completed?.Invoke(ApiResult<T>.FromFailure(new ApiFailure("CLIENT_BUILD_INVALID", UiText.Get("core.release.invalid", "This copy of the game could not be verified. Download the current version from the official website."))));
                yield break;
            }

            var url = BuildUrl(path);
            // Login handling applies only to a POST whose path is exactly /auth/login; the marker
            // key is captured now so a change of address during the request can be detected.
            var isLogin = method == "POST" && path == "/auth/login";
            var loginDeviceKey = isLogin && RemembersLoginDevice ? LoginDeviceKey : null;
            using (var request = new UnityWebRequest(url, method))
            {
                request.timeout = Mathf.CeilToInt(ClientTimeoutSeconds);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("X-FenvoVio-Client-Version", release.Version);
                request.SetRequestHeader("X-FenvoVio-API-Version", release.ApiVersion.ToString(CultureInfo.InvariantCulture));
                if (isLogin) request.redirectLimit = 0;
                // A stored marker that is missing or fails the pattern is replaced by the value 1
                // in the header.
                if (loginDeviceKey != null) { var stored = PlayerPrefs.GetString(loginDeviceKey); request.SetRequestHeader(LoginDeviceHeader, LoginDevicePattern.IsMatch(stored) ? stored : "1"); }

                if (payload != null)
                {
                    // A string payload is a pre-serialized JSON object. Otherwise,
                    // Unity's JsonUtility serializes any plain serializable model.
                    var body = payload is string directJson ? directJson : JsonUtility.ToJson(payload);
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                    request.SetRequestHeader("Content-Type", "application/json");
                }

                // The bearer header is added only when the session holds a non-empty token.
                var token = GameSession.Instance.Token;
                if (!string.IsNullOrEmpty(token))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + token);
                }

                var operation = request.SendWebRequest();
                // This deadline uses real time, independent of frame rate and time scale, and ends
                // a request still pending after the timeout.
                var deadline = Time.realtimeSinceStartup + ClientTimeoutSeconds;
                while (!operation.isDone)
                {
                    // Each frame an abandoned scope aborts the request without a callback, while a
                    // passed deadline aborts it and reports NETWORK_TIMEOUT.
                    if (scope != null && !scope.IsCurrent)
                    {
                        request.Abort();
                        yield break;
                    }
                    if (Time.realtimeSinceStartup >= deadline)
                    {
                        request.Abort();
                        var failure = new ApiFailure("NETWORK_TIMEOUT", UiText.Get("core.network.timeout", "The connection timed out after {0:0} seconds. Check your connection and try again.", ClientTimeoutSeconds), request.responseCode);
                        Debug.LogError("[Expedition API] Request timed out.");
                        if (scope == null || scope.IsCurrent) completed?.Invoke(ApiResult<T>.FromFailure(failure));
                        yield break;
                    }
                    yield return null;
                }

                // Checked again because the scope may have changed during the frame in which the
                // request finished.
                if (scope != null && !scope.IsCurrent) {
                    yield break;
                }

                var json = request.downloadHandler != null
                    ? request.downloadHandler.text
                    : string.Empty;

                // Error responses may still carry an envelope, so ReadFailure takes the server's
                // code and message when present.
                if (request.result != UnityWebRequest.Result.Success)
                {
                    var failure = ReadFailure(json, UiText.Get("core.response.invalid", "The result could not be confirmed. Please try again."), request.responseCode);
                    NotifyAuthFailureIfNeeded(failure);
                    if (scope == null || scope.IsCurrent) completed?.Invoke(ApiResult<T>.FromFailure(failure));
                    yield break;
                }

                ApiEnvelope envelope;
                try
                {
                    envelope = JsonUtility.FromJson<ApiEnvelope>(json);
                }
                catch (Exception)
                {
                    envelope = null;
                }

                // A successful HTTP status still fails when the body is not an envelope or its
                // success flag is false.
                if (envelope == null || !envelope.success)
                {
                    var failure = ReadFailure(json, UiText.Get("core.response.invalid", "The result could not be confirmed. Please try again."), request.responseCode);
                    NotifyAuthFailureIfNeeded(failure);
                    if (scope == null || scope.IsCurrent) completed?.Invoke(ApiResult<T>.FromFailure(failure));
                    yield break;
                }

                T value;
                try
                {
                    // The same JSON is parsed again as T, so response types extend ApiEnvelope and
                    // carry their payload beside the envelope fields; a parse error here raises
                    // neither event.
                    value = JsonUtility.FromJson<T>(json);
                }
                catch (Exception)
                {
                    var failure = new ApiFailure("INVALID_RESPONSE", UiText.Get("core.response.incomplete", "The result could not be confirmed. Please try again."), request.responseCode);
                    if (scope == null || scope.IsCurrent) completed?.Invoke(ApiResult<T>.FromFailure(failure));
                    yield break;
                }

                // The marker is stored only if the address is unchanged, remembering is still on,
                // and the login returned a token and account; an issued header failing the pattern
                // is ignored, and a failed save only logs a warning.
                if (loginDeviceKey != null && loginDeviceKey == LoginDeviceKey && RemembersLoginDevice && value is LoginResponse login && !string.IsNullOrEmpty(login.token) && login.account != null)
                {
                    var issued = request.GetResponseHeader(LoginDeviceHeader);
                    if (issued != null && LoginDevicePattern.IsMatch(issued))
                        try
                        {
                            PlayerPrefs.SetString(loginDeviceKey, issued);
                            PlayerPrefs.Save();
                        }
                        catch (PlayerPrefsException) { Debug.LogWarning("[Expedition API] The login device marker could not be saved."); }
                }

                // A version response announcing update_required becomes a failure and sets the
                // update flag, which blocks later requests.
                if (value is ServiceVersionResponse versions && versions.compatibility?.status == "update_required")
                {
                    RejectCompatibility();
                    if (scope == null || scope.IsCurrent) completed?.Invoke(ApiResult<T>.FromFailure(new ApiFailure("CLIENT_UPDATE_REQUIRED", CompatibilityMessage, 426)));
                    yield break;
                }

                if (scope == null || scope.IsCurrent) completed?.Invoke(ApiResult<T>.FromValue(value));
            }
        }

        private string BuildUrl(string path)
        {
            // An empty path targets the base address; a missing leading slash is added, so
            // auth/login and /auth/login build the same URL.
            if (string.IsNullOrEmpty(path))
            {
                return apiBaseUrl;
            }

            return path[0] == '/'
                ? apiBaseUrl + path
                : apiBaseUrl + "/" + path;
        }

        /// <summary>
        /// Uses REQUEST_FAILED with the given message when the body cannot be parsed or has no
        /// error object; the HTTP status is kept either way.
        /// </summary>
        private static ApiFailure ReadFailure(string json, string fallback, long responseCode)
        {
            try
            {
                var envelope = JsonUtility.FromJson<ApiEnvelope>(json);
                if (envelope != null && envelope.error != null)
                {
                    return new ApiFailure(
                        envelope.error.code,
                        envelope.error.message,
                        responseCode);
                }
            }
            catch (Exception)
            {
            }

            return new ApiFailure("REQUEST_FAILED", fallback, responseCode);
        }

        private void RejectCompatibility()
        {
            if (IsUpdateRequired) return;
            IsUpdateRequired = true;
            CompatibilityRejected?.Invoke(new ApiFailure("CLIENT_UPDATE_REQUIRED", CompatibilityMessage, 426));
        }

        private void NotifyAuthFailureIfNeeded(ApiFailure failure)
        {
            // The update case needs both status 426 and the exact code, while session codes are
            // compared ignoring case.
            if (failure != null && failure.StatusCode == 426 && failure.Code == "CLIENT_UPDATE_REQUIRED")
            {
                RejectCompatibility();
                return;
            }
            if (failure != null &&
                (string.Equals(failure.Code, "AUTH_REQUIRED", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(failure.Code, "SESSION_REPLACED", StringComparison.OrdinalIgnoreCase)))
            {
                AuthenticationExpired?.Invoke(failure);
            }
        }
    }
}
