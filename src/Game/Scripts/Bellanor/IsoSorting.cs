/*
 * Gives each iso object a bounding box on the grid and turns its isoDepth into a local z position.
 * While enabled, it is registered in the Bootstrap cache of active sorters. Start picks the source
 * of the bounds: a GameModule first, then a BaseAI, then an IsoPlacement, and it turns sorting off
 * if none is found. UpdateBounds refreshes min and max, and for static objects it asks the
 * SortingManager to redo static sorting; UpdateSorting then applies the depth.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public class IsoSorting : MonoBehaviour 
	{
		public int ForceSortingOrder;
		public Vector2 min;
		public Vector2 max;
		private Vector2 _lastMin;
		public bool isSinglePoint;
		public int pickingOffset;
		public bool visited;
		public int isoDepth;
		public List<IsoSorting> _nodesBehind = new List<IsoSorting> ();
		public bool CanSort
		{
			get;
			set;
		}

		public bool isShopKeeper { get {return _isShopKeeper; } }
		public int layer { get; set; }

		public void OnEnable()
		{
			Bootstrap.RegisterObject(Bootstrap.ObjectCacheType.ActiveIsoSorting, this);
		}

		public void OnDisable()
		{
			Bootstrap.UnRegisterObject(Bootstrap.ObjectCacheType.ActiveIsoSorting, this, false);
		}

		public bool IsAi()
		{
			return _ai != null;
		}

		public bool HasMoved()
		{
			// Only AI objects count as moving: static objects always return false, and an AI has
			// moved when min changed during the last UpdateBounds.
			if (IsAi())
			{
				return !Utils.InaccurateEquals(_lastMin, min);
			}
			return false;
		}

		public void UpdateBounds()
		{
			bool staticObjectUpdated = false;
			if (_gameModule != null)
			{
				min = new Vector2(_gameModule.IsoPosition.x, _gameModule.IsoPosition.y);
				max = min + new Vector2(_gameModule.sizeX, _gameModule.sizeY);
				staticObjectUpdated = true;
            }
			else if (_ai != null)
			{
				// The previous min is kept so that HasMoved can compare against it.
				_lastMin = min;
				Floor.GetIsoPosFromLocalPos(transform.localPosition, out min.x, out min.y);
				max = min;
				// An AI occupies a single point, so max equals min.
				isSinglePoint = true;
			}
            else if(_isoPlacement != null && !_isoPlacement.lockPosition)
            {
				min = new Vector2(_isoPlacement.isoPos.x, _isoPlacement.isoPos.y);
				max = min + new Vector2(_isoPlacement.sizeX, _isoPlacement.sizeY);
				staticObjectUpdated = true;
			}
            else
            {
                // Locked placements and objects with no known source drop out of sorting.
                CanSort = false;
			}

			if (staticObjectUpdated)
			{
				// A change to a static object affects the shared order, so static sorting is
				// redone after each such update.
				var sorting = Bootstrap.instance.GetSingleObject(Bootstrap.ObjectCacheType.SortingManager) as SortingManager;
				sorting.UpdateStaticSorting();
			}
		}

		private BaseAI _ai;
		private GameModule _gameModule;
		private IsoPlacement _isoPlacement;
		private List<Renderer> _renderers;
		private bool _isShopKeeper = false;
		public const int SORTING_LAYERS = 50;
		public const int SORTING_LAYERS_SHOP_KEEPER = 25;
		public const int SORTING_LAYERS_BASE_AI = 5;
		public const float Z_LAYER_OFFSET = 0.01f; 

		void Start () 
		{
			CanSort = true;
			layer = 0;
			_renderers = new List<Renderer>();
			_renderers.AddRange(GetComponentsInChildren<Renderer>());
			if (gameObject.GetComponent<GameModule>() != null)
			{
				_gameModule = gameObject.GetComponent<GameModule>();
			}
			else if (GetComponent<BaseAI>() != null)
			{
				_ai = GetComponent<BaseAI> ();
				_isShopKeeper = GetComponent<ShopKeeperAI>() != null;
				isSinglePoint = true;
			}
			else if (GetComponent<IsoPlacement>() != null)
			{
				_isoPlacement = GetComponent<IsoPlacement> ();
			}
			else
			{
				CanSort = false;
			}
            
			UpdateBounds();
			UpdateSorting ();
		}

		public void UpdateSorting()
		{
			foreach(Renderer renderer in _renderers)
			{
				// Every renderer is set to ForceSortingOrder, and the null check skips renderers
				// destroyed since Start.
				if(renderer && renderer.sortingOrder != ForceSortingOrder)
				{
					renderer.sortingOrder = ForceSortingOrder;
				}
			}

			if (CanSort && ForceSortingOrder == 0)
			{
				// Each depth step spans SORTING_LAYERS slots of Z_LAYER_OFFSET; isoDepth 3 and
				// layer 2 give -1.5 - 0.02 = -1.52. Layers 0 to 49 stay within one depth step, and
				// a non-zero ForceSortingOrder leaves z alone.
				float z = isoDepth * SORTING_LAYERS * -Z_LAYER_OFFSET - layer * Z_LAYER_OFFSET;
				if(transform.localPosition.z != z)
				{
					transform.localPosition = new Vector3(transform.localPosition.x, transform.localPosition.y, z);
				}																						  
			}
		}
	}
}
