/*
 * Holds one isometric floor: a grid of NavMeshNode objects used for AI placement and paths, the
 * LayoutFloor tiles that record which GameModule occupies each tile per module type, and the
 * helpers that preview and check module moves. The layout constructor builds the nav mesh, finds
 * edge and wall tiles and fills shuffled per-floor spawn lists, which GetFreeNavNode then draws
 * from in a fixed fallback order. AddModule and RemoveModule keep tiles, blocked nodes and the
 * _modules id map in step with each other. Screen and local positions are turned into grid
 * coordinates by barycentric weights against xUnitVector and yUnitVector. Setup must run before
 * any mouse, debug-draw or move-helper call, and a move runs StartMoveModule, then
 * UpdatePlacementHelper each frame, then StopMoveModule.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor {
    /// <summary>
    /// Built either from a LayoutFloor, which gives tiles, modules and spawn lists, or from scene
    /// transforms, which give only a nav mesh.
    /// </summary>
    public class Floor {
        // X & Y unit vectors (1 en fac) on the floor
        public static readonly Vector3 xUnitVector = new Vector3(-4f / 3f, 2.3f * (4f / 6f) / 2f);
        public static readonly Vector3 yUnitVector = new Vector3(4f / 3f, 2.3f * (4f / 6f) / 2f);
        /// <summary>
        /// Three times a nav step gives (±4, 2.3), matching GraphicTileHalfWidth and
        /// GraphicTileHalfHeight, so one graphic tile spans three nav cells, which is why the
        /// floor-position helpers divide by 3.
        /// </summary>
        public static readonly Vector3 xGraphicUnitVector = xUnitVector * 3;
        public static readonly Vector3 yGraphicUnitVector = yUnitVector * 3;
        public const float GraphicTileHalfWidth = 4.0f;
        public const float GraphicTileHalfHeight = 2.3f;
        public const float TileHalfWidth = 4.0f / 3.0f;
        public const float TileHalfHeight = GraphicTileHalfHeight / 3;
        /// <summary>
        /// Shop minimum corner from the layout; only the layout constructor sets it.
        /// </summary>
        Vector2i _origin;

        /// <summary>
        /// Opacity of the placement helper tiles, reset to 0 when a move starts or stops and raised
        /// toward 1 by UpdatePlacementHelper.
        /// </summary>
        float _fadeAlpha;

        public static bool showDebugNavMesh { get; set; }

        LayoutFloor _layoutFloor;
        /// <summary>
        /// Only the RGB parts of these colours are used; UpdatePlacementHelper swaps in _fadeAlpha
        /// as the alpha.
        /// </summary>
        Color _validPlacementColor = new Color(0.78f, 1f, 0.3f, 0f);
        Color _invalidPlacementColor = new Color(1f, 0f, 0f, 0f);

        /// <summary>
        /// Alpha gained per second, so the helper tiles reach full opacity after about a third of a
        /// second.
        /// </summary>
        public static readonly float FADE_SPEED = 3;

        public Action onMoveModuleStart;
        public Action onMoveModuleEnd;
        GameObject _navDebugRoot;
        GameObject _moveHelperRoot;
        GameObject _moduleFootprintRoot;
        GameModule _movingModule;
        const float MOVING_MODULE_SORT_OFFSET = 1000;
        public Vector3 WorldRootPos { get { return _worldRootPos; } }
        NavMesh _navMesh;
        /// <summary>
        /// Registered modules keyed by module.module.Id; modules whose Id is null are placed on
        /// tiles but never entered here.
        /// </summary>
        Dictionary<string, GameModule> _modules;
        List<PlacementTile> _helperTiles;

        /// <summary>
        /// Per floor id: nodes marked spawnable, and interior nodes that are not spawnable; both
        /// lists are shuffled when built.
        /// </summary>
        Dictionary<eFloorId, List<NavMeshNode>> _spawnableNodes;
        Dictionary<eFloorId, List<NavMeshNode>> _notSpawnableNodes;
        /// <summary>
        /// Per floor id, the next position GetFreeNavNode checks in the _notSpawnableNodes list, so
        /// successive calls rotate through it.
        /// </summary>
        Dictionary<eFloorId, int> _currentShuffleIndex;

        public Camera _camera;
        Vector3 _worldRootPos;
        public int gfxSizeX { get; private set; }
        public int gfxSizeY { get; private set; }
        public Vector2i origin { get { return _origin; } }
        public float fadeAlpha {
            get { return _fadeAlpha; }
            private set { _fadeAlpha = value; }
        }
        /// <summary>
        /// True between StartMoveModule and StopMoveModule; it makes repeated starts or stops do
        /// nothing.
        /// </summary>
        bool _floorHelperActive;
        /// <summary>
        /// Set by AddModule when a module of family "counter" is placed; only the most recent
        /// counter is kept.
        /// </summary>
        Vector2i _counterAnchor;
        GameModule _counter;
        List<NavMeshNode> _counterNodes;
        public GameModule GetCounter() {
            return _counter;
        }

		/// <summary>
		/// InitNavMesh must run first because CreateNavMeshFromSpreadsheet clears and fills the
		/// lists it creates, and CreateBaseFloor must run before it because the edge nodes are
		/// written into _navMesh. The spreadsheet pass reads the layout parameter, so _layoutFloor
		/// can be assigned afterwards.
		/// </summary>
		public Floor (LayoutFloor layout) {
            InitNavMesh();

            CreateBaseFloor(layout);
            CreateNavMeshFromSpreadsheet(layout);
            _modules = new Dictionary<string, GameModule>();
            _layoutFloor = layout;
            gfxSizeX = layout.layoutSize.x;
            gfxSizeY = layout.layoutSize.y;
            _origin = new Vector2i(layout.shopMinX, layout.shopMinY);
        }

        /// <summary>
        /// Only a nav mesh is built here: _layoutFloor stays null, so the tile and module methods
        /// need the layout constructor, and _modules is only created by Setup.
        /// </summary>
        public Floor(List<Transform> navmeshRoots)
        {
            InitNavMesh();
            CreateNavMeshFromUnityData(navmeshRoots);
        }

        void CreateBaseFloor (LayoutFloor layout) {
            _navMesh = new NavMesh(layout.navMesh);
		}

        /// <summary>
        /// Each child of each root is one walkable cell carrying IsoPlacement for its grid position
        /// and NavMeshInfo for its floor id and spawn flag. The spawn lists stay empty, so
        /// GetFreeNavNode falls through to scanning the whole mesh.
        /// </summary>
        void CreateNavMeshFromUnityData(List<Transform> navMeshroots)
        {
            _navMesh = new NavMesh(new SparseCollections.Sparse2DMatrix<int, int, NavMeshNode>());

            // loop through pathway roots
            foreach (Transform root in navMeshroots)
            {
                foreach (Transform tile in root) // path
                {
                    Vector2i iso = tile.GetComponent<IsoPlacement>().isoPos;
                    var node = tile.GetComponent<NavMeshInfo>();
                    _navMesh[iso.x, iso.y] = new NavMeshNode(iso, node.id);
                    _navMesh[iso.x, iso.y].walkable = true;
                    _navMesh[iso.x, iso.y].spawnable = node.spawnable;
                }
            }
        }

        /// <summary>
        /// Rebuilds the spawn lists and resets every shuffle cursor to 0, then classifies each node
        /// of id eFloor or higher. A missing +x or +y neighbour marks the node's tile as a wall and
        /// queues a blocking node just past the edge. A missing -x or -y neighbour makes the node
        /// an edge node, which is left out of both spawn lists.
        /// </summary>
        void CreateNavMeshFromSpreadsheet(LayoutFloor tiles) {
            foreach (var list in _spawnableNodes.Values) {
                list.Clear();
            }

            foreach (var list in _notSpawnableNodes.Values) {
                list.Clear();
            }

            List<eFloorId> shuffleIndexKeys = new List<eFloorId>(_currentShuffleIndex.Keys);
            foreach (var floor in shuffleIndexKeys) {
                _currentShuffleIndex[floor] = 0;
            }

            List<NavMeshNode> zEdgeNodes = new List<NavMeshNode>();

            foreach (var nodeItem in tiles.navMesh.Values) {
                // Floor ids ordered before eFloor get no walls, edge nodes or spawn-list entries.
                if (nodeItem.floorId < eFloorId.eFloor) {
                    continue;
                }

                var xEdgePos = new Vector2i(nodeItem.isoPosition.x + 1, nodeItem.isoPosition.y);
                var yEdgePos = new Vector2i(nodeItem.isoPosition.x, nodeItem.isoPosition.y + 1);

                var xEdgeNode = tiles.navMesh[xEdgePos.x, xEdgePos.y];
                var yEdgeNode = tiles.navMesh[yEdgePos.x, yEdgePos.y];

                // Example: node (5,5) with neither (6,5) nor (5,6) queues (6,5), (5,6) and the
                // corner (6,6), and its tile ends with orientation eY because the y check runs
                // second and overwrites eX.
                if (xEdgeNode == null) {
                    zEdgeNodes.Add(new NavMeshNode(xEdgePos, nodeItem.floorId));
                    FloorTile wallTile = tiles.tiles[nodeItem.isoPosition.x, nodeItem.isoPosition.y];
                    wallTile.wallType = eWallType.eWall;
                    wallTile.wallOrienttaion = eWallOrientation.eX;
                }

                if (yEdgeNode == null) {
                    zEdgeNodes.Add(new NavMeshNode(yEdgePos, nodeItem.floorId));
                    FloorTile wallTile = tiles.tiles[nodeItem.isoPosition.x, nodeItem.isoPosition.y];
                    wallTile.wallType = eWallType.eWall;
                    wallTile.wallOrienttaion = eWallOrientation.eY;
                }

                if (xEdgeNode == null && yEdgeNode == null) {
                    zEdgeNodes.Add(new NavMeshNode(new Vector2i(nodeItem.isoPosition.x + 1, nodeItem.isoPosition.y + 1), nodeItem.floorId));
                }

                // Back-edge nodes, those missing the -x or -y neighbour, can never be spawnable
                // even if the layout marked them so.
                if (tiles.navMesh[nodeItem.isoPosition.x - 1, nodeItem.isoPosition.y] == null || tiles.navMesh[nodeItem.isoPosition.x, nodeItem.isoPosition.y - 1] == null) {
                    nodeItem.spawnable = false;
                }

                var backXPos = new Vector2i(nodeItem.isoPosition.x - 1, nodeItem.isoPosition.y);
                var backYPos = new Vector2i(nodeItem.isoPosition.x, nodeItem.isoPosition.y - 1);

                var backXNode = tiles.navMesh[backXPos.x, backXPos.y];
                var backYNode = tiles.navMesh[backYPos.x, backYPos.y];

                // This is the same test as above. Such a node has already lost spawnable, so it
                // enters neither list.
                bool edgeNode = backXNode == null || backYNode == null;
                if (nodeItem.spawnable) {
                    _spawnableNodes[nodeItem.floorId].Add(nodeItem);
                }
                else if (!edgeNode) {
                    _notSpawnableNodes[nodeItem.floorId].Add(nodeItem);
                    // Interior non-spawnable nodes get canSpawn set, and they are the ones
                    // GetFreeNavNode rotates through after the spawnable list.
                    nodeItem.canSpawn = true;
                }
            }

            // Shuffling makes the first-free scans in GetFreeNavNode pick nodes in random order
            // rather than layout order.
            foreach (var list in _spawnableNodes.Values) {
                Utils.FastShuffle(list);
            }

            foreach (var list in _notSpawnableNodes.Values) {
                Utils.FastShuffle(list);
            }

            // Two floor nodes can queue the same edge position, for example (5,5) via +y and (4,6)
            // via +x both queue (5,6); the later write here replaces the earlier node. All edge
            // nodes are forced non-spawnable.
            foreach (var node in zEdgeNodes) {
                _navMesh[node.isoPosition.x, node.isoPosition.y] = node;
                node.spawnable = false;
            }
        }

        /// <summary>
        /// Each child of navMeshRoot is a pathway whose children are waypoints in order. Each
        /// consecutive pair must share x or y, and every cell on the straight segment between them,
        /// ends included, is made walkable or created as a grass node.
        /// </summary>
        public void AddNavMesh(Transform navMeshRoot)
        {
            foreach (Transform pathway in navMeshRoot)
            {
                for (var i = 0; i < pathway.childCount - 1; i++)
                {
                    var first = pathway.GetChild(i).GetComponent<IsoPlacement>();
                    var second = pathway.GetChild(i + 1).GetComponent<IsoPlacement>();
                    // Two waypoints at the same position count as a y-direction segment and cover
                    // just that one cell.
                    bool isInXDir = second.isoPos.x - first.isoPos.x != 0;

                    int constValue = first.isoPos.y;
                    int start = first.isoPos.x;

                    // In the x branch, start and end are x values at fixed y (constValue). In the
                    // else branch constValue becomes the starting y and start holds the fixed x.
                    if (isInXDir)
                    {
                        Debug.Assert(first.isoPos.y == second.isoPos.y);
                        int end = second.isoPos.x;

                        // Bounds are swapped so the loop always runs upward: a segment from x=7 to
                        // x=3 walks x=3..7.
                        if (second.isoPos.x < first.isoPos.x)
                        {
                            end = start;
                            start = second.isoPos.x;
                        }

                        for (var x = start; x <= end; x++)
                        {
                            var navMeshNode = _navMesh[x, constValue];
                            if (navMeshNode != null)
                            {
                                navMeshNode.walkable = true;
                            }
                            else
                            {
                                _navMesh[x, constValue] = new NavMeshNode(new Vector2i(x, constValue), eFloorId.eGrass);
                            }
                        }
                    }
                    else
                    {
                        Debug.Assert(first.isoPos.x == second.isoPos.x);
                        int end = second.isoPos.y;

                        // Example: (2,5) to (2,1) sets end=5 and constValue=1, then fills
                        // (2,1)..(2,5).
                        if (second.isoPos.y < first.isoPos.y)
                        {
                            end = constValue;
                            constValue = second.isoPos.y;
                        }

                        for (var y = constValue; y <= end; y++)
                        {
                            var navMeshNode = _navMesh[start, y];
                            if (navMeshNode != null)
                            {
                                navMeshNode.walkable = true;
                            }
                            else
                            {
                                _navMesh[start, y] = new NavMeshNode(new Vector2i(start, y), eFloorId.eGrass);
                            }
                        }
                    }
                }
            }
        }

		void OnMoveModuleStart () {
			if (onMoveModuleStart != null)
				Utils.Fire (onMoveModuleStart);
		}

		void OnMoveModuleEnd () {
			if (onMoveModuleEnd != null)
				Utils.Fire (onMoveModuleEnd);
		}

        /// <summary>
        /// Creates one empty list and a zero cursor for every eFloorId from eGrass up to eCount, so
        /// GetFreeNavNode can index any of these ids without a missing-key error.
        /// </summary>
        void InitNavMesh()
        {
            _spawnableNodes = new Dictionary<eFloorId, List<NavMeshNode>>();
            _notSpawnableNodes = new Dictionary<eFloorId, List<NavMeshNode>>();
            _currentShuffleIndex = new Dictionary<eFloorId, int>();
            for (eFloorId floor = eFloorId.eGrass; floor < eFloorId.eCount; ++floor) {
                _spawnableNodes[floor] = new List<NavMeshNode>();
                _notSpawnableNodes[floor] = new List<NavMeshNode>();
                _currentShuffleIndex[floor] = 0;
            }
        }

        public NavMeshNode GetNavNode(int x, int y) {
            return _navMesh[x, y];
        }

        /// <summary>
        /// Recreating _modules here discards any registered modules. Both helper roots are made
        /// only on the first call, and the debug root is re-placed on each call 5 units beyond the
        /// camera's z so debug drawing sits at a fixed depth from the camera.
        /// </summary>
        public void Setup (Camera camera, Transform worldRoot) {
            _camera = camera;
            _worldRootPos = worldRoot.transform.position;
            _modules = new Dictionary<string, GameModule>();
            if (_moveHelperRoot == null) {
                // Made without a parent; StartMoveModule reparents it under the moving module's
                // grandparent.
                _moveHelperRoot = new GameObject("MoveHelperRoot");
            }
            if (_navDebugRoot == null) {
                _navDebugRoot = new GameObject("NavMeshDebugRoot");
                _navDebugRoot.transform.SetParent(worldRoot, false);
            }
            _navDebugRoot.transform.localPosition = new Vector3(0, 0, _camera.transform.position.z + 5.0f);
        }

        /// <summary>
        /// The mouse's world position relative to the world root is split into weights on
        /// yUnitVector (yVal) and xUnitVector (zVal), which the code takes as grid y and x.
        /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public void GetRoundIsoPosFromMouse (out int isoX, out int isoY) {
            Vector3 mousePos = _camera.ScreenToWorldPoint (Input.mousePosition);
            float xVal, yVal, zVal;
            CMath.Barycentric (mousePos - _worldRootPos, Vector3.zero, yUnitVector, xUnitVector, out xVal, out yVal, out zVal);
            isoX = (int)Math.Round (zVal);
            isoY = (int)Math.Round (yVal);
        }

        public void GetIsoPosFromScreenCenter(out int isoX, out int isoY)
        {
            Vector3 screenCenterPoint = _camera.ViewportToWorldPoint(new Vector2(0.5f, 0.5f));
            float xVal, yVal, zVal;
            CMath.Barycentric(screenCenterPoint - _worldRootPos, Vector3.zero, yUnitVector, xUnitVector,
                out xVal, out yVal, out zVal);
            // Casting truncates toward zero, so 2.9 gives 2 and -0.7 gives 0, unlike the rounding
            // variants.
            isoX = (int)zVal;
            isoY = (int)yVal;
        }

        /// <summary>
        /// Truncates like the screen-centre version, so a point anywhere inside cell (2,2) maps to
        /// 2,2 rather than to the nearest corner.
        /// </summary>
        public void GetIsoPosFromMouse(out int isoX, out int isoY)
        {
            Vector3 mousePos = _camera.ScreenToWorldPoint(Input.mousePosition);
            float xVal, yVal, zVal;
            CMath.Barycentric(mousePos - _worldRootPos, Vector3.zero, yUnitVector, xUnitVector, out xVal, out yVal, out zVal);
            isoX = (int)zVal;
            isoY = (int)yVal;
        }

        public Vector2i GetFloorIsoPosFromMouse() {          
            int isoX = 0, isoY = 0;
            GetIsoPosFromMouse(out isoX, out isoY);
            // Converts nav cells to graphic tiles with floor division by 3: isoX 7 gives 2 and -1
            // gives -1.
            return new Vector2i(Mathf.FloorToInt(isoX / 3f), Mathf.FloorToInt(isoY / 3f)); 
        }

        public static void GetIsoPosFromLocalPos (Vector3 localPos, out float isoX, out float isoY) {
            float xVal, yVal, zVal;
            CMath.Barycentric(localPos, Vector3.zero, yUnitVector, xUnitVector, out xVal, out yVal, out zVal);
            // Rounded to one decimal: a weight of 2.46 gives 2.5.
            isoX = Mathf.Round(zVal * 10) / 10;
            isoY = Mathf.Round(yVal * 10) / 10;
        }

        public static void GetRoundIsoPosFromLocalPos (Vector3 localPos, out int isoX, out int isoY) {
            float xVal, yVal, zVal;
            CMath.Barycentric (localPos, Vector3.zero, yUnitVector, xUnitVector, out xVal, out yVal, out zVal);
            isoX = (int)Math.Round (zVal);
            isoY = (int)Math.Round (yVal);
        }

        public static Vector2i GetFloorIsoPosFromLocalPos (Vector3 localPos) {
            int isoX, isoY;
            GetRoundIsoPosFromLocalPos (localPos, out isoX, out isoY);
            // Snaps down to a multiple of 3 and then divides by 3. C# remainder keeps the
            // dividend's sign, so 7 gives 6 and then 2, but -4 gives -3 and then -1, where
            // GetFloorIsoPosFromMouse's FloorToInt would give -2.
            return new Vector2i (isoX - (isoX % 3), isoY - (isoY % 3)) / 3;
        }

        /// <summary>
        /// Reserves a node by setting its baseAI and returns it. The search order is: a free
        /// counter node for eShop, the counter anchor for eShopCounter, the first free shuffled
        /// spawnable node, a rotating scan of interior non-spawnable nodes, then a full mesh scan.
        /// </summary>
        public NavMeshNode GetFreeNavNode (eFloorId id, BaseAI ai) {
            // Starts at a random index and wraps, so each counter node is checked once. If none is
            // free, the search carries on with the spawnable list.
            if (id == eFloorId.eShop && _counterNodes != null) {
                int randStart = UnityEngine.Random.Range(0, _counterNodes.Count);
                for (int uu = 0; uu < _counterNodes.Count; uu++) {
                    NavMeshNode node = _counterNodes[(uu + randStart) % _counterNodes.Count];

                    if (node.IsFree() && node.floorId == id) {
                        node.baseAI = ai;
                        return node;
                    }
                }
            }
            else if (id == eFloorId.eShopCounter) {
                // The anchor node is returned even when another AI holds it.
                NavMeshNode node = _navMesh[_counterAnchor.x, _counterAnchor.y];
                node.baseAI = ai;
                return node;
            }

            foreach (var node in _spawnableNodes[id]) {

                if (node.IsFree() ) {
                    node.baseAI = ai;
                    return node;
                }
            }

            // The cursor can be past the end if the list shrank after a rebuild.
            if ( _currentShuffleIndex[id] >=  _notSpawnableNodes[id].Count ) {
                _currentShuffleIndex[id] = 0;
            }

            NavMeshNode notSpawnableNode = null;
            if ( _notSpawnableNodes[id].Count > 0) {
                notSpawnableNode = _notSpawnableNodes[id][_currentShuffleIndex[id]];
            }
            // Checks each listed node at most once from the cursor, moving the cursor forward each
            // time. Example with 3 nodes and cursor 1: checking node 1 moves the cursor to 2, so
            // if node 1 is free it is returned and the next call starts at node 2.
            for ( int i = 0; i < _notSpawnableNodes[id].Count; ++i ) {
                _currentShuffleIndex[id]++;
                if (_currentShuffleIndex[id] >= _notSpawnableNodes[id].Count) {
                    _currentShuffleIndex[id] = 0;
                }
                if (notSpawnableNode.IsFree()) {
                    notSpawnableNode.baseAI = ai;
                    return notSpawnableNode;
                }
                notSpawnableNode = _notSpawnableNodes[id][_currentShuffleIndex[id]];
            }

            notSpawnableNode = null;
            NavMeshNode backUP = null;

            // Last resort: the first free spawnable node wins at once; otherwise the last free
            // non-spawnable node; otherwise the last occupied node, which is then shared. This
            // step assumes the mesh has at least one node with this id.
            foreach (var node in _navMesh.Nodes) { 

                if (node.floorId == id) {
                    if (node.IsFree() ) {

                        if (node.spawnable == false) {
                            notSpawnableNode = node;
                        }
                        else {
                            node.baseAI = ai;
                            return node;
                        }
                    }
                    else {
                        backUP = node;
                    }
                }
            }

            if (notSpawnableNode != null) {
                notSpawnableNode.baseAI = ai;
                return notSpawnableNode;
            }

            backUP.baseAI = ai;
            return backUP;
        }
        
		public GameModule FindGameModule (string id) {
			// A null or empty id, or one not registered, gives null.
			if (string.IsNullOrEmpty (id))
				return null;
			if (_modules.ContainsKey (id)) {
				return _modules [id];
			}
			return null;
		}

		/// <summary>
		/// The path's final node is reserved for the AI as its destination; a null search result is
		/// returned unchanged.
		/// </summary>
		public LinkedList<NavMeshNode> FindPath (Vector2i start, Vector2i end, BaseAI baseAi) {
			var mesh = _navMesh.Search (start, end);
			if (mesh != null) {
                mesh.Last.Value.baseAI = baseAi;
            }

            return mesh;
		}

		/// <summary>
		/// eOutOfBounds means the module can never use the tile, and StartMoveModule then shows no
		/// helper for it. eInvalid means the tile is usable but currently blocked: it is not a wall
		/// for a wall-only module, or it holds a different module of the same type.
		/// </summary>
		eValidateTileId ValidateModuleOnTile (GameModule module, FloorTile tile) {
			if (tile == null || tile.floorType.canPlaceModule == false)
				return eValidateTileId.eOutOfBounds;
            // Non-exterior modules need an id of eFloor or higher, and exterior modules need
            // exactly eExterior.
            if (tile.floorType.floorId < eFloorId.eFloor && module.module.type != eModuleType.eExterior) {
                return eValidateTileId.eOutOfBounds;
			}
            if (module.module.type == eModuleType.eExterior) {
                if (tile.floorType.floorId != eFloorId.eExterior) {
                    return eValidateTileId.eOutOfBounds;
                }
            }

            if (module.wallOnly && tile.wallType != eWallType.eWall) {
                return eValidateTileId.eInvalid;
            }
            
            // Tiles keep one module per module type, so modules of different types can share a
            // tile. A tile holding this same module stays valid, which lets a module be moved over
            // its own current footprint.
            if (tile.CurrentModule[(int)module.module.type] == null) {
                return eValidateTileId.eValid;
			}
            if (tile.CurrentModule[(int)module.module.type] != module.module) {
                return eValidateTileId.eInvalid;
            }

            return eValidateTileId.eValid;
        }

        public void BlockNodesForModule (Module module) {
            BlockNodesForModule(new Vector2i(module.X, module.Y), module);
        }

        /// <summary>
        /// Orientation 1 swaps width and height. Only interior nodes are blocked, for example a 3x2
        /// module at (x,y) blocks (x+1,y+1) and (x+2,y+1). Nothing is recorded in a GameModule's
        /// lists here, so RemoveModule does not undo these changes.
        /// </summary>
        public void BlockNodesForModule (Vector2i pos, Module module) {
            int sizeX = module.O == 1 ? module.Data.height : module.Data.width;
            int sizeY = module.O == 1 ? module.Data.width : module.Data.height;

            int startPosX = pos.x;
            int startPosY = pos.y;

            if (module.type != eModuleType.eFloor && module.type != eModuleType.eExterior) {
                for (int xx = 1; xx < sizeX; ++xx) {
                    for (int yy = 1; yy < sizeY; ++yy) {
                        NavMeshNode node = _layoutFloor.navMesh[startPosX + xx, startPosY + yy];
                        node.blocked = true;
                    }
                }
            }

            for (int xx = 0; xx < sizeX; ++xx) {
                for (int yy = 0; yy < sizeY; ++yy) {
                    FloorTile tile = _layoutFloor.tiles[startPosX + xx, startPosY + yy];
                    if (tile == null) {
                        continue;
                    }

                    _layoutFloor.tiles[startPosX + xx, startPosY + yy].CurrentModule[(int)module.type] = module;
                }
            }
        }

        /// <summary>
        /// RemoveModule runs first so that re-adding a module, as after a move, first frees its old
        /// tiles and nodes. Each tile used and each node blocked is recorded on the module so
        /// RemoveModule can undo them.
        /// </summary>
        public void AddModule(GameModule module) {
            Vector2i startTile = module.IsoPosition;
            RemoveModule(module);
            for (int xx = 0; xx < module.sizeX; ++xx) {
                for (int yy = 0; yy < module.sizeY; ++yy) {
                    FloorTile tile = _layoutFloor.tiles[startTile.x + xx, startTile.y + yy];
                    if (tile == null) {
                        continue;
                    }

                    _layoutFloor.tiles[startTile.x + xx, startTile.y + yy].CurrentModule[(int)module.module.type] = module.module;
                    module.tiles.Add(_layoutFloor.tiles[startTile.x + xx, startTile.y + yy]);
                }
            }

            if (module.module.Id != null) {
				_modules [module.module.Id] = module;
			}

            // Floor and exterior modules block no nodes. Others block their interior nodes and
            // tell any AI standing there to move elsewhere.
            if (module.module.type != eModuleType.eFloor && module.module.type != eModuleType.eExterior) {
                for (int xx = 1; xx < module.sizeX; ++xx) {
                    for (int yy = 1; yy < module.sizeY; ++yy) {
                        NavMeshNode node = _layoutFloor.navMesh[startTile.x + xx, startTile.y + yy];
                        node.blocked = true;
                        module.navNodes.Add(node);
                        if (node.baseAI != null) {
                            node.baseAI.MoveElsewhere();
                        }
                    }
                }
            }

            // An anchor of (0,0) means the table has none. An anchor on the border opens that
            // single node. An interior anchor opens a lane from the module's edge to it along the
            // shorter side; for example, a 4x2 table with anchor (2,1) opens (x+2,y) and
            // (x+2,y+1).
            if (module.module.type == eModuleType.eTable) {
                if (module.anchor.x > 0 || module.anchor.y > 0) {
                    if (module.anchor.x == 0 || module.anchor.y == 0 || module.anchor.x == module.sizeX || module.anchor.y == module.sizeY) {
                        NavMeshNode node = _layoutFloor.navMesh[startTile.x + module.anchor.x, startTile.y + module.anchor.y];
                        BlockNodeForAnchor(node, module);
                    }
                    else {
                        if (module.sizeX > module.sizeY ) {
                            for (int i = 0; i <= module.anchor.y; ++i) {
                                NavMeshNode node = _layoutFloor.navMesh[startTile.x + module.anchor.x, startTile.y + i];
                                BlockNodeForAnchor(node, module);
                            }
                        }
                        else {
                            for (int i = 0; i <= module.anchor.x; ++i) {
                                NavMeshNode node = _layoutFloor.navMesh[startTile.x + i, startTile.y + module.anchor.y];
                                BlockNodeForAnchor(node, module);

                            }
                        }
                    }
                }
            }

            // Placing a counter replaces any previously tracked counter and rebuilds the nodes
            // that AIs using the eShop id prefer.
            if (module.module.Data.family == "counter") {
                _counterAnchor = module.IsoPosition + module.anchor;
                _counter = module;

                UpdateCounterNodes(_counterAnchor);
            }
        }

        /// <summary>
        /// Reopens the node as walkable and flags it as an anchor. It is recorded on the module so
        /// that RemoveModule clears the flag, and any AI there is moved off.
        /// </summary>
        void BlockNodeForAnchor(NavMeshNode node, GameModule module) {
            node.blocked = false;
            node.anchor = true;
            module.navNodes.Add(node);
            if (node.baseAI != null) {
                node.baseAI.MoveElsewhere();
            }
        }

        /// <summary>
        /// Collects spawnable eShop nodes whose squared-length offset from the counter anchor is
        /// below 64, then shuffles them.
        /// </summary>
        void UpdateCounterNodes(Vector2i pos) {
            _counterNodes = new List<NavMeshNode>();
            foreach (var node in _navMesh.Nodes) {
                if (node.spawnable && node.floorId == eFloorId.eShop) {
                    int dist = (node.isoPosition - pos).SquareLenght();
                    if (dist < 64) {
                        _counterNodes.Add(node);
                    }
                }
            }

            Utils.FastShuffle(_counterNodes);
        }

        /// <summary>
        /// Clears this module's type layer on every recorded tile, unblocks and un-anchors every
        /// recorded node, and unregisters its id.
        /// </summary>
        public void RemoveModule(GameModule module) {

            foreach (FloorTile tile in module.tiles) {
                tile.CurrentModule[(int)module.module.type] = null;
            }

            module.tiles.Clear();

            foreach (NavMeshNode node in module.navNodes) {
                node.blocked = false;
                node.anchor = false;
            }
            module.navNodes.Clear();

            if (module.module.Id != null && _modules.ContainsKey(module.module.Id)) {
                _modules.Remove(module.module.Id);
            }
        }

        /// <summary>
        /// Needs Setup, for _moveHelperRoot, and the layout constructor. Every tile the module
        /// could ever use gets a helper sprite marked valid or invalid, and tiles reported as
        /// eOutOfBounds get none.
        /// </summary>
        public void StartMoveModule (GameModule module) {

            if (_floorHelperActive) {
                return;
            }

            _floorHelperActive = true;
            fadeAlpha = 0;

            if (_moduleFootprintRoot != null) {
                Utils.DestroyChildren(_moduleFootprintRoot.transform, true);
                _moduleFootprintRoot.SetActive(false);
            }

            // The helper root takes the module's grandparent as its parent at zero offset, so the
            // tiles' local positions line up with the modules.
            _moveHelperRoot.transform.parent = module.transform.parent.parent;
            _moveHelperRoot.transform.localPosition = Vector3.zero;

            _movingModule = module;

            _helperTiles = new List<PlacementTile>();
            foreach (FloorTile tile in _layoutFloor.tiles.Values) {
                eValidateTileId validate = ValidateModuleOnTile(module, tile);
                if (validate == eValidateTileId.eOutOfBounds) {
                    continue;
                }

                // The helper sprite is cached on the FloorTile and only deactivated by
                // StopMoveModule, so later moves reuse it instead of cloning again.
                if (tile.placementTile == null) {
                    tile.placementTile = Game.instance.assets.CloneGameObject<PlacementTile>("placement_tile");
                }
                else {
                    tile.placementTile.gameObject.SetActive(true);
                }

                PlacementTile p_tile = tile.placementTile;
                _helperTiles.Add(p_tile);

                p_tile.gameObject.transform.parent = _moveHelperRoot.transform;

                p_tile.gameObject.transform.localPosition = tile.position;

                p_tile.gameObject.name = string.Format("floor ({0},{1})", tile.isoX, tile.isoY);
                p_tile.validPlacement = validate != eValidateTileId.eInvalid;
            }

            OnMoveModuleStart();
        }

        /// <summary>
        /// Hides the helper sprites rather than destroying them, so the next StartMoveModule can
        /// reactivate them.
        /// </summary>
        public void StopMoveModule() {

            if (_floorHelperActive == false) {
                return;
            }

            fadeAlpha = 0;
            _floorHelperActive = false;
            foreach (var tile in _helperTiles) {
                tile.gameObject.SetActive(false);
            }

            _helperTiles.Clear();
            if (_movingModule != null) {
                _movingModule = null;
            }

            OnMoveModuleEnd();
        }

        /// <summary>
        /// Called each frame during a move. Example at 60 fps: a frame time of about 0.0167 s times
        /// 3 adds about 0.05 alpha, so the tiles are fully opaque after about 20 frames, with alpha
        /// clamped to 0..1.
        /// </summary>
        public void UpdatePlacementHelper(GameModule module)
        {
            if (_floorHelperActive == false)
            {
                return;
            }

            _fadeAlpha += Time.deltaTime * FADE_SPEED;
            CMath.LimitRange(0, ref _fadeAlpha, 1);

            Color opaque = new Color(_validPlacementColor.r, _validPlacementColor.g, _validPlacementColor.b, _fadeAlpha);
            Color invalid = new Color(_invalidPlacementColor.r, _invalidPlacementColor.g, _invalidPlacementColor.b, _fadeAlpha);

            foreach (PlacementTile tile in _helperTiles) {
                tile.spriteRenderer.color = (tile.validPlacement ? opaque : invalid);
            }
        }

		public void Clean () {
            // Values are copied first because RemoveModule deletes from _modules, and changing a
            // Dictionary while enumerating it throws. Modules with a null Id were never
            // registered, so they stay on their tiles.
            List<GameModule> modules = new List<GameModule>();
            foreach (KeyValuePair<string, GameModule> kw in _modules) {
                modules.Add(kw.Value);
            }
            modules.ForEach(module => RemoveModule(module));

            Debug.Assert(_modules.Count == 0);

			if (_navDebugRoot != null) {
                List<GameObject> children = new List<GameObject>();
				foreach (Transform child in _navDebugRoot.transform) {
					children.Add (child.gameObject);
				}
				children.ForEach (child => Game.instance.DestroyObject (child));
			}

            if (_moveHelperRoot != null) {
                Game.instance.DestroyObject(_moveHelperRoot);
            }

            if (_navDebugRoot != null) {
                Game.instance.DestroyObject(_navDebugRoot);
            }
        }

        /// <summary>
        /// Activates or deactivates the debug root to match the flag on each call, and redraws only
        /// when the flag is on.
        /// </summary>
        public void DrawNavMesh() {
            _navDebugRoot.SetActive (showDebugNavMesh);
            if (showDebugNavMesh == false) {
                return;
            }
            _navMesh.Draw (_navDebugRoot.transform);
        }

        /// <summary>
        /// Any missing or out-of-bounds tile returns at once, while an invalid tile is only
        /// remembered, so out-of-bounds wins over invalid. A valid 1x1 wall-only module is also
        /// flipped as a side effect so that flipped is true exactly when the wall's orientation is
        /// eX.
        /// </summary>
        public eValidateTileId ValidateModulePos(GameModule module, Vector2i newIsoPos, Vector2i size) {
            bool invalidTile = false;

            for (int xx = size.x-1; xx >= 0; --xx) {
                for (int yy = size.y-1; yy >= 0; --yy) {
                    int curIsoX = newIsoPos.x + xx;
                    int curIsoY = newIsoPos.y + yy;
                    if (_layoutFloor.tiles.ContainsKey(curIsoX, curIsoY) == false) {
                        return eValidateTileId.eOutOfBounds;
                    }

                    eValidateTileId ret = ValidateModuleOnTile(module, _layoutFloor.tiles[curIsoX, curIsoY]);
                    if (ret == eValidateTileId.eOutOfBounds) {
                        return eValidateTileId.eOutOfBounds;
                    }

                    if (ret == eValidateTileId.eInvalid) {
                        invalidTile = true;
                    }
                }
            }

            if (invalidTile) {
                return eValidateTileId.eInvalid;
            }

            if (module.wallOnly && module.sizeX == 1 && module.sizeY == 1) {
                FloorTile flooreTile = _layoutFloor.tiles[newIsoPos.x, newIsoPos.y];
                bool flooreTileX = flooreTile.wallOrienttaion == eWallOrientation.eX;

                if (flooreTileX != module.flipped) {
                    module.Flip();
                }
            }

            return eValidateTileId.eValid;
        }

        /// <summary>
        /// Scans from the far corner back toward IsoPosition and returns the orientation of the
        /// first valid tile that has an X or Y wall. It returns eNoWall if none does, and skips
        /// missing tiles.
        /// </summary>
        public eWallOrientation GetWallOrientation(GameModule module) {
            for (int xx = module.sizeX-1; xx >= 0; --xx) {
                for (int yy = module.sizeY - 1; yy >= 0; --yy) {
                    int curIsoX = module.IsoPosition.x + xx;
                    int curIsoY = module.IsoPosition.y + yy;
                    if (_layoutFloor.tiles.ContainsKey(curIsoX, curIsoY) == false) {
                        continue;
                    }

                    eValidateTileId ret = ValidateModuleOnTile(module, _layoutFloor.tiles[curIsoX, curIsoY]);
                    if (ret == eValidateTileId.eValid) {
                        FloorTile flooreTile = _layoutFloor.tiles[curIsoX, curIsoY];
                        if (flooreTile.wallOrienttaion == eWallOrientation.eX || flooreTile.wallOrienttaion == eWallOrientation.eY) {
                            return flooreTile.wallOrienttaion;
                        }
                    }
                }
            }
            return eWallOrientation.eNoWall;
        }

        public eValidateTileId ValidateModulePos(Vector2i newIsoPos, GameModule module) {
            return ValidateModulePos(module, newIsoPos, new Vector2i(module.sizeX, module.sizeY));
        }

        public FloorTile GetFloorTile(Vector2i pos) {
            return _layoutFloor.tiles[pos.x, pos.y];
        }

        /// <summary>
        /// The root is created once and then cleared on later calls, and is kept inactive while the
        /// tiles are rebuilt. Each tile is drawn green if valid and red otherwise.
        /// </summary>
        public void ShowModuleFootPrint(GameModule module, Vector2i newIsoPos, Vector2i size) {
            if (_moduleFootprintRoot == null) {
                _moduleFootprintRoot = new GameObject();
                _moduleFootprintRoot.name = "FootPrintRoot";
                _moduleFootprintRoot.AddComponent<ModuleFootprintAnimRoot>();
            }
            else {
                Utils.DestroyChildren(_moduleFootprintRoot.transform, true);
            }
            _moduleFootprintRoot.transform.parent = module.transform.parent.parent;
            _moduleFootprintRoot.transform.localPosition = Vector3.zero;

            _moduleFootprintRoot.SetActive(false);

            for (int xx = 0; xx < size.x; ++xx) {
                for (int yy = 0; yy < size.y; ++yy) {
                    int curIsoX = xx + newIsoPos.x;
                    int curIsoY = yy + newIsoPos.y;

                    // A position with no tile yields null here, which ValidateModuleOnTile reports
                    // as eOutOfBounds, so that cell is drawn red.
                    FloorTile tile = _layoutFloor.tiles[curIsoX, curIsoY];

                    eValidateTileId tileValidation = ValidateModuleOnTile(module, tile);

                    GameObject clone = Game.instance.assets.CloneGameObject("placement_tile_opaque");
                    clone.transform.parent = _moduleFootprintRoot.transform;

                    // Positioned with the nav unit vectors, so cell (2,1) sits at 2*xUnitVector +
                    // yUnitVector = (-1.333, 2.3).
                    clone.transform.localPosition = xUnitVector * curIsoX + yUnitVector * curIsoY;
                    clone.name = string.Format("floor ({0},{1})", curIsoX, curIsoY);

                    clone.GetComponent<Renderer>().material.color = new Color(0.78f, 1f, 0.3f, 1f);

                    if (tileValidation != eValidateTileId.eValid) {
                        clone.GetComponent<Renderer>().material.color = new Color(1f, 0f, 0f, 1f);
                    }
                }
            }

            _moduleFootprintRoot.SetActive(true);
        }
	}
}
