/*
 * Asset holding shore tiles, sea sprites and per-biome lists of bridge tiles.
 */
using System;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace Expedition.Client.UI
{
    public sealed class AdventureTilemapDetails : ScriptableObject
    {
        public Tile[] shores;
        public Sprite[] sea;
        public AdventureBiomeBridge[] bridges;
    }

    [Serializable]
    public sealed class AdventureBiomeBridge
    {
        /// <summary>
        /// The biome is matched by string, so the spelling must agree with the biome names used
        /// elsewhere.
        /// </summary>
        public string biome;
        public Tile[] tiles;
    }
}
