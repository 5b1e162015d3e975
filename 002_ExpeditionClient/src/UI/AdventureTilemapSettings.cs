/*
 * Serializable terrain layout values with defaults, plus anchors and a list pairing zone keys with
 * kit keys.
 */
using System;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Expedition.Client.UI
{
    /// <summary>Imported terrain composition.</summary>
    [Serializable]
    public sealed class AdventureTilemapSettings
    {
        public string footprint;
        public int seed = 81026;
        public float worldWidth = 26f;
        public float aspect = 1.5261084f;
        public float tileWidth = 1.35f;
        public float coastInset = .03f, coastScale = .94f;
        public float transitionWidthTiles = 2.2f;
        /// <summary>
        /// Two separate render widths in pixels, each with its own default.
        /// </summary>
        public int renderWidth = 3072; public int webRenderWidth = 2048;
        public AdventureTilemapAnchor[] anchors;
        public AdventureTilemapVisual[] visuals;
    }

    [Serializable]
    public sealed class AdventureTilemapVisual
    {
        /// <summary>
        /// Both are plain strings, so a renamed zone or kit is not caught when the data loads.
        /// </summary>
        public string zoneKey, kitKey;
    }

    [Serializable]
    public sealed class AdventureTilemapAnchor
    {
        public string id;
        public int band;
        public float x, y, area;
    }
}
