/*
 * Models the store's isometric floor tiles and a navigation mesh of nodes kept in a sparse 2D grid
 * for A* pathfinding. Tiles and nodes both turn integer iso coordinates into a world position
 * using Floor's two unit vectors. NavMesh wraps the sparse matrix and a StorePathFinder. Nodes set
 * through its indexer are stored and also added to the pathfinder, so searches can reach them. The
 * pathfinder gives fixed step costs into occupied or blocked nodes instead of excluding them, and
 * Draw shows each node's state as a debug sprite.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public struct FloorType {
		public bool walkable {get; set;}
		public string debugPrefab;
		public eFloorId floorId;
		public bool canPlaceModule;
	}

	public class FloorTile {
		public int isoX;
		public int isoY;
		public Vector3 position;
		public eWallType wallType;
		public eWallOrientation wallOrienttaion;
		public FloorType floorType{get; set;}
		public PlacementTile placementTile;
		public Module[] CurrentModule = new Module[4];

		public FloorTile(FloorType type, int x, int y) {
			floorType = type;
			isoX = x;
			isoY = y;
			// For x=2, y=1 the position is 2*xUnitVector + 1*yUnitVector.
			position = (float)x * Floor.xUnitVector + (float)y * Floor.yUnitVector;
		}
	}

	public class NavMeshNode : IPathNode<NavMeshNode> {
		public bool walkable {get; set;}
		public BaseAI baseAI{get; set;} // only one AI per node
		public bool blocked{get; set;} // obstacles like trees etc.
		public bool anchor{get; set;}

		public Vector2i isoPosition;
		public eFloorId floorId;
		public Vector3 position;
		public bool spawnable;
		public bool canSpawn;


		public NavMeshNode(Vector2i isoPos, eFloorId id) {
            isoPosition = isoPos;
			floorId = id;
			walkable = true;
			blocked = false;
			anchor = false;
			position = (float)isoPos.x * Bellanor.Floor.xUnitVector + (float)isoPos.y * Bellanor.Floor.yUnitVector;
			// nodes that are multiples of 3,2 are possible spawn points for the encounter
			if (isoPos.x % 3 == 0 && isoPos.y % 2 == 0) {
				spawnable = true;
			}
		}
        
        /// <summary>
        /// This clears the blocked and anchor marks but leaves baseAI and the spawn flags as they
        /// are.
        /// </summary>
        public void UpdateFromTile(FloorTile tile, bool bWalkable) {
			floorId = tile.floorType.floorId;
			walkable = bWalkable;
			blocked = false;
			anchor = false;
        }

		/// <summary>
		/// This only checks walkability and ignores occupants and obstacles, which NeighborDistance
		/// handles through cost.
		/// </summary>
		public bool IsWalkable(IPathNode<NavMeshNode> nodeFrom) {
			return walkable;
		}

		public bool IsFree() {
			// This is stricter than IsWalkable: the node must be walkable, have no AI, and be
			// neither blocked nor an anchor.
			return walkable && baseAI == null && !blocked && !anchor;
		}
		
	}

	public class StorePathFinder : SpatialAStar<NavMeshNode, NavMeshNode>
	{
		public StorePathFinder(SparseCollections.Sparse2DMatrix<int, int, NavMeshNode> navMesh) : base(navMesh)
		{}

		protected override double NeighborDistance(SpatialAStar<NavMeshNode, NavMeshNode>.PathNode inStart, SpatialAStar<NavMeshNode, NavMeshNode>.PathNode inEnd)
		{
			// Things are considered closer or farther if they have ai, or are blocked
			if (inEnd.UserContext.baseAI != null) {
				return 50;
			}
			else if (inEnd.UserContext.blocked) {
				return 100;
			}
			return base.NeighborDistance(inStart, inEnd);
		}
	}

	class NavMesh
	{
		public NavMesh(SparseCollections.Sparse2DMatrix<int, int, NavMeshNode> navMesh)
		{
			_navMesh = navMesh;
			_aStar = new StorePathFinder(_navMesh);
		}
		public LinkedList<NavMeshNode> Search(Vector2i start, Vector2i end)
		{
			return _aStar.Search(start, end, null);
		}
		public Dictionary<SparseCollections.ComparableTuple2<int, int>, NavMeshNode>.ValueCollection Nodes {
			get { return _navMesh.Values; }
		}
		public NavMeshNode this[int x,int y]
		{
			get { return _navMesh[x,y]; }
			// Writing to both keeps the matrix and the pathfinder in step.
			set {
				_navMesh[x,y] = value;
				_aStar.AddNode(x,y,value);
			}
		}

		public void Draw(Transform navDebugRoot)
		{
			foreach(NavMeshNode node in _navMesh.Values) {
				var subName = string.Format("{0}_{1}", node.isoPosition.x, node.isoPosition.y);
				// An existing child named "x_y" is reused, so repeated calls recolor sprites
				// instead of duplicating them.
				Transform t = navDebugRoot.transform.Find(subName);
				GameObject box = null;
				if (t != null) {
					box = t.gameObject;
				}
				else {
					box = new GameObject();
					box.name = subName;
					SpriteRenderer r = box.AddComponent<SpriteRenderer>();
					IsoSorting iso = box.AddComponent<IsoSorting>();
					iso.ForceSortingOrder = 10000;
					r.sprite = Game.instance.assets.GetTexture("navMeshNode");
					box.transform.parent = navDebugRoot.transform;
					box.transform.localPosition = node.position;
				}

				SpriteRenderer sr = box.GetComponent<SpriteRenderer>(); 
				box.transform.localScale = new Vector3(2f,2f);
				sr.color = Color.green;
				// Later checks override earlier colors, in this order: AI cyan, anchor black,
				// blocked red, canSpawn magenta, then green.
				if (node.canSpawn) {
					sr.color = Color.magenta;
				}
				if (node.blocked) {
					sr.color = Color.red;
				}
				if (node.anchor) {
					sr.color = Color.black;
				}
				if (node.spawnable) {
					box.transform.localScale = new Vector3(3f,3f);
				}
				if (node.baseAI != null) {
					sr.color = Color.cyan;
				}
			}
			
		}

		private SparseCollections.Sparse2DMatrix<int, int, NavMeshNode> _navMesh;
		private StorePathFinder _aStar;
	}
}
