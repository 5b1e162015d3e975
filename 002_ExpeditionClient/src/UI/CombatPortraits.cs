/*
 * Loads combat portrait art data from two JSON text assets on first use and caches it in static
 * dictionaries keyed by texture name with ordinal comparison. Window gives the crop rectangle.
 * ContactPoint and RigProfile share LoadContacts, which fills both the contact and rig tables in
 * one pass. Entries that fail the shape checks are dropped, and their textures then get fixed
 * defaults, so a missing or unparsable asset behaves like an empty catalog.
 */
using System;
using System.Collections.Generic;
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    // Portrait JSON maps texture names to normalized UV windows; textures without
    // an entry show the whole image.
    public static class CombatPortraits
    {
        private static Dictionary<string, Rect> windows;
        private static Dictionary<string, int[]> contactPoints;
        private static Dictionary<string, int[]> rigProfiles;

        [Serializable] private sealed class Catalog { public Entry[] portraits; }
        [Serializable] private sealed class Entry { public string texture; public float[] uv; }
        [Serializable] private sealed class ContactCatalog { public Contact[] targets; }
        [Serializable] private sealed class Contact { public string texture; public int[] points; public int[] rig; }

        private static void LoadContacts()
        {
            // The contact table doubles as the loaded flag; the rig table is filled in the same
            // pass, so both are ready once this returns.
            if (contactPoints != null) return;
            contactPoints = new Dictionary<string, int[]>(StringComparer.Ordinal);
            TextAsset asset = Resources.Load<TextAsset>("QuaveZo/CombatContacts");
            ContactCatalog catalog = asset == null ? null : JsonUtility.FromJson<ContactCatalog>(asset.text);
            rigProfiles = new Dictionary<string, int[]>(StringComparer.Ordinal);
            foreach (Contact target in catalog == null ? Array.Empty<Contact>() : catalog.targets ?? Array.Empty<Contact>())
            {
                // Points are x,y pairs in thousandths; an odd or too-short list leaves the texture
                // on the default. A later entry for the same texture replaces an earlier one.
                if (target.points != null && target.points.Length >= 2 && target.points.Length % 2 == 0)
                    contactPoints[target.texture] = target.points;
                // A rig needs exactly four pairs, in the order shoulder, elbow, wrist, pivot.
                if (target.rig != null && target.rig.Length == 8) rigProfiles[target.texture] = target.rig;
            }
        }

        // Shoulder, elbow, wrist, and tool-pivot contacts come from JSON in image
        // coordinates scaled by a thousand; unknown textures get fixed defaults.
        public static (Vector2 shoulder, Vector2 elbow, Vector2 wrist, Vector2 pivot) RigProfile(Texture texture)
        {
            LoadContacts();
            int[] p;
            // Converts a thousandths pair to normalized coordinates: 420,730 becomes (0.42, 0.73).
            Vector2 Pair(int index) => new Vector2(p[index], p[index + 1]) * 0.001f;
            if (texture != null && rigProfiles.TryGetValue(texture.name, out p))
                return (Pair(0), Pair(2), Pair(4), Pair(6));
            return (new Vector2(.42f, .73f), new Vector2(.38f, .53f), new Vector2(.40f, .31f), new Vector2(.50f, .14f));
        }

        // Picks the listed contact whose height lies nearest a blend of the requested
        // height and the torso point; textures without contacts use a fixed left-side
        // point at the clamped requested height.
        public static Vector2 ContactPoint(Texture texture, Rect rect, float naturalHeight, float torsoWeight = 0.8f)
        {
            LoadContacts();
            // The requested height as a fraction of the rect, clamped to 0..1 by InverseLerp.
            float normal = Mathf.InverseLerp(rect.yMin, rect.yMax, naturalHeight);
            if (texture == null || !contactPoints.TryGetValue(texture.name, out int[] points))
                return Rect.NormalizedToPoint(rect, new Vector2(.32f, Mathf.Clamp(normal, .25f, .75f)));
            // Uses the y of the third pair as the torso height, or the last value when fewer than
            // six numbers are listed (index 1 for one pair, 3 for two).
            int torso = Mathf.Min(5, points.Length - 1);
            // Example: a requested fraction of 0.5 becomes 500, which the default weight of 0.8
            // pulls toward a torso y of 600, giving 580.
            float target = Mathf.Lerp(normal * 1000f, points[torso], torsoWeight);
            int best = 0;
            // Compares only y values, starting from the first pair; on a tie the earlier pair
            // stays.
            for (int i = 2; i < points.Length; i += 2)
                if (Mathf.Abs(points[i + 1] - target) < Mathf.Abs(points[best + 1] - target)) best = i;
            // The chosen pair, scaled to normalized form, is mapped into the given rect.
            return Rect.NormalizedToPoint(rect, new Vector2(points[best], points[best + 1]) * 0.001f);
        }

        public static Rect Window(Texture texture)
        {
            // Built once on first call; a missing asset leaves an empty table, so every texture
            // uses the full image.
            if (windows == null)
            {
                windows = new Dictionary<string, Rect>(StringComparer.Ordinal);
                TextAsset asset = ClientContent.Load<TextAsset>("QuaveZo/CombatPortraits");
                Catalog catalog = asset == null ? null : JsonUtility.FromJson<Catalog>(asset.text);
                // The uv array is read as x, y, width and height, and only entries with a texture
                // name and exactly four values are kept.
                foreach (Entry entry in catalog == null ? Array.Empty<Entry>() : catalog.portraits ?? Array.Empty<Entry>())
                    if (!string.IsNullOrEmpty(entry.texture) && entry.uv is { Length: 4 })
                        windows[entry.texture] = new Rect(entry.uv[0], entry.uv[1], entry.uv[2], entry.uv[3]);
            }
            return texture != null && windows.TryGetValue(texture.name, out Rect rect) ? rect : new Rect(0, 0, 1, 1);
        }
    }
}
