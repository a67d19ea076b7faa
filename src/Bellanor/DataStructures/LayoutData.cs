/*
 * Turns a named raw layout into a sparse grid of floor sub-tiles and walkable navigation nodes,
 * and records each layout's size. LayoutData holds the raw layouts by name, and both of its
 * getters construct a LayoutFloor, whose constructor does all the work. It maps every listed cell
 * from raw to layout coordinates and expands it into a 3x3 block of FloorTile entries. Walkable
 * cells also get NavMeshNode entries. The workshop and shop cells set the bounds that give the
 * layout size.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor
{
    public class LayoutFloor
    {
        /// <summary>
        /// Keyed by sub-tile coordinates, three per layout cell on each axis; only cells listed in
        /// the raw data have entries.
        /// </summary>
        SparseCollections.Sparse2DMatrix<int, int, FloorTile> _tiles;
        SparseCollections.Sparse2DMatrix<int, int, NavMeshNode> _navMesh;

        Vector2i _layoutSize;
        Vector2i _origin; // the bottom right floor in the floors data to define the layout origin

        /// <summary>
        /// Bounds of the b and f cells in layout coordinates, not sub-tiles; each starts at the
        /// opposite extreme so the first cell sets both min and max. Exterior cells never move
        /// them.
        /// </summary>
        public long shopMaxX = long.MinValue;
        public long shopMinX = long.MaxValue;
        public long shopMaxY = long.MinValue;
        public long shopMinY = long.MaxValue;

        public LayoutFloor(LayoutRawData layoutRawData)
        {
            _origin = new Vector2i(layoutRawData.origin["x"], layoutRawData.origin["y"]);
            _tiles = new SparseCollections.Sparse2DMatrix<int, int, FloorTile>();
            _navMesh = new SparseCollections.Sparse2DMatrix<int, int, NavMeshNode>();

            // The three floor kinds differ in id and walkability: exterior is not walkable and
            // gets no navigation nodes.
            FloorType shop = new FloorType() { debugPrefab = "X", floorId = eFloorId.eShop, walkable = true, canPlaceModule = true };
            FloorType exterior = new FloorType() { debugPrefab = "D", floorId = eFloorId.eExterior, walkable = false, canPlaceModule = true };
            FloorType workshop = new FloorType() { debugPrefab = "X", floorId = eFloorId.eWorkshop, walkable = true, canPlaceModule = true };

            // Lists are written in the order b, f, e, so a cell listed twice keeps the tiles of
            // the later list, while navigation nodes are only ever added.
            foreach (var v in layoutRawData.b) // v = [x, y]
            {
                // Raw positions are offsets subtracted from the origin: with origin (10, 4) and v
                // = [3, 1], the cell is (7, 3).
                var pos = _origin - new Vector2i(v[0], v[1]);
                CreateSubTiles(workshop, pos.x, pos.y, true);
                shopMaxX = Math.Max(pos.x, shopMaxX);
                shopMinX = Math.Min(pos.x, shopMinX);
                shopMaxY = Math.Max(pos.y, shopMaxY);
                shopMinY = Math.Min(pos.y, shopMinY);
            }

            foreach (var v in layoutRawData.f) // v = [x, y]
            {
                var pos = _origin - new Vector2i(v[0], v[1]);
                CreateSubTiles(shop, pos.x, pos.y, true);
                shopMaxX = Math.Max(pos.x, shopMaxX);
                shopMinX = Math.Min(pos.x, shopMinX);
                shopMaxY = Math.Max(pos.y, shopMaxY);
                shopMinY = Math.Min(pos.y, shopMinY);
            }

            foreach (var v in layoutRawData.e) // v = [x, y]
            {
                var pos = _origin - new Vector2i(v[0], v[1]);
                CreateSubTiles(exterior, pos.x, pos.y, false);
            }

            // Size counts layout cells inclusively: shop cells with x from 5 to 7 give width 3.
            _layoutSize = new Vector2i(Math.Abs(shopMaxX - shopMinX) + 1, Math.Abs(shopMaxY - shopMinY) + 1);
        }

        public SparseCollections.Sparse2DMatrix<int, int, FloorTile> tiles
        {
            get { return _tiles; }
        }

        public SparseCollections.Sparse2DMatrix<int, int, NavMeshNode> navMesh
        {
            get { return _navMesh; }
        }

        public Vector2i layoutSize
        {
            get { return _layoutSize; }
        }

        private void CreateSubTiles(FloorType type, int baseX, int baseY, bool createNaveNode)
        {
            // Cell (7, 3) covers sub-tiles x 21..23 and y 9..11.
            for (int x = 0; x < 3; ++x)
            {
                for (int z = 0; z < 3; ++z)
                {
                    var pos = new Vector2i(baseX * 3 + x, baseY * 3 + z);
                    _tiles[pos.x, pos.y] = new FloorTile(type, pos.x, pos.y);

                    if (createNaveNode)
                    {
                        _navMesh[pos.x, pos.y] = new NavMeshNode(pos, type.floorId);
                    }
                }
            }
        }
    } // LayoutFloor

    public class LayoutData
    {
        static public readonly int ShopSizeInGraphicsTile = 20;
        static public readonly int SubTilesInGraphicsTiles = 3;

        /// <summary>
        /// These letters match the raw arrays LayoutFloor reads: b for workshop, f for store front,
        /// e for exterior.
        /// </summary>
        public static readonly string STORE_FRONT = "F";
        public static readonly string WORKSHOP = "B";
        public static readonly string EXTERIOR = "E";

        /// <summary>
        /// Sizes fill in only as layouts are built here; a name missing from the raw layouts throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        Dictionary<string, LayoutRawData> _rawLayouts;
        Dictionary<string, Vector2i> _layoutSizes;

        public LayoutData(Dictionary<string, LayoutRawData> layouts)
        {
            _layoutSizes = new Dictionary<string, Vector2i>();
            _rawLayouts = layouts;
        }

        public LayoutFloor GetLayout(string layoutName)
        {
            // Each call builds a fresh LayoutFloor; only its size is kept.
            LayoutRawData rawLayout = _rawLayouts[layoutName];
            LayoutFloor layout = new LayoutFloor(rawLayout);
            _layoutSizes[layoutName] = layout.layoutSize;
            return layout;
        }

        /// <summary>
        /// Builds and discards a LayoutFloor only on the first request for a name; later requests
        /// read the cached size.
        /// </summary>
        public Vector2i GetLayoutSize(string layoutName)
        {
            if (!_layoutSizes.ContainsKey(layoutName))
            {
                LayoutRawData rawLayout = _rawLayouts[layoutName];
                LayoutFloor layout = new LayoutFloor(rawLayout);
                _layoutSizes[layoutName] = layout.layoutSize;
            }

            return _layoutSizes[layoutName];
        }
    }
}
