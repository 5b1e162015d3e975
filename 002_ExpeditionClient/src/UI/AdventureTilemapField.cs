/*
 * Turns a painted coast outline into a land map split into zones, and answers questions about that
 * map. The constructor loads the coast contours and creates one territory per catalog zone,
 * grouped into level bands, plus one final daily-boss territory. It then tunes each territory's
 * weight so the territory owns its budgeted share of the sampled land. Owner, Pick and Transition
 * all use the same warped, weighted nearest-site rule, so clicks and borders always agree.
 * Presentation then copies each territory's anchor and bounds onto the region data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Expedition.Client.Core;
using UnityEngine;
using Mathf = UnityEngine.Mathf;

namespace Expedition.Client.UI
{
    /// <summary>
    /// The committed adventure plot is a painted coast image.  This pure-code
    /// field makes land, sea and territory ownership use one vector contour, so
    /// artwork, regions, labels, markers and clicks cannot drift against each
    /// other.  The field is deterministic.
    /// </summary>
    public sealed class AdventureTilemapField
    {
        /// <summary>
        /// One partition cell; every vector and rect here is in normalized 0..1 map space.
        /// </summary>
        public sealed class Territory
        {
            public string key;
            public string kitKey;
            public int band;
            public Vector2 anchor;    // landing place of the territory
            public Vector2 site;      // focus of the Voronoi partition
            /// <summary>
            /// Before normalization this is the raw land budget; afterwards it is this territory's
            /// fraction of the land, and all shares sum to 1.
            /// </summary>
            public float share;
            /// <summary>
            /// Subtracted from the squared distance to the site, so a larger bias grows the
            /// territory; BalanceAreas tunes it.
            /// </summary>
            public float bias;
            /// <summary>
            /// Box around the owned land samples, padded and clamped to 0.015..0.985.
            /// </summary>
            public Rect bounds;
        }

        private readonly Coast coast;
        public readonly AdventureTilemapSettings settings;
        public readonly Territory[] territories;
        /// <summary>
        /// For example, worldWidth 20 and aspect 2 give a height of 10.
        /// </summary>
        public float Height { get { return settings.worldWidth / settings.aspect; } }

        public AdventureTilemapField(
            AdventureZoneCatalog catalog,
            AdventureTilemapSettings config)
        {
            // The upper limit of 31 regular zones leaves room for the boss territory that is added
            // later.
            if (catalog == null
                || catalog.zones == null
                || catalog.zones.Length == 0
                || catalog.zones.Length >= 32)
                throw new ArgumentException(
                    "The painted map needs between 1 and 31 regular territories.");
            // Exactly one band-0 anchor must exist, because it places the boss territory.
            if (config == null || config.worldWidth <= 0f
                || config.aspect <= 0f || config.tileWidth <= 0f
                || config.anchors == null
                || config.anchors.Count(a => a.band == 0) != 1)
                throw new ArgumentException("Invalid painted map configuration.");
            settings = config;
            // The coast must be loaded before BalanceAreas calls Contains.
            coast = JsonUtility.FromJson<Coast>(
                ClientContent.Load<TextAsset>(config.footprint).text);
            var assigned = new List<Territory>();
            // Sorting by level and then by ordinal key makes the territory order, and with it the
            // jitter and the tie-breaking, repeatable. Bands: min_level up to 5 goes to band 1, 6
            // to 10 goes to band 6, and anything higher goes to band 11, so a min_level of 7 lands
            // in band 6.
            foreach (var level in catalog.zones
                         .OrderBy(z => z.min_level)
                         .ThenBy(z => z.key, StringComparer.Ordinal)
                         .GroupBy(z => z.min_level <= 5 ? 1 : z.min_level <= 10 ? 6 : 11))
            {
                var anchors = config.anchors.Where(a => a.band == level.Key).ToArray();
                if (anchors.Length == 0 || anchors.Any(a => a.area <= 0f))
                    throw new ArgumentException(
                        "Missing positive territory anchors for level band " + level.Key);
                var zones = level.ToArray();
                for (var z = 0; z < zones.Length; z++)
                {
                    // Zones cycle through the band's anchors. Once every anchor is used, later
                    // zones reuse them, each pass pushed out by a further angle step and by a
                    // radius of 0.035 times the pass number.
                    var reference = anchors[z % anchors.Length];
                    var pass = z / anchors.Length;
                    var angle = pass * 2.399963f;
                    var jitter = pass == 0 ? Vector2.zero
                        : new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 0.035f * pass;
                    assigned.Add(new Territory {
                        key = zones[z].key,
                        kitKey = VisualKit(zones[z].key, zones[z].key),
                        band = level.Key,
                        anchor = new Vector2(reference.x, reference.y) + jitter,
                        share = anchors.Sum(s => s.area) / zones.Length
                    });
                }
            }
            var origin = config.anchors.Single(a => a.band == 0);
            // The boss is always the last territory, and Presentation relies on that. Its band is
            // left at 0.
            assigned.Add(new Territory {
                key = "__daily_boss__",
                kitKey = catalog.daily_boss?.boss_key,
                anchor = new Vector2(origin.x, origin.y),
                share = origin.area
            });
            territories = assigned.ToArray();
            // The partition focus starts at the territory's landing anchor.
            foreach (var territory in territories)
                territory.site = territory.anchor;
            // Normalize the creator-assigned budget into a definite partition.
            var budget = territories.Sum(t => t.share);
            // After this division the shares sum to 1, so they can be compared directly with the
            // fraction of samples each territory owns.
            foreach (var territory in territories)
                territory.share /= budget;
            BalanceAreas();
        }

        public string VisualKit(string key, string fallback)
        {
            // The first visual whose zoneKey matches wins. When visuals is null or nothing
            // matches, the fallback is returned.
            var visual = settings.visuals?.FirstOrDefault(v => v.zoneKey == key);
            return visual?.kitKey ?? fallback;
        }

        /// <summary>
        /// Inverse of Normalized: (0.5, 0.5) maps to the world origin. With a width of 20 and a
        /// height of 10, (1, 0) maps to (10, -5).
        /// </summary>
        public Vector2 World(Vector2 point) =>
            new Vector2((point.x - 0.5f) * settings.worldWidth,
                        (point.y - 0.5f) * Height);

        public Vector2 Normalized(Vector2 world) =>
            new Vector2(world.x / settings.worldWidth + 0.5f,
                        world.y / Height + 0.5f);

        /// <summary>
        /// Even-odd test against the coast contours, after mapping the point
        /// into contour space with the configured inset and scale.
        /// </summary>
        public bool Contains(Vector2 point)
        {
            // Maps the normalized point into contour space using the configured inset and scale.
            var uv = (point - Vector2.one * settings.coastInset) / settings.coastScale;
            foreach (var contour in coast.contours)
            {
                var inside = false;
                for (var i = 0; i < contour.points.Length; i++)
                {
                    // Each contour is tested on its own, and the point counts as land if it lies
                    // inside any single contour.
                    var with = contour.points[i];
                    var previous = contour.points[
                        (i + contour.points.Length - 1) % contour.points.Length];
                    // The division only runs when the edge crosses the point's y, so the two y
                    // values differ and the denominator is never zero.
                    if (with.y > uv.y != previous.y > uv.y && uv.x < (
                            (previous.x - with.x) * (uv.y - with.y)
                                / (previous.y - with.y) + with.x))
                        inside = !inside;
                }
                if (inside) return true;
            }
            return false;
        }

        private Vector2 Warp(Vector2 p)
        {
            // Perlin noise bends the borders; each offset is about plus or minus 0.0275 in
            // normalized units.
            var seed = settings.seed % 1000;
            return p + new Vector2(
                Mathf.PerlinNoise(p.x * 11f + seed, p.y * 9f + 7f) - 0.5f,
                Mathf.PerlinNoise(p.x * 8f + 19f, p.y * 12f + seed) - 0.5f) * 0.055f;
        }

        /// <summary>
        /// Returns the territory index with the smallest squared distance minus bias, after warping
        /// the point. Because the comparison is strict, ties go to the lower index.
        /// </summary>
        public int Owner(Vector2 point)
        {
            var p = Warp(point);
            var best = float.PositiveInfinity;
            var owner = 0;
            for (var i = 0; i < territories.Length; i++)
            {
                var d = p - territories[i].site;
                var score = d.x * d.x + d.y * d.y - territories[i].bias;
                if (!(score < best)) continue;
                best = score;
                owner = i;
            }
            return owner;
        }

        /// <summary>
        /// Sea points return null; land points return the owning territory's key.
        /// </summary>
        public string Pick(Vector2 point) =>
            Contains(point) ? territories[Owner(point)].key : null;

        /// <summary>
        /// Finds the nearest competing border and returns a blend weight of 0.5 on the border,
        /// fading to 0 one transition width inside the owner. The neighbor is that competitor, or
        /// the owner itself when no other territory exists.
        /// </summary>
        public float Transition(Vector2 point, int owner, out int neighbor)
        {
            var p = Warp(point);
            var mine = p - territories[owner].site;
            var score = mine.sqrMagnitude - territories[owner].bias;
            var best = float.PositiveInfinity;
            neighbor = owner;
            for (var i = 0; i < territories.Length; i++)
            {
                if (i == owner) continue;
                var other = p - territories[i].site;
                // The score difference divided by twice the distance between the sites gives the
                // distance from p to the weighted bisector along the line joining the sites. The
                // 0.001 floor keeps coincident sites from dividing by zero.
                var delta = (other.sqrMagnitude - territories[i].bias - score)
                    / (2f * Mathf.Max(0.001f,
                        (territories[i].site - territories[owner].site).magnitude));
                if (!(delta < best)) continue;
                best = delta;
                neighbor = i;
            }
            // Width in normalized units. If best equals half of it, SmoothStep of 0.5 gives 0.5
            // and the result is 0.25; an infinite best gives 0.
            var width = settings.tileWidth / settings.worldWidth
                * settings.transitionWidthTiles;
            return 0.5f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(best / width)));
        }

        public Rect FocusBounds(string key)
        {
            var target = Array.Find(territories, t => t.key == key);
            // An unknown key gets a centered 0.2 by 0.2 box.
            return target == null ? new Rect(0.4f, 0.4f, 0.2f, 0.2f) : target.bounds;
        }

        /// <summary>
        /// Deterministically adjust the Voronoi weights so that each territory
        /// owns its budgeted share of the sampled land, then derive each
        /// territory's bounds and landing anchor from its owned samples.
        /// </summary>
        private void BalanceAreas()
        {
            // Samples the centers of a 64 by 44 grid and keeps only the points on land.
            var samples = new List<Vector2>();
            for (var y = 0; y < 44; y++)
                for (var x = 0; x < 64; x++)
                {
                    var point = new Vector2((x + 0.5f) / 64f, (y + 0.5f) / 44f);
                    if (Contains(point)) samples.Add(point);
                }
            var counts = new int[territories.Length];
            for (var pass = 0; pass < 90; pass++)
            {
                Array.Clear(counts, 0, counts.Length);
                foreach (var sample in samples) counts[Owner(sample)]++;
                // Each pass moves a territory's bias by its shortfall times 0.065. A share of 0.25
                // that currently owns 0.20 of the samples gains 0.00325.
                for (var i = 0; i < counts.Length; i++)
                    territories[i].bias +=
                        (territories[i].share - counts[i] / (float)samples.Count) * 0.065f;
            }
            // Min starts at (1, 1) and max at (0, 0), so the first owned sample sets both.
            var min = Enumerable.Repeat(Vector2.one,
                territories.Length).ToArray();
            var max = new Vector2[territories.Length];
            foreach (var sample in samples)
            {
                var owner = Owner(sample);
                min[owner] = Vector2.Min(min[owner], sample);
                max[owner] = Vector2.Max(max[owner], sample);
            }
            for (var i = 0; i < territories.Length; i++)
            {
                // Padding is wider above, where yMax gets 0.055, than below, where yMin gets
                // 0.020.
                var lower = min[i] - new Vector2(0.024f, 0.020f);
                var upper = max[i] + new Vector2(0.024f, 0.055f);
                lower = Vector2.Max(lower, Vector2.one * 0.015f);
                upper = Vector2.Min(upper, Vector2.one * 0.985f);
                territories[i].bounds = new Rect(lower, upper - lower);
                // The landing place is the owned sample nearest a point between
                // the site and the centroid of the owned samples.
                var cells = samples.Where(p => Owner(p) == i).ToArray();
                var center = cells.Aggregate(Vector2.zero, (sum,p)=>sum+p)
                    / cells.Length;
                var desired = Vector2.Lerp(territories[i].site, center, 0.65f);
                // The anchor snaps to a real owned sample, so it sits on land inside its own
                // territory. Sites are not moved, so ownership stays unchanged.
                territories[i].anchor = cells.OrderBy(p=>(p-desired)
                    .sqrMagnitude).First();
            }
        }

        /// <summary>
        /// Place the catalog's regions and the daily boss on the anchors and
        /// bounds of their territories.
        /// </summary>
        public AdventureMapPresentationData Presentation(
            AdventureZoneCatalog catalog,
            AdventureMapPresentationData art)
        {
            // Assumes every region's zone_key matches a territory key.
            var data = AdventureMapPlacement.Create(catalog, art);
            data.tilemap = art.tilemap;
            data.tilemapField = this;
            data.plot_aspect = settings.aspect;
            data.minimum_plot_width = 720f;
            foreach (var region in data.regions)
            {
                var target = Array.Find(territories,
                    p => p.key == region.zone_key);
                region.position = new[] { target.anchor.x, target.anchor.y };
                region.bounds = Bounds(target.bounds);
                // Caption box of 0.22 by 0.12 centered on the anchor.
                region.caption_bounds = Bounds(new Rect(
                    target.anchor - new Vector2(0.11f, 0.060f),
                    new Vector2(0.22f, 0.12f)));
                // Clears the per-region crops and the foreground.
                region.landmark_foreground = region.focus_crop =
                    region.focus_safe_crop = null;
            }
            var boss = territories[territories.Length - 1];
            data.boss_art_bounds = Bounds(boss.bounds);
            // Square boss caption box of 0.11 on each side, centered on the boss anchor.
            data.boss_caption_bounds = Bounds(new Rect(
                boss.anchor - new Vector2(0.055f, 0.055f),
                new Vector2(0.11f, 0.11f)));
            return data;
        }

        /// <summary>
        /// Order is xMin, yMin, xMax, yMax.
        /// </summary>
        private static float[] Bounds(Rect area) =>
            new[] { area.xMin, area.yMin, area.xMax, area.yMax };

        public static uint Hash(string text)
        {
            // FNV-1a is stable across .NET, WebGL and native runtimes.
            const uint basis = 2166136261u;
            const uint prime = 16777619u;
            // Multiplication wraps modulo 2^32, and a null string hashes the same as an empty one.
            unchecked
            {
                var hash = basis;
                var value = text ?? "";
                for (var i = 0; i < value.Length; i++)
                    hash = (hash ^ value[i]) * prime;
                return hash;
            }
        }

        /// <summary>
        /// JsonUtility reads the footprint into these classes; the points are in contour space, not
        /// map space.
        /// </summary>
        [Serializable]
        private sealed class Coast
        {
            public Contour[] contours;
        }

        [Serializable]
        private sealed class Contour
        {
            public Vector2[] points;
        }
    }
}
