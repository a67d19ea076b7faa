/*
 * Keeps a movable, resizable tile rectangle on the current shop floor and paints through it. The
 * input callbacks (OnInputMouseDown, OnControllerDown) record the mouse floor position and the
 * rectangle's start position and size, then set the mode. While the mode is not idle, Update
 * recomputes the rectangle each frame from the mouse offset against that record. Every change goes
 * through Place, which clamps the rectangle to the floor and redraws the area and its handles.
 * Apply and GetTilesPlacement only see tiles that were first given to RegisterTile.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Bellanor
{
	// Shop editor painter for the floor: a rectangle of floor tiles (placement, sizeX x sizeY) that the player
	// drags over the shop floor and resizes with the controllers; Apply puts the chosen texture on the
	// tiles under it. GetTilesPlacement gives the floor layout: one identifier per tile, column by column.
	public class FloorPainter : BasePainter
	{
		private enum FloorPainterMode
		{
			ePlaceMode,
			eScaleMode,
			eIdleMode
		}

		public ViewShop viewShop;
		public IsoPlacementGfxTile placement;
		public IsoPlacementGfxTile upController;
		public IsoPlacementGfxTile downController;
		public IsoPlacementGfxTile leftController;
		public IsoPlacementGfxTile rightController;

		/// <summary>
		/// Stays idle until a press on the rectangle (place) or on a handle (scale), and Update
		/// does nothing while idle.
		/// </summary>
		private FloorPainterMode _mode = FloorPainterMode.eIdleMode;
		private readonly Dictionary<long, PickableMesh> _tiles = new Dictionary<long, PickableMesh>();
		private Texture _texture;
		/// <summary>
		/// These values are recorded when a drag starts, and Update measures the total mouse offset
		/// against them rather than the previous frame.
		/// </summary>
		private Vector2i _startIsoMousePos;
		private Vector2i _startPos;
		private int _startSizeX;
		private int _startSizeY;
		private PainterController.PainterControllerDirection _scaleDirection;
		private bool _initialized;

		private static long Key(int x, int y)
		{
			// Puts x in the high 32 bits and y in the low 32 bits; the uint cast keeps a negative
			// y from sign-extending over x, so (2, -1) gives 0x00000002FFFFFFFF.
			return ((long)x << 32) | (uint)y;
		}

		public void RegisterTile(Vector2i pos, GameObject tile)
		{
			// A later registration at the same position replaces the earlier one; a null entry is
			// skipped by Apply and GetTilesPlacement.
			_tiles[Key(pos.x, pos.y)] = tile.GetComponent<PickableMesh>();
		}

		override public void StartPaint()
		{
			// Only the first call centres the rectangle, so origin (0,0) on a 10x8 floor gives
			// (5,4); later calls keep the last position but still shrink it to one tile.
			if (!_initialized)
			{
				var floor = viewShop.currentFloor;
				placement.isoPos = floor.origin + new Vector2i(floor.gfxSizeX / 2, floor.gfxSizeY / 2);
				_initialized = true;
			}
			ResetPlacement();
			gameObject.SetActive(true);
		}

		override public void SetTexture(Texture texture)
		{
			_texture = texture;
		}

		override public void Apply()
		{
			if (_texture == null)
				return;
			// Covers isoPos up to isoPos+size-1 on each axis, so isoPos (3,4) with size 2x1 paints
			// (3,4) and (4,4).
			for (int x = placement.isoPos.x; x < placement.isoPos.x + placement.sizeX; ++x)
			{
				for (int y = placement.isoPos.y; y < placement.isoPos.y + placement.sizeY; ++y)
				{
					PickableMesh tile;
					if (_tiles.TryGetValue(Key(x, y), out tile) && tile != null)
						tile.SetTexture(_texture);
				}
			}
			ResetPlacement();
		}

		override public void ResetPlacement()
		{
			placement.sizeX = 1;
			placement.sizeY = 1;
			Place();
		}

		override public string GetTilesPlacement()
		{
			var floor = viewShop.currentFloor;
			var sb = new StringBuilder();
			// Walks x in the outer loop and y in the inner one; unregistered tiles and names
			// without customization data add nothing, so the result can hold fewer identifiers
			// than tiles.
			for (int i = 0; i < floor.gfxSizeX; ++i)
			{
				for (int j = 0; j < floor.gfxSizeY; ++j)
				{
					Vector2i pos = new Vector2i(i, j) + floor.origin;
					PickableMesh tile;
					if (!_tiles.TryGetValue(Key(pos.x, pos.y), out tile) || tile == null)
						continue;
					string name = tile.textureName;
					ShopCustomizationData data;
					// If the name is not found as is and it starts with "Floor", that prefix is
					// removed and the lookup is tried again.
					if (!Game.instance.data.ShopCustomizationsMap.TryGetValue(name, out data) && name.StartsWith("Floor"))
						Game.instance.data.ShopCustomizationsMap.TryGetValue(name.Substring("Floor".Length), out data);
					if (data != null)
						sb.Append(data.identifier);
				}
			}
			return sb.ToString();
		}

		// A floor has no orientation: flipping only swaps the width and depth of the rectangle.
		override public void Flip(bool updateCamera)
		{
			int sizeX = placement.sizeX;
			placement.sizeX = placement.sizeY;
			placement.sizeY = sizeX;
			Place();
			if (updateCamera)
				IsoCamera.currentIsoCam.SetWantedZoomAndPosition(IsoCamera.currentIsoCam.zoom, placement.transform.position.x, placement.transform.position.y, 5);
		}

		override public void OnControllerDown(PainterController.PainterControllerDirection direction)
		{
			_mode = FloorPainterMode.eScaleMode;
			_startIsoMousePos = viewShop.currentFloor.GetFloorIsoPosFromMouse();
			_startPos = placement.isoPos;
			_startSizeX = placement.sizeX;
			_startSizeY = placement.sizeY;
			_scaleDirection = direction;
			// The camera is locked for the drag; OnInputMouseDown does the same.
			IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
		}

		void Update()
		{
			if (_mode == FloorPainterMode.eIdleMode)
				return;

			Vector2i delta = viewShop.currentFloor.GetFloorIsoPosFromMouse() - _startIsoMousePos;
			if (_mode == FloorPainterMode.ePlaceMode)
			{
				placement.isoPos = _startPos + delta;
			}
			else
			{
				// eRight and eLeft grow the far edges on x and y; eUp and eDown move the near
				// edge, capped so at least one tile stays. For eUp with start x 5, size 3 and
				// delta 4, x becomes 5+min(4,2)=7 and size 1; with delta -2, x becomes 3 and size
				// 5.
				switch (_scaleDirection)
				{
				case PainterController.PainterControllerDirection.eRight:
					placement.sizeX = Mathf.Max(1, _startSizeX + delta.x);
					break;
				case PainterController.PainterControllerDirection.eLeft:
					placement.sizeY = Mathf.Max(1, _startSizeY + delta.y);
					break;
				case PainterController.PainterControllerDirection.eUp:
					placement.isoPos = new Vector2i(_startPos.x + Mathf.Min(delta.x, _startSizeX - 1), _startPos.y);
					placement.sizeX = _startSizeX - (placement.isoPos.x - _startPos.x);
					break;
				case PainterController.PainterControllerDirection.eDown:
					placement.isoPos = new Vector2i(_startPos.x, _startPos.y + Mathf.Min(delta.y, _startSizeY - 1));
					placement.sizeY = _startSizeY - (placement.isoPos.y - _startPos.y);
					break;
				}
			}
			Place();

			// A left-button release also ends the drag here, as well as in the mouse-up callbacks.
			if (Input.GetMouseButtonUp(0))
				_mode = FloorPainterMode.eIdleMode;
		}

		// Keeps the rectangle on the floor and shows it there.
		private void Place()
		{
			var floor = viewShop.currentFloor;
			Vector2i min = floor.origin;
			Vector2i max = floor.origin + new Vector2i(floor.gfxSizeX, floor.gfxSizeY);
			// Size is clamped before position, so the range upper bound max-size is never below
			// min; for origin x 0, width 10 and size 4, x stays within 0..6.
			placement.sizeX = Mathf.Clamp(placement.sizeX, 1, floor.gfxSizeX);
			placement.sizeY = Mathf.Clamp(placement.sizeY, 1, floor.gfxSizeY);
			placement.isoPos = new Vector2i(
				Mathf.Clamp(placement.isoPos.x, min.x, max.x - placement.sizeX),
				Mathf.Clamp(placement.isoPos.y, min.y, max.y - placement.sizeY));
			placement.PlaceFromIsoPos();
			IsoMesh area = GetComponent<IsoMesh>();
			area.sizeX = placement.sizeX;
			area.sizeY = placement.sizeY;
			area.UpdateMeshAndCollider();
			UpdateControllers();
		}

		// Each handle stands on the tile beside the middle of the side that it moves.
		private void UpdateControllers()
		{
			// For a 4x3 rectangle the handles go to up (-1,1), down (2,-1), left (2,3) and right
			// (4,1).
			upController.isoPos = new Vector2i(-1, placement.sizeY / 2);
			downController.isoPos = new Vector2i(placement.sizeX / 2, -1);
			leftController.isoPos = new Vector2i(placement.sizeX / 2, placement.sizeY);
			rightController.isoPos = new Vector2i(placement.sizeX, placement.sizeY / 2);
			upController.PlaceFromIsoPos();
			downController.PlaceFromIsoPos();
			leftController.PlaceFromIsoPos();
			rightController.PlaceFromIsoPos();
		}

		override protected void OnInputMouseUpAsButton()
		{
			_mode = FloorPainterMode.eIdleMode;
		}

		override protected void OnInputMouseUpAfterDrag()
		{
			_mode = FloorPainterMode.eIdleMode;
		}

		override protected void OnInputMouseDown()
		{
			_mode = FloorPainterMode.ePlaceMode;
			IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
			_startIsoMousePos = viewShop.currentFloor.GetFloorIsoPosFromMouse();
			_startPos = placement.isoPos;
		}
	}
}
