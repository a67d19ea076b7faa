/*
 * Base for isometric world views, shared by subclasses that supply WorldName and the current
 * floor. Start loads the wall and grass prefabs and adds a debug root under the view. It also
 * creates environment and NPC roots under the existing WorldRoot child, finds the IsoCamera child
 * and restores its saved state. Once a floor is set, Update asks it to redraw its nav mesh every
 * 20 frames. UpdateNavMesh registers a nav mesh root with the floor and records each route's
 * endpoints, and GetIsoWorldPath later returns one of those routes at random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	public abstract class ViewIsoWorldBase : View
	{
		/// <summary>
		/// Start and end iso grid positions of one nav mesh route.
		/// </summary>
		protected class IsoWorldPath
		{
			public Vector2i startPos;

			public Vector2i endPos;
		}

		public Camera _camera;

		public const string WALL_GAMEOBJECT = "StoreWall";

		protected Floor _currentFloor;

		protected GameObject _debugRoot;

		protected GameObject _worldRoot;

		protected GameObject _npcsRoot;

		protected GameObject _envRoot;

		protected IsoCamera _isoCamera;

		protected bool _showDebug;

		protected UnityEngine.Object _wallResource;

		protected UnityEngine.Object _wallCornerResource;

		protected UnityEngine.Object _grassBorderResource;

		protected UnityEngine.Object _grassUpCornerResource;

		protected UnityEngine.Object _grassLeftCornerResource;

		protected AsyncGameobjectLoader[] _asynNodes;

		public GameObject moduleMoveBase;

		public float minFocus = 2.2f;

		public float maxFocus = 1.2f;

		private int _frameId;

		private List<ViewIsoWorldBase.IsoWorldPath> _paths = new List<ViewIsoWorldBase.IsoWorldPath>();

		public Floor currentFloor
		{
			get
			{
				return this._currentFloor;
			}
		}

		protected bool isCameraDisabled
		{
			get
			{
				// False when there is no IsoCamera, so it is true only for an existing camera
				// whose Camera component is disabled.
				return this._isoCamera != null && !this._isoCamera.GetComponent<UnityEngine.Camera>().enabled;
			}
		}

		/// <summary>
		/// Key under which camera state is loaded in Start, so it must be valid before Start runs.
		/// </summary>
		protected abstract string WorldName
		{
			get;
		}

		protected virtual void Start()
		{
			this._wallResource = Game.instance.assets.LoadGameObject("StoreWall");
			this._wallCornerResource = Game.instance.assets.LoadGameObject("StoreWallCorner");
			this._grassBorderResource = Game.instance.assets.LoadGameObject("grass_sidewalk");
			this._grassUpCornerResource = Game.instance.assets.LoadGameObject("grass_upcorner");
			this._grassLeftCornerResource = Game.instance.assets.LoadGameObject("grass_leftcorner");
			this._debugRoot = new GameObject();
			this._debugRoot.transform.parent = base.transform;
			this._debugRoot.transform.localPosition = new Vector3(21f, 51f);
			this._debugRoot.name = "debugRoot";
			// The view needs children named WorldRoot and IsoCamera; if either is missing, Find
			// returns null and the following access throws.
			this._worldRoot = base.transform.Find("WorldRoot").gameObject;
			this._envRoot = new GameObject();
			this._envRoot.name = "EnvironmentRoot";
			this._envRoot.transform.parent = this._worldRoot.transform;
			this._envRoot.transform.localPosition = Vector3.zero;
			this._npcsRoot = new GameObject();
			this._npcsRoot.name = "NPCsRoot";
			this._npcsRoot.transform.parent = this._worldRoot.transform;
			this._npcsRoot.transform.localPosition = new Vector3(0f, 0f, 0f);
			this._camera = base.transform.Find("IsoCamera").gameObject.GetComponent<UnityEngine.Camera>();
			this._isoCamera = this._camera.GetComponent<IsoCamera>();
			Game.instance.persistentData.LoadCamera(this.WorldName, this._isoCamera);
		}

		protected virtual void Update()
		{
			if (this._currentFloor != null)
			{
				this._frameId++;
				// With the counter starting at 0, the redraw runs on frames 20, 40, 60 and so on
				// after a floor is set.
				if (this._frameId % 20 == 0)
				{
					this._currentFloor.DrawNavMesh();
				}
			}
		}

		public void ActionShowNavMesh()
		{
			// Sets a static flag on Floor, so it applies to every floor and not just this view's.
			Floor.showDebugNavMesh = true;
		}

		protected void UpdateNavMesh(Transform navMeshRoot)
		{
			// Requires _currentFloor to be set beforehand.
			this._currentFloor.AddNavMesh(navMeshRoot);
			// The list is replaced rather than extended, so only routes from the latest root
			// remain.
			this._paths = new List<ViewIsoWorldBase.IsoWorldPath>();
			foreach (Transform transform in navMeshRoot)
			{
				ViewIsoWorldBase.IsoWorldPath isoWorldPath = new ViewIsoWorldBase.IsoWorldPath();
				// Each direct child of the root is one route, and its first and last children,
				// which must carry IsoPlacement, give the endpoints; a route with one child has
				// equal start and end.
				isoWorldPath.startPos = transform.GetChild(0).GetComponent<IsoPlacement>().isoPos;
				isoWorldPath.endPos = transform.GetChild(transform.childCount - 1).GetComponent<IsoPlacement>().isoPos;
				this._paths.Add(isoWorldPath);
			}
		}

		protected ViewIsoWorldBase.IsoWorldPath GetIsoWorldPath()
		{
			if (this._paths.Count > 0)
			{
				// The int overload of Random.Range excludes the maximum, so with 3 routes the
				// index is 0, 1 or 2.
				int index = UnityEngine.Random.Range(0, this._paths.Count);
				return this._paths[index];
			}
			// Returns null until UpdateNavMesh has recorded at least one route, so callers must
			// handle that case.
			return null;
		}
	}
}
