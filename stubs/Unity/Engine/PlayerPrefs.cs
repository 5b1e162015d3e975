// Stands in for the Unity engine (PlayerPrefs, PlayerPrefsException); it is not the engine. Values
// live in memory, are read from <persistent data path>/PlayerPrefs.txt at first use and written there on
// Save and at Quit. One line per key: kind (s, i, f), key and value, tab-separated, with \t \n \r \\
// escaped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public sealed class PlayerPrefsException : Exception
    {
        internal PlayerPrefsException(string message) : base(message) { }
    }

    public static class PlayerPrefs
    {
        static readonly object s_Lock = new object();
        static Dictionary<string, KeyValuePair<char, string>> s_Values;
        static bool s_Dirty;

        /// <summary>
        /// Unity keeps PlayerPrefs in platform storage, such as the registry on Windows or a plist
        /// file on macOS. This stub keeps every key in one text file under the persistent data
        /// path, on all platforms.
        /// </summary>
        internal static string FilePath => Path.Combine(StandInPlayer.PersistentDataPath, "PlayerPrefs.txt");

        static Dictionary<string, KeyValuePair<char, string>> Values
        {
            get
            {
                if (s_Values == null) s_Values = Read();
                return s_Values;
            }
        }

        public static void DeleteKey(string key)
        {
            lock (s_Lock)
                if (key != null && Values.Remove(key)) s_Dirty = true;
        }

        public static bool HasKey(string key)
        {
            lock (s_Lock) return key != null && Values.ContainsKey(key);
        }

        public static int GetInt(string key) => GetInt(key, 0);

        public static int GetInt(string key, int defaultValue)
        {
            // A key stored with a different kind gives the default here, so GetInt on a key set
            // with SetFloat returns defaultValue.
            lock (s_Lock)
                return key != null && Values.TryGetValue(key, out var v) && v.Key == 'i' &&
                       int.TryParse(v.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue)
        {
            lock (s_Lock)
                return key != null && Values.TryGetValue(key, out var v) && v.Key == 'f' &&
                       float.TryParse(v.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        }

        public static string GetString(string key) => GetString(key, string.Empty);

        public static string GetString(string key, string defaultValue)
        {
            lock (s_Lock)
                return key != null && Values.TryGetValue(key, out var v) && v.Key == 's' ? v.Value : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, 'i', value.ToString(CultureInfo.InvariantCulture));

        public static void SetFloat(string key, float value) => Set(key, 'f', value.ToString("R", CultureInfo.InvariantCulture));

        public static void SetString(string key, string value) => Set(key, 's', value ?? string.Empty);

        static void Set(string key, char kind, string value)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));
            lock (s_Lock)
            {
                Values[key] = new KeyValuePair<char, string>(kind, value);
                s_Dirty = true;
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Values == null || !s_Dirty) return;
                var text = new StringBuilder();
                var keys = new List<string>(s_Values.Keys);
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                {
                    var entry = s_Values[key];
                    text.Append(entry.Key).Append('\t').Append(Escape(key)).Append('\t').Append(Escape(entry.Value)).Append('\n');
                }
                try
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    string temporary = path + ".tmp";
                    File.WriteAllText(temporary, text.ToString(), new UTF8Encoding(false));
                    File.Move(temporary, path, true);
                    s_Dirty = false;
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Debug.LogWarning("PlayerPrefs could not be saved: " + e.Message);
                }
            }
        }

        // Forgets the in-memory values; the next use reads the file again (a new player process).
        internal static void ResetCache()
        {
            lock (s_Lock)
            {
                s_Values = null;
                s_Dirty = false;
            }
        }

        static Dictionary<string, KeyValuePair<char, string>> Read()
        {
            var values = new Dictionary<string, KeyValuePair<char, string>>(StringComparer.Ordinal);
            string path = FilePath;
            if (!File.Exists(path)) return values;
            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                string[] parts = line.Split('\t');
                if (parts.Length != 3 || parts[0].Length != 1 || "sif".IndexOf(parts[0][0]) < 0) continue;
                values[Unescape(parts[1])] = new KeyValuePair<char, string>(parts[0][0], Unescape(parts[2]));
            }
            return values;
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var result = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { result.Append(c); continue; }
                char next = s[++i];
                result.Append(next == 't' ? '\t' : next == 'n' ? '\n' : next == 'r' ? '\r' : next);
            }
            return result.ToString();
        }
    }
}
