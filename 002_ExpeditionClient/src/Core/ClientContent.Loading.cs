/*
 * Synchronous loads by Resources path for the rest of the client. An asset that a page already
 * holds through the manifest entry for that path comes first, then one installed at startup by
 * PrepareInstalledContent, and otherwise Resources loads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Expedition.Client.Core
{
    public static partial class ClientContent
    {
        /// <summary>
        /// Returns null for an empty path or when nothing of type T is found there. An installed
        /// asset matches by its name, the last segment of the path.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (var item in Held(path))
            {
                if (item.Asset is T asset && asset != null) return asset;
                var sprite = item.Sprites?.OfType<T>().FirstOrDefault();
                if (sprite != null) return sprite;
            }
            var name = path.Substring(path.LastIndexOf('/') + 1);
            var installedAsset = installedResources?.OfType<T>().FirstOrDefault(candidate => candidate != null && candidate.name == name);
            return installedAsset != null ? installedAsset : Resources.Load<T>(path);
        }

        /// <summary>
        /// Never null: a sprite sheet that a page holds for the path comes first, and otherwise
        /// Resources loads everything of type T under it, which may be an empty array.
        /// </summary>
        public static T[] LoadAll<T>(string path) where T : UnityEngine.Object
        {
            foreach (var item in Held(path))
            {
                var sheet = item.Sprites?.OfType<T>().ToArray();
                if (sheet != null && sheet.Length > 0) return sheet;
            }
            return Resources.LoadAll<T>(path) ?? Array.Empty<T>();
        }

        /// <summary>The loaded handles of the manifest entries whose path or key is this path.</summary>
        static IEnumerable<Loaded> Held(string path)
        {
            foreach (var entry in Entries.Values)
                if ((entry.path == path || entry.key == path) && loaded.TryGetValue(entry.key, out var item))
                    yield return item;
        }
    }
}
