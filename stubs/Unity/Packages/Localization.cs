// Stand-in for the Unity Localization package; not the package. There are no localization settings
// (HasSettings is false), so the client shows its English texts; string tables and locales hold what
// the stand-in puts in them.
using System;
using System.Collections.Generic;
using UnityEngine.Localization.Pseudo;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        readonly string m_Code;

        internal LocaleIdentifier(string code) { m_Code = code; }

        public string Code => m_Code;

        public override string ToString() => m_Code ?? string.Empty;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; internal set; }
    }
}

namespace UnityEngine.Localization.Pseudo
{
    public interface IPseudoLocalizationMethod
    {
    }

    // Keeps rich-text tags such as <b> out of the methods that follow it.
    public class PreserveTags : IPseudoLocalizationMethod
    {
    }

    public class PseudoLocale : Locale
    {
        List<IPseudoLocalizationMethod> m_Methods = new List<IPseudoLocalizationMethod>();
        PseudoLocale m_MethodsOwner;

        // A copied locale gets its own list on first use, so adding to a copy leaves the source as it was.
        public List<IPseudoLocalizationMethod> Methods
        {
            get
            {
                if (!ReferenceEquals(m_MethodsOwner, this))
                {
                    m_Methods = m_Methods != null ? new List<IPseudoLocalizationMethod>(m_Methods) : new List<IPseudoLocalizationMethod>();
                    m_MethodsOwner = this;
                }
                return m_Methods;
            }
        }

        // The stand-in has no text-transforming methods (PreserveTags only shields tags), so the
        // text comes back unchanged.
        public string GetPseudoString(string input) => input;
    }
}

namespace UnityEngine.Localization.Tables
{
    public class StringTableEntry
    {
        readonly string m_Value;

        internal StringTableEntry(string value) { m_Value = value; }

        public string Value => m_Value;
    }

    public class StringTable : ScriptableObject
    {
        readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>(StringComparer.Ordinal);

        public StringTableEntry GetEntry(string key) => key != null && m_Entries.TryGetValue(key, out StringTableEntry e) ? e : null;

        internal void AddEntry(string key, string value) => m_Entries[key] = new StringTableEntry(value);
    }
}

namespace UnityEngine.Localization.Settings
{
    public class LocalizationSettings : ScriptableObject
    {
        static LocalizationSettings s_Instance;
        Locale m_Selected;

        public static bool HasSettings => s_Instance != null;

        public static LocalizationSettings Instance => s_Instance;

        public static Locale SelectedLocale => s_Instance != null ? s_Instance.m_Selected : null;

        // Already complete, with the installed settings (none by default) as its result.
        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation
        {
            get
            {
                var op = new ResourceOperation();
                op.Complete(AsyncOperationStatus.Succeeded, s_Instance);
                return new AsyncOperationHandle<LocalizationSettings>(op);
            }
        }

        public event Action<Locale> OnSelectedLocaleChanged;

        // For tests: install settings (or null for none) and select a locale.
        internal static void Install(LocalizationSettings settings) => s_Instance = settings;

        internal void SelectLocale(Locale locale)
        {
            m_Selected = locale;
            OnSelectedLocaleChanged?.Invoke(locale);
        }
    }
}
