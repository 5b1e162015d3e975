/*
 * Asset holding one biome's tile sets, label rectangles, landmark sprites, ground tint and
 * density, identified by key.
 */
using System;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Expedition.Client.UI
{
    public sealed class AdventureTileKit : ScriptableObject
    {
        public string key;
        public string biome;
        public Tile[] terrain, edges, roads, decorations, clearings;
        public Tile[] blends, innerCorners, outerCorners;
        public Vector4 headingCut;
        public Vector4[] sourceLabels, groundLabels, transitionLabels;
        public Sprite[] landmarks;
        public Color groundTint = Color.white;
        /// <summary>
        /// Range limits density only in the Inspector; values set from code are not clamped.
        /// </summary>
        [Range(0, 1)] public float density = .6f;
    }
}
