// Stand-in for the Unity Tilemaps package; not the package. Tiles are stored by cell; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject
    {
    }

    public class Tile : TileBase
    {
        public Sprite sprite { get; internal set; }
    }

    public sealed class Tilemap : GridLayout
    {
        readonly Dictionary<Vector3Int, TileBase> m_Tiles = new Dictionary<Vector3Int, TileBase>();

        public Vector3 tileAnchor { get; set; } = new Vector3(0.5f, 0.5f, 0f);

        // A tilemap is laid out by the Grid above it.
        internal override CellLayout layout { get { Grid g = GetComponentInParent<Grid>(); return g != null ? g.cellLayout : default; } }
        internal override Vector3 size { get { Grid g = GetComponentInParent<Grid>(); return g != null ? g.cellSize : Vector3.one; } }

        public void SetTiles(Vector3Int[] positionArray, TileBase[] tileArray)
        {
            if (positionArray == null || tileArray == null) throw new ArgumentNullException(positionArray == null ? nameof(positionArray) : nameof(tileArray));
            if (positionArray.Length != tileArray.Length) throw new ArgumentException("positionArray and tileArray must have the same length.");
            for (int i = 0; i < positionArray.Length; i++)
            {
                // Tiles are only stored; Unity also asks each placed tile for its tile data and
                // starts it up.
                if (tileArray[i] == null) m_Tiles.Remove(positionArray[i]);
                else m_Tiles[positionArray[i]] = tileArray[i];
            }
        }

        internal TileBase GetTile(Vector3Int position) => m_Tiles.TryGetValue(position, out TileBase t) ? t : null;
        internal int tileCount => m_Tiles.Count;
    }

    public sealed class TilemapRenderer : Renderer
    {
        public enum Mode
        {
            Individual = 1,
        }

        public enum SortOrder
        {
            TopRight = 3,
        }

        public Mode mode { get; set; }
        public SortOrder sortOrder { get; set; }
    }
}
