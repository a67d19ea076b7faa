/*
 * Lets the player drag, flip and resize a preview wall along one of the two far edges of the
 * current floor, then stamps the chosen texture onto the registered wall tiles it covers. Mouse
 * and controller presses set a mode and record the press position, width and wall start. Update
 * then turns mouse travel into a new position or width each frame until the button is released.
 * UpdateMeshes is the shared step that rebuilds the four wall meshes to one width and moves the
 * right controller. Layout bounds are read from the floor in InitPos and kept until SetDirty is
 * called.
 */
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class WallPainter : BasePainter
	{
		/// <summary>
		/// Place drags the wall along its edge, scale resizes it from one controller, and idle
		/// ignores the mouse; the mode is set on press and cleared on release.
		/// </summary>
		private enum WallPainterMode
		{
			ePlaceWallMode,
			eScaleWallMode,
			eIdleMode
		}

		public ViewShop viewShop;
		public WallMesh wall;
		public WallMesh wallContour;
		public WallMesh wallShadow;
		public WallMesh painterCollider;
		public IsoPlacementGfxTile placement;
		public IsoPlacementGfxTile leftController;
		public IsoPlacementGfxTile rightController;

		private WallPainterMode _mode = WallPainterMode.eIdleMode;
		/// <summary>
		/// Taken together with _startPos on each press and in InitPos, so Update moves the wall by
		/// mouse travel from this point rather than by absolute mouse position.
		/// </summary>
		private Vector2i _startIsoMousePos;
		private int _scaleStartSize;
		private Vector2i _startPos;
		/// <summary>
		/// Written only by UpdateBoundingBox.
		/// </summary>
		private int _minX;
		private int _maxX;
		private int _minY;
		private int _maxY;
		/// <summary>
		/// Wall tiles keyed by iso x then y, filled through RegisterWall and read by Apply and
		/// GetTilesPlacement.
		/// </summary>
		private SparseCollections.Sparse2DMatrix<int, int, PickableMesh> _walls = new SparseCollections.Sparse2DMatrix<int, int, PickableMesh>();
		/// <summary>
		/// Material of the preview wall, cached on the first StartPaint; SetTexture and Apply use
		/// it, so StartPaint must run before either.
		/// </summary>
		private Material _tilesMaterial;
		/// <summary>
		/// Blocks repeated flips while the mouse stays on the flip edge; set again once the mouse
		/// is at least one tile from the drag start.
		/// </summary>
		private bool _canFlipAgain = true;

		private PainterController.PainterControllerDirection _scaleDirection;
		/// <summary>
		/// Floor bounds set in InitPos: min is the floor origin and max is origin plus floor size.
		/// </summary>
		private Vector2i _layoutMin;
		private Vector2i _layoutMax;

		private Animator _animator;

		/// <summary>
		/// False means the wall runs along y at x = _layoutMax.x; true means it runs along x at y =
		/// _layoutMax.y and the object is mirrored on x.
		/// </summary>
		private bool _flipped;
		/// <summary>
		/// Cleared by SetDirty so the next InitPos recomputes the bounds and re-places the wall.
		/// </summary>
		private bool _initialized;

		private void Awake()
		{
			_animator = GetComponent<Animator>();
		}

		public void RegisterWall(Vector2i pos, GameObject tile)
		{
			PickableMesh pickableMesh = tile.GetComponent<PickableMesh>();
			_walls[pos.x, pos.y] = pickableMesh;
		}

		override public void StartPaint()
		{
			if (_tilesMaterial == null)
			{
				// Renderer.material gives this renderer its own material instance, so changing its
				// texture affects only the preview wall.
				_tilesMaterial = wall.GetComponent<MeshRenderer>().material;
			}

			InitPos(true);
		}

		override public void SetTexture(Texture tex)
		{
			_tilesMaterial.mainTexture = tex;
		}

		override public void Apply()
		{
			// Walks isoWidth tiles from the wall start along y when unflipped or along x when
			// flipped, skipping unregistered positions; start (8,2) with width 3 unflipped touches
			// (8,2), (8,3) and (8,4).
			if (!_flipped)
			{
				for (int i = placement.isoPos.y; i < wall.isoWidth + placement.isoPos.y; i++)
				{
					if (_walls.ContainsKey(placement.isoPos.x, i))
					{
						_walls[placement.isoPos.x, i].SetTexture(_tilesMaterial.mainTexture);
					}
				}
			}
			else
			{
				for (int i = placement.isoPos.x; i < wall.isoWidth + placement.isoPos.x; i++)
				{
					if (_walls.ContainsKey(i, placement.isoPos.y))
					{
						_walls[i, placement.isoPos.y].SetTexture(_tilesMaterial.mainTexture);
					}
				}
			}

			_animator.SetTrigger("apply");

			// After each apply the preview shrinks back to one tile at the same start.
			ResetPlacement();
		}

		override public void ResetPlacement()
		{
			// Default set wall width to one
			UpdateMeshes(1);
		}

		override public string GetTilesPlacement()
		{
			// Builds gfxSizeX + gfxSizeY identifiers: first the row at y = sizeY along x, then the
			// column at x = sizeX along y, both offset by origin. A 3 by 2 floor at (0,0) reads
			// (0,2), (1,2), (2,2), (3,0), (3,1). Each position is read directly, so every edge
			// tile must be registered, and each texture name loses its leading "Wall" before the
			// lookup.
			string wallTiles = string.Empty;

			for (int i = 0; i < viewShop.currentFloor.gfxSizeX; i++)
			{
				Vector2i isoPos = new Vector2i(i, viewShop.currentFloor.gfxSizeY) + viewShop.currentFloor.origin;
				string tileName = _walls[isoPos.x, isoPos.y].textureName.Substring("Wall".Length);
				wallTiles += Game.instance.data.ShopCustomizationsMap[tileName].identifier;
			}

			for (int i = 0; i < viewShop.currentFloor.gfxSizeY; i++)
			{
				Vector2i isoPos = new Vector2i(viewShop.currentFloor.gfxSizeX, i) + viewShop.currentFloor.origin;
				string tileName = _walls[isoPos.x, isoPos.y].textureName.Substring("Wall".Length);
				wallTiles += Game.instance.data.ShopCustomizationsMap[tileName].identifier;
			}

			return wallTiles;
		}

		override public void Flip(bool updateCamera)
		{
			_flipped = !_flipped;
			// Mirroring the x scale makes the same meshes face the other edge.
			transform.localScale = new Vector3(_flipped ? -1 : 1, 1, 1);

			if (!_flipped)
			{
				// Moving to the y edge: width is capped to the floor's y extent, the old x becomes
				// the new y capped so the wall still ends inside the floor, and x is pinned to the
				// edge. With y bounds 0 to 6, width 4 and old x 5, y becomes min(5, 2) = 2.
				wall.isoWidth = Mathf.Min(wall.isoWidth, _layoutMax.y - _layoutMin.y);
				placement.isoPos.y = Mathf.Min(placement.isoPos.x, _layoutMax.y - wall.isoWidth);
				placement.isoPos.x = _layoutMax.x;
			}
			else
			{
				// Same steps for the x edge.
				wall.isoWidth = Mathf.Min(wall.isoWidth, _layoutMax.x - _layoutMin.x);
				placement.isoPos.x = Mathf.Min(placement.isoPos.y, _layoutMax.x - wall.isoWidth);
				placement.isoPos.y = _layoutMax.y;
			}

			placement.isoPos.Max(_layoutMin);

			UpdateMeshes(wall.isoWidth);

			// Unless SetDirty was called, this only resets the drag start to the new position,
			// shows the painter and, if asked, moves the camera.
			InitPos(updateCamera);
		}

		override public void OnControllerDown(PainterController.PainterControllerDirection direction)
		{
			// Records mouse, width, position and direction for GetIsoPosAndSize and locks the
			// camera.
			_mode = WallPainterMode.eScaleWallMode;
			_startIsoMousePos = viewShop.currentFloor.GetFloorIsoPosFromMouse();
			_scaleStartSize = wall.isoWidth;
			_startPos = placement.isoPos;
			_scaleDirection = direction;
			IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
		}

		void Update()
		{
			switch (_mode)
			{
			case WallPainterMode.ePlaceWallMode:
				Vector2i floorIsoPosFromMouse = viewShop.currentFloor.GetFloorIsoPosFromMouse();

				// Mouse on the other wall's edge: flip once, then skip following the mouse this
				// frame.
				if ((!_flipped && floorIsoPosFromMouse.y == _layoutMax.y)
					|| (_flipped && floorIsoPosFromMouse.x == _layoutMax.x))
				{
					if (_canFlipAgain)
					{
						_canFlipAgain = false;
						Flip(false);
					}
					return;
				}

				// New position is the press position plus mouse travel in tiles.
				Vector2i diff = floorIsoPosFromMouse - _startIsoMousePos;
				placement.isoPos = _startPos + diff;
				placement.isoPos.Max(_layoutMin);

				// make sure only one flip is triggerd per down 
				if (diff.SquareLenght() >= 1)
				{
					_canFlipAgain = true;
				}

				// Clamped below layoutMax minus width on both axes, then the fixed axis is pinned
				// to the floor edge, which equals _layoutMax while the floor is unchanged since
				// InitPos.
				if (!_flipped)
				{
					placement.isoPos.Min(_layoutMax - new Vector2i(wall.isoWidth, wall.isoWidth));
					placement.isoPos.x = viewShop.currentFloor.gfxSizeX + viewShop.currentFloor.origin.x;
				}
				else
				{
					placement.isoPos.Min(_layoutMax - new Vector2i(wall.isoWidth, wall.isoWidth));
					placement.isoPos.y = viewShop.currentFloor.gfxSizeY + viewShop.currentFloor.origin.y;
				}

				placement.PlaceFromIsoPos();
				break;
			case WallPainterMode.eScaleWallMode:
				{
					// Position and size are measured from the controller press, not from the
					// previous frame.
					Vector2i deltaMouse = viewShop.currentFloor.GetFloorIsoPosFromMouse() - _startIsoMousePos;
					Vector2i newPos;
					int newSize;
					GetIsoPosAndSize(deltaMouse, out newPos, out newSize);

					placement.isoPos = newPos;
					placement.isoPos.Max(_layoutMin);

					UpdateMeshes(newSize);
				}
				break;
			}

			// when all is done, switch back to regular mode
			if (Input.GetMouseButtonUp(0))
			{
				_mode = WallPainterMode.eIdleMode;
			}
		}

		private void UpdateMeshes(int newSize)
		{
			// All four meshes get the same width so preview, contour, shadow and collider stay
			// aligned.
			placement.PlaceFromIsoPos();

			wall.isoWidth = newSize;
			wall.UpdateMeshAndCollider();

			wallContour.isoWidth = newSize;
			wallContour.UpdateMeshAndCollider();

			wallShadow.isoWidth = newSize;
			wallShadow.UpdateMeshAndCollider();

			painterCollider.isoWidth = newSize;
			painterCollider.UpdateMeshAndCollider();

			UpdateControllers();
		}

		public void SetDirty()
		{
			_initialized = false;
		}

		private void InitPos(bool updateCamera)
		{
			if (!_initialized)
			{
				// A new wall starts one tile wide on the far edge, in the mouse's row or column.
				Vector2i layoutPos = viewShop.currentFloor.GetFloorIsoPosFromMouse();
				_layoutMin = viewShop.currentFloor.origin;
				_layoutMax = _layoutMin + new Vector2i(viewShop.currentFloor.gfxSizeX, viewShop.currentFloor.gfxSizeY);

				if (!_flipped)
				{
					placement.isoPos = new Vector2i(_layoutMax.x, layoutPos.y);
				}
				else
				{
					placement.isoPos = new Vector2i(layoutPos.x, _layoutMax.y);
				}

				_initialized = true;
				UpdateMeshes(1);
				placement.isoPos.Max(_layoutMin);
				placement.PlaceFromIsoPos();
			}
			// Runs on every call, so a later drag starts from the current wall position.
			_startPos = placement.isoPos;
			_startIsoMousePos = placement.isoPos;

			gameObject.SetActive(true);

			if (updateCamera)
			{
				IsoCamera.currentIsoCam.SetWantedZoomAndPosition(IsoCamera.currentIsoCam.zoom, wall.transform.position.x, wall.transform.position.y, 5);
			}
		}

		override protected void OnInputMouseUpAsButton()
		{
			_mode = WallPainterMode.eIdleMode;
		}

		override protected void OnInputMouseUpAfterDrag()
		{
			_mode = WallPainterMode.eIdleMode;
		}

		override protected void OnInputMouseDown()
		{
			_mode = WallPainterMode.ePlaceWallMode;
			IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
			_startIsoMousePos = viewShop.currentFloor.GetFloorIsoPosFromMouse();
			_startPos = placement.isoPos;
		}

		/// <summary>
		/// Calculates the new size by moving the left or right controller.
		/// </summary>
		/// <param name="deltaMouse">Current mousePos - iso mouse pos when wall painter was started.</param>
		/// <param name="newPos">New iso pos where the wall should be shown.</param>
		/// <param name="newSize">New size of the wall.</param>
		private void GetIsoPosAndSize(Vector2i deltaMouse, out Vector2i newPos, out int newSize)
		{
			// Starts from the press values, so a direction other than left or right leaves
			// position and size unchanged.
			newPos = _startPos;
			newSize = _scaleStartSize;

			switch (_scaleDirection)
			{
			case PainterController.PainterControllerDirection.eLeft:
				if (!_flipped)
				{
					// calculate position for left controller
					newPos = _startPos + new Vector2i(0, deltaMouse.y);
					newPos.Max(_layoutMin);
					// The start may move up to the tile before the far end, keeping at least one
					// tile, and size drops by the same movement so the far end stays fixed. Start
					// y 4, size 3 and mouse -2 give y 2 and size 5; mouse +5 gives y 6 and size 1.
					newPos.Min(_startPos + new Vector2i(0, _scaleStartSize - 1));

					// calculate new size for left controller
					int movement = newPos.y - _startPos.y;
					newSize = _scaleStartSize - movement;
				}
				else
				{
					// calculate position for left controller
					newPos = _startPos + new Vector2i(deltaMouse.x, 0);
					newPos.Max(_layoutMin);
					newPos.Min(_startPos + _scaleStartSize - new Vector2i(1, 0));

					// calculate new size for left controller
					int movement = newPos.x - _startPos.x;
					newSize = _scaleStartSize - movement;
				}
				break;
			case PainterController.PainterControllerDirection.eRight:
				if (!_flipped)
				{
					// calculate new size for right controller
					newSize = _scaleStartSize + deltaMouse.y;
					// The right controller keeps the start fixed: width is at least one and at
					// most the distance to the layout edge. Start y 2, max y 8, size 3 and mouse
					// +10 give min(13, 6) = 6.
					newSize = Mathf.Max(newSize, 1);

					int maxLengthY = _layoutMax.y - _startPos.y;
					newSize = Mathf.Min(newSize, maxLengthY);
				}
				else
				{
					// calculate new size for right controller
					newSize = _scaleStartSize + deltaMouse.x;
					newSize = Mathf.Max(newSize, 1);

					int maxLengthX = _layoutMax.x - _startPos.x;
					newSize = Mathf.Min(newSize, maxLengthX);
				}
				break;
			}
		}

		private void UpdateBoundingBox()
		{
			// The sentinels lose to the first comparison; the box spans position plus and minus
			// width on both axes, so x 5 with width 2 gives x from 3 to 7.
			_minX = _minY = 10000;
			_maxX = _maxY = -10000;

			_maxX = Mathf.Max(_maxX, placement.isoPos.x);
			_maxX = Mathf.Max(_maxX, placement.isoPos.x + wall.isoWidth);
			_maxX = Mathf.Max(_maxX, placement.isoPos.x - wall.isoWidth);

			_maxY = Mathf.Max(_maxY, placement.isoPos.y);
			_maxY = Mathf.Max(_maxY, placement.isoPos.y + wall.isoWidth);
			_maxY = Mathf.Max(_maxY, placement.isoPos.y - wall.isoWidth);

			_minX = Mathf.Min(_minX, placement.isoPos.x);
			_minX = Mathf.Min(_minX, placement.isoPos.x + wall.isoWidth);
			_minX = Mathf.Min(_minX, placement.isoPos.x - wall.isoWidth);

			_minY = Mathf.Min(_minY, placement.isoPos.y);
			_minY = Mathf.Min(_minY, placement.isoPos.y + wall.isoWidth);
			_minY = Mathf.Min(_minY, placement.isoPos.y - wall.isoWidth);
		}

		private void UpdateControllers()
		{
			// Only the right controller follows the width, at (0, width) in both flip states; the
			// left controller is not moved here.
			rightController.isoPos = new Vector2i(0, wall.isoWidth);
			rightController.PlaceFromIsoPos();
		}
	}
}
