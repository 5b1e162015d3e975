// Stands in for the Unity engine (Resources, TextAsset); it is not the engine. Assets are read from the
// client's packaged data folder (StandInPlayer.ResourcesRoot): a path names a file without its
// extension, and text files (.json, .txt, .bytes, .csv, .xml, ...) load as TextAsset. Anything else
// (textures, sprites, prefabs, audio) is not rebuilt, so asking for it gives null.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        string m_Text;

        internal TextAsset(string text) { m_Text = text; }

        public string text => m_Text ?? string.Empty;
    }

    public static class Resources
    {
        static readonly string[] s_TextExtensions = { ".json", ".txt", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".fnt" };
        static readonly Dictionary<string, TextAsset> s_Loaded = new Dictionary<string, TextAsset>(StringComparer.Ordinal);

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var result = new List<T>();
            // Any T that a TextAsset cannot be returned as gives an empty array here, whereas
            // Unity returns the folder's assets of that type, such as textures or sprites.
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset))) return result.ToArray();
            string relative = Normalize(path);
            string root = StandInPlayer.ResourcesRoot;
            string directory = relative.Length == 0 ? root : Path.Combine(root, relative);
            if (Directory.Exists(directory))
            {
                var keys = new List<string>();
                foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                {
                    if (Array.IndexOf(s_TextExtensions, Path.GetExtension(file).ToLowerInvariant()) < 0) continue;
                    string key = Path.GetRelativePath(root, file).Replace('\\', '/');
                    keys.Add(key.Substring(0, key.Length - Path.GetExtension(key).Length));
                }
                keys.Sort(StringComparer.Ordinal);
                foreach (string key in keys)
                    if (Load(key, typeof(T)) is T asset && !result.Contains(asset)) result.Add(asset);
            }
            else if (Load(relative, typeof(T)) is T single) result.Add(single);
            return result.ToArray();
        }

        internal static Object Load(string path, Type type)
        {
            if (path == null || type == null || !type.IsAssignableFrom(typeof(TextAsset))) return null;
            string key = Normalize(path);
            if (key.Length == 0) return null;
            lock (s_Loaded)
            {
                if (s_Loaded.TryGetValue(key, out TextAsset cached) && cached != null) return cached;
                string root = StandInPlayer.ResourcesRoot;
                foreach (string extension in s_TextExtensions)
                {
                    string file = Path.Combine(root, key + extension);
                    if (!File.Exists(file)) continue;
                    var asset = new TextAsset(File.ReadAllText(file)) { name = Path.GetFileName(key) };
                    s_Loaded[key] = asset;
                    return asset;
                }
                return null;
            }
        }

        static string Normalize(string path) => (path ?? string.Empty).Replace('\\', '/').Trim('/');

        internal static void ResetStandIn()
        {
            lock (s_Loaded) s_Loaded.Clear();
        }
    }
}
