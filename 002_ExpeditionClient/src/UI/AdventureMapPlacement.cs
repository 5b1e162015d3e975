/*
 * Lays out zone regions for the adventure map in normalized 0–1 coordinates and works out minimum
 * plot sizes from them. Create sorts zones by level range, groups equal ranges into bands and
 * places each band on a ring around a central boss area, with the lowest levels outermost. Each
 * zone's angle is scored on heading, crowding and overlap against every zone placed before it.
 * Signature builds an order-independent key from the same catalog fields. The two minimum-size
 * methods check the finished layout's marker centers in pairs for collisions at a given pixel
 * width or height.
 */
namespace Expedition.Client.UI
{
	using System; using System.Collections.Generic; using System.Text; using UnityEngine;
	internal static class AdventureMapPlacement
	{
		/// <summary>
		/// Pairs a layout with the signature of the catalog it was built from.
		/// </summary>
		internal sealed class CachedLayout { internal readonly string Signature; internal readonly AdventureMapPresentationData Data;
			internal CachedLayout(string signature, AdventureMapPresentationData data) { Signature = signature; Data = data; } }
		static readonly Vector2 Center = new Vector2(.51f, .51f);
		internal static string Signature(AdventureZoneCatalog catalog)
		{
			// Null means the catalog cannot be laid out: it is empty, or a zone has no valid range
			// or a blank key.
			if (catalog?.zones == null || catalog.zones.Length == 0) return null;
			var zones = new List<AdventureZoneDefinition>(catalog.zones);
			foreach (var z in zones) if (!AdventureZoneDefinition.HasRange(z) || string.IsNullOrWhiteSpace(z.key)) return null;
			zones.Sort(Compare);
			var b = new StringBuilder();
			// Sorting first makes the result independent of catalog order; the length prefix marks
			// where each key ends even if the key contains ':' or ';'.
			foreach (var z in zones) b.Append(z.key.Length).Append(':').Append(z.key).Append(':').Append(z.min_level).Append('-').Append(z.max_level)
				.Append(':').Append(z.label).Append(';');
			return b.ToString();
		}
		internal static AdventureMapPresentationData Create(AdventureZoneCatalog catalog, AdventureMapPresentationData art)
		{
			var zones = new List<AdventureZoneDefinition>(catalog.zones); zones.Sort(Compare);
			var bands = new List<List<AdventureZoneDefinition>>();
			foreach (var zone in zones)
			{
				// Sorted order puts equal ranges next to each other, so ranges 1-5, 1-5 and 6-10
				// form two bands, one with two zones and one with one.
				if (bands.Count == 0 || CompareRange(bands[bands.Count - 1][0], zone) != 0) bands.Add(new List<AdventureZoneDefinition>());
				bands[bands.Count - 1].Add(zone);
			}
			var regions = new List<AdventureRegionArtwork>(); var placed = new List<Vector2>(); var footprints = new List<Rect>();
			var illustrated = art != null && art.illustrated_atlas;
			var boss = Bounds(Center, illustrated ? .30f : .13f, illustrated ? .27f : .19f);
			var bounds = illustrated ? new Rect(Center - new Vector2(.12f, .105f), new Vector2(.24f, .21f)) : (Rect?)null;
			// Rings are filled from the highest band inward to the lowest outward; with three
			// plain bands, ring 2 sits at radius .185, ring 1 at .2675 and ring 0 at .35.
			for (int ring = bands.Count - 1; ring >= 0; ring--)
			{
				float radius = illustrated ? (bands.Count == 1 ? .36f : Mathf.Lerp(.455f, .264f, ring / (float)(bands.Count - 1)))
					: bands.Count == 1 ? .35f : Mathf.Lerp(.35f, .185f, ring / (float)(bands.Count - 1));
				// The jitter width is capped at .08 divided by the number of gaps between rings:
				// three plain bands give min(.025, .04) = .025.
				float sector = illustrated ? (bands.Count <= 1 ? .009f : Mathf.Min(.009f, .08f / (bands.Count - 1))) : (bands.Count <= 1 ? .025f : Mathf.Min(.025f, .08f / (bands.Count - 1)));
				for (int i = 0; i < bands[ring].Count; i++)
				{
					var zone = bands[ring][i]; string biome = Biome(art?.Region(zone.key)?.biome);
					// The key hash makes the jitter repeatable: seed % 100 = 30 gives (.30 - .5) *
					// .025 = -.005 on radius .35, so angle holds .345, which ChoosePoint uses as
					// its radius.
					uint seed = Hash(zone.key); float angle = radius + ((seed % 100u) / 100f - .5f) * sector;
					float[] heading = art?.Region(zone.key)?.geographic_heading;
					// An authored heading is used only when it is a single value within 0–360;
					// otherwise the biome's default heading applies.
					float preferred = heading != null && heading.Length == 1 && heading[0] >= 0 && heading[0] <= 360 ? heading[0] : PreferredHeading(biome);
					var illustration = art?.Region(zone.key)?.illustration;
					// Paths outside the regions folder or containing ".." are replaced;
					// non-illustrated maps fall back to a per-key path built with SafeKey.
					if (string.IsNullOrEmpty(illustration) || !illustration.StartsWith("QuaveZo/Art/Maps/Regions/", StringComparison.Ordinal)
					    || illustration.Contains("..")) illustration = art != null && art.illustrated_atlas ? "QuaveZo/Art/Maps/Regions/ReferenceAtlas/whispering_woods"
						: "QuaveZo/Art/Maps/Regions/ReferenceAtlas/" + SafeKey(zone.key);
					var author = art?.Region(zone.key); var size = author?.visual_size; var shiftValues = author?.visual_offset;
					// Authored sizes are accepted only as two positive values, each capped at .65;
					// otherwise a .32 square is used.
					var visualSize = size != null && size.Length == 2 && size[0] > 0 && size[1] > 0 ? new Vector2(Mathf.Min(size[0], .65f), Mathf.Min(size[1], .65f)) : new Vector2(.32f, .32f);
					var shift = shiftValues != null && shiftValues.Length == 2 ? new Vector2(shiftValues[0], shiftValues[1]) : Vector2.zero;
					// Larger illustrated catalogs shrink the artwork: 16 zones scale it by .75 *
					// sqrt(9/16) = .5625.
					if (illustrated) visualSize *= .75f * Mathf.Min(1, Mathf.Sqrt(9f / zones.Count));
					var center = ChoosePoint(preferred, angle, seed, placed, bounds, visualSize, shift, footprints, author?.focus_crop);
					// Points and footprints build up across rings, so each later zone is scored
					// against every earlier one.
					placed.Add(center);
					var caption = center - new Vector2(0, .13f);
					var placedBounds = Bounds(center + shift, visualSize.x, visualSize.y);
					var mapFootprint = new Rect(placedBounds[0], placedBounds[1], visualSize.x, visualSize.y);
					footprints.Add(illustrated ? LandmarkBounds(mapFootprint, null) : mapFootprint);
					regions.Add(new AdventureRegionArtwork { zone_key = zone.key, illustration = illustration, biome = biome,
						position = new[] { center.x, center.y }, terrain_tint = art?.Region(zone.key)?.terrain_tint,
						focus_crop = author?.focus_crop, focus_safe_crop = author?.focus_safe_crop,
						landmark_foreground = author?.landmark_foreground, alpha_remap = author?.alpha_remap,
						bounds = placedBounds, caption_bounds = Bounds(caption, .22f, .09f),
						edge_blend = art != null && art.illustrated_atlas ? new[] { .045f, .045f, .045f, .045f } : new[] { .07f, .07f, .15f, .025f } });
				}
			}
			regions.Sort((a, b) => b.position[1].CompareTo(a.position[1]));
			return new AdventureMapPresentationData { map_key = catalog.map_key,
				illustrated_atlas = art != null && art.illustrated_atlas, foundation = art?.foundation,
				plot_aspect = art != null && art.plot_aspect > 1 ? art.plot_aspect : 1.6f,
				atlas_scenery = art?.atlas_scenery, coast_details = art?.coast_details,
				terrain = art?.terrain ?? new AdventureTerrainPalette(),
				ocean = art != null && art.ocean != null && art.ocean.StartsWith("QuaveZo/Art/Maps/", StringComparison.Ordinal) && !art.ocean.Contains("..")
					? art.ocean : "QuaveZo/Art/Maps/Regions/ReferenceAtlas/ocean",
				regions = regions.ToArray(), boss_regions = art?.boss_regions, boss_art_bounds = boss,
				boss_caption_bounds = Bounds(Center - new Vector2(0, .06f), .06f, .10f),
				next_town_position = new[] { .92f, .08f }, trails = Array.Empty<AdventureTrailArtwork>(),
				minimum_plot_width = Mathf.Ceil(720f * Mathf.Max(1, Mathf.Sqrt(regions.Count / 9f))) };
		}
		static float PreferredHeading(string biome) { return biome == "forest" ? 265 : biome == "coast" ? 145 : biome == "snow" ? 140 : biome == "volcanic" ? 40 : biome == "rift" ? 270 : biome == "wetland" ? 355 : 75; }
		static Vector2 ChoosePoint(float preferred, float radius, uint seed, List<Vector2> placed, Rect? reservation, Vector2 size, Vector2 shift, List<Rect> footprints, float[] focusCrop)
		{
			float best = float.PositiveInfinity; Vector2 bestPoint = Vector2.zero;
			for (int a = 0; a < 72; a++)
			{
				// Tries 72 angles 5 degrees apart, shifted by -8 to +8 according to the seed; with
				// a reservation, only angles within 40 degrees of the preferred heading are
				// scored.
				float angle = a * 5 + (seed % 17u) - 8; if (reservation.HasValue && Mathf.Abs(Mathf.DeltaAngle(angle, preferred)) > 40) continue;
				float rad = angle * Mathf.Deg2Rad; var p = Center + new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)) * radius;
				var rect = Bounds(p + shift, size.x, size.y);
				var mapRect = new Rect(rect[0], rect[1], size.x, size.y);
				var landmarkRect = reservation.HasValue ? LandmarkBounds(mapRect, null) : mapRect;
				// Heading deviation weighs 4 when there is a reservation and .09 otherwise, so
				// plain layouts are driven mostly by spacing.
				float score = Mathf.Abs(Mathf.DeltaAngle(angle, preferred)) / 180f * (reservation.HasValue ? 4 : .09f);
				if (reservation.HasValue) score += Overlap(landmarkRect, reservation.Value) * 32;
				// Every earlier point closer than .14 adds 18 per unit of shortfall: a neighbour
				// at distance .10 adds .72.
				foreach (var other in placed) score += Mathf.Max(0, .14f - Vector2.Distance(p, other)) * 18;
				if (reservation.HasValue) foreach (var other in footprints) score += Overlap(landmarkRect, other) * 24;
				// Strict less-than keeps the first angle when two score the same.
				if (score < best) { best = score; bestPoint = p; }
			}
			return bestPoint;
		}
		static Rect LandmarkBounds(Rect area, float[] crop)
		{ if (crop != null && crop.Length == 4 && crop[0] >= 0 && crop[1] >= 0 && crop[2] > 0 && crop[3] > 0 && crop[0] + crop[2] <= 1 && crop[1] + crop[3] <= 1)
			area = new Rect(area.xMin + crop[0] * area.width, area.yMin + crop[1] * area.height, crop[2] * area.width, crop[3] * area.height);
			var size = area.size * .9f; return new Rect(area.center - size * .5f, size); }
		/// <summary>
		/// Intersection area divided by the smaller rectangle's area, so 1 means the smaller one
		/// lies entirely inside the other.
		/// </summary>
		static float Overlap(Rect a, Rect b) { return Mathf.Max(0, Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin)) * Mathf.Max(0, Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin)) / Mathf.Min(a.width * a.height, b.width * b.height); }
		/// <summary>
		/// A 32-bit xor-multiply hash over the characters; unchecked lets the multiply wrap, which
		/// gives a stable seed for each key.
		/// </summary>
		static uint Hash(string key) { unchecked { uint h = 2166136261; foreach (char c in key) h = (h ^ c) * 16777619; return h; } }
		/// <summary>
		/// Unknown or null biomes become "neutral", which PreferredHeading maps to 75 degrees.
		/// </summary>
		static string Biome(string value) { switch (value) { case "forest": case "wetland": case "mountain": case "volcanic": case "coast": case "snow": case "rift": return value; default: return "neutral"; } }
		static int CompareRange(AdventureZoneDefinition a, AdventureZoneDefinition b) { int c = a.min_level.CompareTo(b.min_level); return c != 0 ? c : a.max_level.CompareTo(b.max_level); }
		static int Compare(AdventureZoneDefinition a, AdventureZoneDefinition b) { int c = CompareRange(a, b); return c != 0 ? c : string.CompareOrdinal(a.key, b.key); }
		static string SafeKey(string key) { foreach (char c in key) if (!char.IsLetterOrDigit(c) && c != '_') return "unillustrated"; return key; }
		static float[] Bounds(Vector2 center, float width, float height)
		{
			// Clamping keeps the rectangle inside the unit square, so width .32 limits the
			// center's x to .16–.84; the result is xMin, yMin, xMax, yMax.
			center.x = Mathf.Clamp(center.x, width * .5f, 1 - width * .5f); center.y = Mathf.Clamp(center.y, height * .5f, 1 - height * .5f);
			return new[] { center.x - width * .5f, center.y - height * .5f, center.x + width * .5f, center.y + height * .5f };
		}
		internal static float MinimumWidthAtHeight(AdventureMapPresentationData layout, AdventureZoneCatalog catalog, float height)
		{
			// Illustrated layouts skip the marker check and use the stored width.
			if (layout == null || catalog == null) return 720; if (layout.illustrated_atlas) return layout.minimum_plot_width;
			MarkerMetrics(layout, catalog, out var centers, out var sizes); float result = layout.minimum_plot_width;
			for (int i = 0; i < centers.Count; i++) for (int j = i + 1; j < centers.Count; j++)
			{
				// A pair only constrains width when the two markers are too close vertically: less
				// than half their summed heights plus 12 at this height, which is 56.
				var delta = centers[i] - centers[j]; if (Mathf.Abs(delta.y) * height >= (sizes[i] + sizes[j]) * .5f + 12) continue;
				// Markers at the same x cannot be separated by any width, so infinity is returned.
				if (Mathf.Abs(delta.x) < .0001f) return float.PositiveInfinity;
				// This is the width that gives 52 units of horizontal separation: a dx of .05
				// needs 1040.
				result = Mathf.Max(result, 52 / Mathf.Abs(delta.x));
			}
			return Mathf.Ceil(result);
		}
		internal static float MinimumHeight(AdventureMapPresentationData layout, AdventureZoneCatalog catalog, float width)
		{
			if (layout == null || catalog == null) return 320; if (layout.illustrated_atlas) return 320;
			MarkerMetrics(layout, catalog, out var centers, out var sizes);
			float result = 320;
			for (int i = 0; i < centers.Count; i++)
			{
				// Keeps each marker half its height plus 8 away from the nearer edge: a center at
				// y = .1 needs (22 + 8) / .1 = 300.
				result = Mathf.Max(result, (sizes[i] * .5f + 8) / Mathf.Min(centers[i].y, 1 - centers[i].y));
				for (int j = i + 1; j < centers.Count; j++)
				{
					var delta = centers[i] - centers[j];
					// Pairs already about 52 apart horizontally, or at the same y, add no height
					// constraint.
					if (Mathf.Abs(delta.x) * width >= 51.9f || Mathf.Abs(delta.y) <= .0001f) continue;
					// A dy of .1 needs (44 + 12) / .1 = 560.
					result = Mathf.Max(result, ((sizes[i] + sizes[j]) * .5f + 12) / Mathf.Abs(delta.y));
				}
			}
			return Mathf.Ceil(result);
		}
		static void MarkerMetrics(AdventureMapPresentationData layout, AdventureZoneCatalog catalog, out List<Vector2> centers, out List<float> heights)
		{
			centers = new List<Vector2>(); heights = new List<float>();
			// Every region marker is treated as 44 tall, whatever its artwork.
			foreach (var region in layout.regions) { centers.Add(new Vector2(region.position[0], region.position[1])); heights.Add(44f); }
			// The center of the boss caption is added as one more marker.
			centers.Add(new Vector2((layout.boss_caption_bounds[0] + layout.boss_caption_bounds[2]) * .5f, (layout.boss_caption_bounds[1] + layout.boss_caption_bounds[3]) * .5f));
			heights.Add(44f);
		}
	}
}
