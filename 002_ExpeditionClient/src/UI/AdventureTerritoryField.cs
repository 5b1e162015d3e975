/*
 * Splits the continent into biome territories by nearest region seed, measured after warping the
 * sample point with Perlin noise so the borders wander. Coverage turns that split into a soft
 * per-region weight multiplied by a land factor from AdventureContinentField, and Nearest picks
 * the single winning region. Boundaries samples a grid and records midpoints wherever neighbouring
 * cells belong to different regions. It then orders and smooths those points into one chain per
 * region pair. All inputs are normalized map coordinates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    /// <summary>Geometry shared by the overworld biome masks.</summary>
    internal static class AdventureTerritoryField
    {
        internal static Vector2 Seed(AdventureRegionArtwork region)
        {
            // Rift seeds move .1 toward the continent centre, stopping on it if closer; other
            // seeds use the region position as is.
            var point = new Vector2(region.position[0], region.position[1]);
            return region.biome != "rift"
                ? point
                : Vector2.MoveTowards(point,
                    AdventureContinentField.Center, .1f);
        }

        static Vector2 Warp(Vector2 point)
        {
            // Separate noise samples for x and y; subtracting .5 centres each one on zero, and .08
            // keeps the shift to about ±.04.
            var offset = new Vector2(
                Mathf.PerlinNoise(point.x * 8.3f + 12f,
                    point.y * 9.7f + 3f) - .5f,
                Mathf.PerlinNoise(point.x * 9.1f + 2f,
                    point.y * 8.7f + 17f) - .5f);
            return point + offset * .08f;
        }

        static float Score(Vector2 warped, AdventureRegionArtwork region)
        {
            // Every region is scored against the same warped point, so region scores compare
            // consistently.
            return Vector2.Distance(warped, Seed(region));
        }

        internal static float Coverage(Vector2 point,
            AdventureMapPresentationData map,
            AdventureRegionArtwork region)
        {
            // The land weight is zero where the continent distance is zero or less and full from
            // .014 up.
            float land = Mathf.SmoothStep(0, 1, Mathf.Clamp01(
                AdventureContinentField.Distance(point, map) / .014f));
            if (land <= 0) return 0;
            var warped = Warp(point);
            float score = Score(warped, region);
            float competitor = float.MaxValue;
            foreach (var other in map.regions)
                if (other != region)
                    competitor = Mathf.Min(competitor, Score(warped, other));
            // Equal scores give 0.5 and a lead of .018 or more gives 1. Score .10 against .11
            // gives .778, about .87 after smoothstep. With no other regions the weight is 1.
            float line = Mathf.SmoothStep(0, 1,
                Mathf.Clamp01((competitor - score + .018f) / .036f));
            return land * line;
        }

        internal static int Nearest(Vector2 point,
            AdventureMapPresentationData map)
        {
            // Returns the index of the lowest score, keeping the earlier one on ties, or -1 for an
            // empty region list.
            var warped = Warp(point);
            float best = float.MaxValue;
            int selected = -1;
            for (int i = 0; i < map.regions.Length; i++)
            {
                float score = Score(warped, map.regions[i]);
                if (score < best) { best = score; selected = i; }
            }
            return selected;
        }

        internal sealed class Boundary
        {
            internal AdventureRegionArtwork A, B;
            internal readonly List<Vector2> Points = new List<Vector2>();
            internal Vector2 Center
            {
                get
                {
                    var sum = Vector2.zero;
                    foreach (var point in Points) sum += point;
                    // Boundaries adds a point before it stores a boundary, so Points is never
                    // empty there.
                    return sum / Points.Count;
                }
            }

            internal bool Water => A.biome == "wetland" ||
                B.biome == "wetland" || A.biome == "snow" ||
                B.biome == "snow";

            internal bool DarkRock => A.biome == "volcanic" ||
                B.biome == "volcanic" || A.biome == "rift" ||
                B.biome == "rift";
        }

        internal static List<Boundary> Boundaries(AdventureMapPresentationData map)
        {
            const int resolution = 42;
            var dictionary = new Dictionary<int, Boundary>();
            // Interior points of a 42-step grid; points within .025 by continent distance are
            // skipped, but their neighbours are not checked.
            for (int y = 1; y < resolution; y++)
            for (int x = 1; x < resolution; x++)
            {
                var point = new Vector2(x / (float)resolution,
                    y / (float)resolution);
                if (AdventureContinentField.Distance(point, map) < .025f)
                    continue;
                int first = Nearest(point, map);
                for (int o = 0; o < 2; o++)
                {
                    var other = point + (o == 0 ? Vector2.right : Vector2.up) /
                        resolution;
                    int second = Nearest(other, map);
                    if (first == second) continue;
                    // An unordered pair key, so regions 2 and 5 out of 7 give 2 × 7 + 5 = 19
                    // either way; A and B follow the indices of the first cell pair found.
                    int key = Mathf.Min(first, second) * map.regions.Length +
                        Mathf.Max(first, second);
                    if (!dictionary.TryGetValue(key, out var boundary))
                    {
                        boundary = new Boundary { A = map.regions[first],
                            B = map.regions[second] };
                        dictionary[key] = boundary;
                    }
                    boundary.Points.Add((point + other) * .5f);
                }
            }
            var result = new List<Boundary>(dictionary.Values);
            foreach (var boundary in result)
            {
                // Sorting along the perpendicular to the line between the two seeds orders points
                // along the border.
                var step = Seed(boundary.B) - Seed(boundary.A);
                var tangent = new Vector2(-step.y, step.x);
                boundary.Points.Sort((a, b) => Vector2.Dot(a, tangent)
                    .CompareTo(Vector2.Dot(b, tangent)));
                // A five-point moving average over an unsmoothed copy; the window shrinks near
                // each end.
                var source = boundary.Points.ToArray();
                for (int i = 0; i < source.Length; i++)
                {
                    var sum = Vector2.zero;
                    int count = 0;
                    for (int j = Mathf.Max(0, i - 2);
                         j <= Mathf.Min(source.Length - 1, i + 2); j++)
                    { sum += source[j]; count++; }
                    boundary.Points[i] = sum / count;
                }
            }
            return result;
        }
    }
}
