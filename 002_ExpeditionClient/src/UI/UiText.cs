/*
 * Turns a text key into display text. It reads the English row and the selected locale's row from
 * string tables, which are loaded by path and cached. The translation is kept only if it uses the
 * same numbered format fields as the English text, and the result is then formatted with the
 * caller's arguments. If formatting fails it falls back to English, then to the caller's fallback,
 * and finally returns the fallback unformatted. A pseudo-locale copy can transform the literal
 * text while the format fields are shielded from it. Locale changes raise Changed and bump
 * Revision, and Reset clears all static state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Expedition.Client.Core;
using UnityEngine;
using UnityEngine.Localization.Pseudo;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace Expedition.Client.UI
{
    /// <summary>Resolves Unity Localization string rows, including the project's Pseudo-Localization method.</summary>
    public static class UiText
    {
        /// <summary>
        /// Table paths are this prefix followed by a locale code, with "en" for the English table.
        /// </summary>
        public const string ResourcePrefix = "QuaveZo/Localization/UiText_";
        /// <summary>
        /// A locale code is appended to a table path only when it is 1 to 32 letters, digits or
        /// hyphens; any other code keeps the English text.
        /// </summary>
        private static readonly Regex SafeLocaleCode = new Regex("^[a-zA-Z0-9-]{1,32}$");
        /// <summary>
        /// Matches the escaped braces "{{" and "}}" and numbered fields such as "{0}", "{ 1 ,-5}"
        /// or "{2:N0}", capturing the field number in the index group; escaped braces match without
        /// that group.
        /// </summary>
        private static readonly Regex FormatToken =
            new Regex("\\{\\{|\\}\\}|\\{\\s*(?<index>[0-9]+)\\s*(?:,\\s*[+-]?[0-9]+\\s*)?(?::[^{}]*)?\\}");
        /// <summary>
        /// Loaded tables keyed by full path; only non-null tables are stored.
        /// </summary>
        private static readonly Dictionary<string, StringTable> Tables = new Dictionary<string, StringTable>();
        /// <summary>
        /// Settings instance whose locale-change event is currently subscribed, compared on every
        /// lookup so the handler can move to a new instance.
        /// </summary>
        private static LocalizationSettings observedSettings;
        /// <summary>
        /// Pseudo-locale used when no explicit one is passed; Reset releases it.
        /// </summary>
        private static PseudoLocale preview;

        /// <summary>
        /// Raised after each selected-locale change; Revision counts those changes and returns to
        /// zero on Reset.
        /// </summary>
        public static event Action Changed;
        public static int Revision { get; private set; }

        public static string Get(string key, string englishFallback, params object[] arguments)
        {
            return GetFromTable(ResourcePrefix, key, englishFallback, null, arguments);
        }

        /// <summary>
        /// With an empty key no table is read and only the fallback is used. An explicit preview is
        /// copied for this call, and the finally block destroys the copy on every return path.
        /// </summary>
        internal static string GetFromTable(
            string resource, string key, string englishFallback, PseudoLocale explicitPreview, params object[] arguments)
        {
            ObserveSettings();
            var english = string.IsNullOrEmpty(key)
                ? null
                : Load(resource + "en")?.GetEntry(key)?.Value;
            // A missing or empty English row is replaced by the caller's fallback, so english is
            // never null from here on.
            if (string.IsNullOrEmpty(english)) english = englishFallback ?? string.Empty;

            var display = english;
            // Translations are consulted only after localization has finished initialising; until
            // then the English text is shown.
            if (LocalizationSettings.HasSettings && LocalizationSettings.InitializationOperation.IsDone)
            {
                var locale = LocalizationSettings.SelectedLocale;
                // A selected pseudo-locale is never read as a table; it has an effect only through
                // the preview path.
                if (locale != null && !(locale is PseudoLocale) &&
                    SafeLocaleCode.IsMatch(locale.Identifier.Code ?? string.Empty))
                {
                    var translated = string.IsNullOrEmpty(key)
                        ? null
                        : Load(resource + locale.Identifier.Code)?.GetEntry(key)?.Value;
                    // Example: English "Found {0} gold" with a translation "Trouvé {1}" gives the
                    // field sets {0} and {1}, which differ, so the check below restores English.
                    if (!string.IsNullOrEmpty(translated)) display = translated;
                }
            }
            // A translation whose format fields differ from the English text must not
            // replace coherent English.
            if (!ReferenceEquals(display, english) && !SameArguments(english, display)) display = english;
            var explicitToken = explicitPreview != null ? PreparePreview(explicitPreview) : null;
            try
            {
                // Fallback order: the chosen text, then English if it is a different string, then
                // the caller's fallback if it is a different string. Last comes the fallback
                // returned unformatted, for example when every template names a field index beyond
                // the arguments given.
                var activePreview = explicitToken != null ? explicitToken : preview;
                if (TryFormat(display, arguments, activePreview, out var result)) return result;
                if (!ReferenceEquals(display, english) && TryFormat(english, arguments, activePreview, out result))
                    return result;
                if (!ReferenceEquals(english, englishFallback) &&
                    TryFormat(englishFallback ?? string.Empty, arguments, activePreview, out result))
                    return result;
                return englishFallback ?? string.Empty;
            }
            finally { ReleasePreview(explicitToken); }
        }

        /// <summary>
        /// A null result is not cached, so a missing table is looked up again on every call.
        /// </summary>
        private static StringTable Load(string path)
        {
            if (Tables.TryGetValue(path, out var cached) && cached != null) return cached;
            var loaded = ClientContent.Load<StringTable>(path);
            if (loaded != null) Tables[path] = loaded;
            return loaded;
        }

        /// <summary>
        /// The plain template is formatted first, even when a pseudo-locale is set, so a malformed
        /// template or an index beyond the arguments throws FormatException before any preview is
        /// built. With a pseudo-locale, that first result is then replaced. Example: "{1}" with one
        /// argument returns false.
        /// </summary>
        private static bool TryFormat(string template, object[] arguments, PseudoLocale pseudo, out string result)
        {
            try
            {
                var values = arguments ?? Array.Empty<object>();
                result = string.Format(CultureInfo.CurrentCulture, template, values);
                if (pseudo != null)
                {
                    result = string.Format(CultureInfo.CurrentCulture, PreviewTemplate(template, pseudo), values);
                }
                return true;
            }
            catch (FormatException)
            {
                result = null;
                return false;
            }
        }

        /// <summary>
        /// Compares numeric replacement fields after stripping format specifiers and alignment sign.
        /// Pseudo-locale or translators may legitimately reorder markup text, but must preserve the
        /// same field set so documented arguments cannot silently vanish during formatting.
        /// </summary>
        private static bool SameArguments(string source, string translated)
        {
            // TrimStart makes "{01}" and "{1}" count as the same field. Sets ignore order and
            // repetition, so "{0} {0}" matches "{0}".
            var sourceFields = new HashSet<string>();
            var translatedFields = new HashSet<string>();
            foreach (Match match in FormatToken.Matches(source))
                if (match.Groups["index"].Success) sourceFields.Add(match.Groups["index"].Value.TrimStart('0'));
            foreach (Match match in FormatToken.Matches(translated))
                if (match.Groups["index"].Success) translatedFields.Add(match.Groups["index"].Value.TrimStart('0'));
            return sourceFields.SetEquals(translatedFields);
        }

        /// <summary>
        /// Each format token becomes a numbered placeholder, the remaining text is transformed, any
        /// new braces are escaped, and the placeholders are swapped back. So "Gain {0}" becomes a
        /// transformed "Gain " followed by the untouched "{0}".
        /// </summary>
        private static string PreviewTemplate(string template, PseudoLocale pseudo)
        {
            // The prefix gains an x until the template no longer contains it, so a placeholder can
            // never be confused with text already in the template.
            var prefix = "<vw-format-";
            while (template.Contains(prefix)) prefix += "x";
            var tokens = new List<string>();
            var withoutFormat = FormatToken.Replace(
                template, match => { tokens.Add(match.Value); return prefix + (tokens.Count - 1).ToString(CultureInfo.InvariantCulture) + ">"; });
            // Pseudo-methods may insert braces of their own; escape them so that only the
            // original replacement fields are formatted.
            var preview = pseudo.GetPseudoString(withoutFormat).Replace("{", "{{").Replace("}", "}}");
            // Restored tokens keep their original form, so an escaped "{{" still formats to a
            // single brace.
            for (var i = 0; i < tokens.Count; i++)
                preview = preview.Replace(prefix + i.ToString(CultureInfo.InvariantCulture) + ">", tokens[i]);
            return preview;
        }

        /// <summary>
        /// Runs on every lookup so the subscription follows the current settings instance,
        /// including when settings appear or disappear.
        /// </summary>
        private static void ObserveSettings()
        {
            var settings = LocalizationSettings.HasSettings ? LocalizationSettings.Instance : null;
            if (observedSettings == settings) return;
            if (observedSettings != null) observedSettings.OnSelectedLocaleChanged -= OnLocaleChanged;
            observedSettings = settings;
            if (observedSettings != null) observedSettings.OnSelectedLocaleChanged += OnLocaleChanged;
        }

        private static void OnLocaleChanged(UnityEngine.Localization.Locale locale) { NotifyChanged(); }

        private static void NotifyChanged()
        {
            Revision++;
            Changed?.Invoke();
        }

        /// <summary>
        /// Works on a hidden, unsaved copy, so inserting a method never changes the source asset;
        /// the caller must release the copy.
        /// </summary>
        private static PseudoLocale PreparePreview(PseudoLocale source)
        {
            var result = UnityEngine.Object.Instantiate(source);
            result.hideFlags = HideFlags.HideAndDontSave;
            // PreserveTags is placed ahead of the copied locale's own methods.
            result.Methods.Insert(0, new PreserveTags());
            return result;
        }

        private static void ReleasePreview(PseudoLocale value)
        {
            if (value == null) return;
            // Destroy is used during play, and DestroyImmediate in the editor outside play mode.
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so subscriptions, cached tables,
        /// Changed listeners and the revision from an earlier play session do not carry over when
        /// the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            if (observedSettings != null) observedSettings.OnSelectedLocaleChanged -= OnLocaleChanged;
            observedSettings = null;
            ReleasePreview(preview);
            preview = null;
            Tables.Clear();
            Changed = null;
            Revision = 0;
        }
    }
}
