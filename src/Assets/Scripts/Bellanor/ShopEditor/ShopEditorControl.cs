/*
 * Drives the shop floor and wall editor panel. Initialize wires up the buttons and tile callbacks
 * and registers the editor with the shop view. A tile click sets selectedData. On first use this
 * picks floor or wall mode from the item's type and starts the view's painter; every selection
 * then loads the item's texture and refills the tile strip. Apply either sends the painted
 * placement to the server or, for locked items, opens a gold or gems purchase popup that unlocks
 * and then saves. Shutdown undoes the wiring and clears the cached lists and selection, so the
 * next open starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;

namespace Bellanor
{
	public class ShopEditorControl : Control
	{
		/// <summary>
		/// Decides which tile strip is visible and which painter the shop view uses.
		/// </summary>
		enum Mode
		{
			Floor,
			Wall
		}

		public RectTransform			floorContent;
		public ShopEditorFloorTileControl[] floorTiles;
		public RectTransform			wallContent;
		public ShopEditorWallTileControl[] wallTiles;

		public ButtonController			nextTiles;
		public ButtonController			prevTiles;

		public ButtonController			toggleFloorWall;
		public Image					floorWallImage;
		public Sprite					floorOn;
		public Sprite					wallOn;
		public	ButtonController		cancelButton;
		public ButtonController			rotateButton;
		public ButtonController			modulesButton;
		public Image					modulesImage;
		public ButtonController			applyButton;
		public ButtonController			exitButton;

		public Sprite					modulesOn;
		public Sprite					modulesOff;

		/// <summary>
		/// Holds the selection last made in the other mode, so toggling back restores it.
		/// </summary>
		ShopCustomizationData			_prevOtherModeData;
		ShopCustomizationData			_selectedData;

		/// <summary>
		/// A selection whose type differs from the current one stores the old selection in
		/// _prevOtherModeData and resets the painter's placement. The first non-null selection
		/// after opening sets the mode from the item type, picks the matching painter and starts
		/// painting. Every non-null selection then loads the texture named "shop" plus the item's
		/// texture, so texture 3 gives shop3, and redraws the strip. Null only clears the
		/// selection.
		/// </summary>
		public ShopCustomizationData selectedData
		{
			get { return _selectedData; }
			set
			{
				if (_selectedData != null && value != null && _selectedData.type != value.type)
				{
					_prevOtherModeData = _selectedData;
					_viewShop.currentPainter.ResetPlacement();
				}

				_selectedData = value;

				if (_selectedData != null)
				{
					if (!_isInitialized)
					{
						_isInitialized = true;
						_mode = _selectedData.type == ShopCustomizationData.Type.Floor ? Mode.Floor : Mode.Wall;
						_viewShop.SetWallPainter(_mode == Mode.Wall);
						_viewShop.currentPainter.StartPaint();
						_viewShop.currentPainter.ResetPlacement();
					}
						
					_viewShop.currentPainter.LoadTextureAsync(string.Format("shop{0}", _selectedData.texture));
					UpdateUI();
				}
			}
		}

		/// <summary>
		/// First list position shown in each tile strip.
		/// </summary>
		int _indexFloor;
		List<ShopCustomizationData>		_floors;
		int _indexWall;
		List<ShopCustomizationData>		_wall;

		Mode _mode;
		ViewShop _viewShop;

		bool _modulesOn;
		bool _isInitialized;

		/// <summary>
		/// Every listener added here is removed again in Shutdown.
		/// </summary>
		protected override void Initialize()
		{
			base.Initialize();

			cancelButton.onClick.AddListener(OnCancel);
			cancelButton.text = Game.instance.text.GetText("cancel", true, true, false);

			rotateButton.onClick.AddListener(OnRotate);
			rotateButton.text = Game.instance.text.GetText("flip", true, true, false);

			modulesButton.onClick.AddListener(OnModulesToggle);
			modulesButton.text = Game.instance.text.GetText("module_card_furnitures", true, true, false);
			modulesImage.sprite = modulesOn;

			applyButton.onClick.AddListener(OnApply);
			applyButton.text = Game.instance.text.GetText("apply", true, true, false);

			nextTiles.onClick.AddListener(OnNext);
			prevTiles.onClick.AddListener(OnPrev);
			toggleFloorWall.onClick.AddListener(OnWallFloor);
			exitButton.onClick.AddListener(OnExit);

			_viewShop = Game.instance.views.GetLayoutView<ViewShop>();
			_viewShop.shopEditor = this;

			foreach (ShopEditorFloorTileControl tile in floorTiles)
				tile.onSelected += OnSelectedChange;

			foreach (ShopEditorWallTileControl tile in wallTiles)
				tile.onSelected += OnSelectedChange;
		}

		protected override void Shutdown()
		{
			base.Shutdown();

			// Hides the painter and detaches from the view before unhooking the listeners.
			_viewShop.currentPainter.gameObject.SetActive(false);
			_viewShop.shopEditor = null;

			cancelButton.onClick.RemoveListener(OnCancel);
			rotateButton.onClick.RemoveListener(OnRotate);
			modulesButton.onClick.RemoveListener(OnModulesToggle);
			applyButton.onClick.RemoveListener(OnApply);
			nextTiles.onClick.RemoveListener(OnNext);
			prevTiles.onClick.RemoveListener(OnPrev);
			toggleFloorWall.onClick.RemoveListener(OnWallFloor);
			exitButton.onClick.RemoveListener(OnExit);

			foreach (ShopEditorFloorTileControl tile in floorTiles)
				tile.onSelected -= OnSelectedChange;

			foreach (ShopEditorWallTileControl tile in wallTiles)
				tile.onSelected -= OnSelectedChange;

			// Clearing these makes the next open rerun the first-selection setup and rebuild the
			// item lists, so exclusive items unlocked in the meantime can appear.
			_modulesOn = false;
			_selectedData = null;

			_prevOtherModeData = null;

			_isInitialized = false;
			_floors = null;
			_wall = null;
		}

		/// <summary>
		/// Puts the shop view back into normal shop mode, shows the HUD again and lowers shortMenu
		/// by one.
		/// </summary>
		public void Close()
		{
			Destroy(this);

			ViewShop viewShop = Game.instance.views.GetLayoutView<ViewShop>();
			viewShop.mode = ViewShop.ShopMode.eShopMode;

			Game.instance.playerHud.ShowUI( true, false );
			Game.instance.playerHud.shortMenu--;
		}

		void OnSelectedChange(ShopCustomizationData cData)
		{
			selectedData = cData;
		}

		/// <summary>
		/// Only the active mode's strip is refilled and shown. The flip button appears in wall mode
		/// only.
		/// </summary>
		void UpdateUI()
		{
			if (_mode == Mode.Floor)
			{
				UpdateFloorList();
				floorWallImage.sprite = floorOn;
			}
			else
			{
				UpdateWallList();
				floorWallImage.sprite = wallOn;
			}

			floorContent.gameObject.SetActive(_mode == Mode.Floor);
			wallContent.gameObject.SetActive(_mode == Mode.Wall);
			rotateButton.gameObject.SetActive(_mode == Mode.Wall);
		}

		/// <summary>
		/// Paging goes through the index properties, which ignore steps past either end of the
		/// list.
		/// </summary>
		void OnNext()
		{
			if (_mode == Mode.Floor)
				indexFloor += 1;
			else indexWall += 1;
		}

		void OnPrev()
		{
			if (_mode == Mode.Floor)
				indexFloor -= 1;
			else indexWall -= 1;
		}

		void OnSelection(ShopCustomizationData cData)
		{
			_selectedData = cData;
			UpdateUI();
		}

		/// <summary>
		/// Closes the editor and returns to the modules view.
		/// </summary>
		void OnCancel()
		{
			Close();
			Game.instance.views.ViewCreate<ViewModules>().ViewShow();
		}

		void OnExit()
		{
			Close();
		}

		void OnRotate()
		{
			_viewShop.currentPainter.Flip(true);
		}

		void OnModulesToggle()
		{
			_modulesOn = !_modulesOn;
			_viewShop.ShowModules(_modulesOn);
			modulesImage.sprite = _modulesOn ? modulesOff : modulesOn;
		}

		/// <summary>
		/// Three cases. An unlocked item is painted and saved straight away. A locked item with a
		/// positive gem cost gets the gems popup. Any other locked item gets the gold popup.
		/// Nothing is sent until the player confirms.
		/// </summary>
		void OnApply()
		{
			if (Game.instance.user.ShopCustomizations.IsUnlocked(selectedData))
			{
				_viewShop.currentPainter.Apply();
				SaveEdit();
			}
			else if (selectedData.cost > 0)
			{
				ShowGemsPopup();
			}
			else
			{
				ShowGoldPopup();
			}
		}

		/// <summary>
		/// The two popups differ only in title and body keys, button mode and the price shown. Gold
		/// shows costGold as an abbreviated number; gems shows cost with ',' separators. Cancel and
		/// exit do nothing, so declining leaves the editor as it was.
		/// </summary>
		void ShowGoldPopup()
		{
			AlertPopupControl.Config config = new AlertPopupControl.Config();
			config.isFullscreen = true;
			config.ignoreUnselect = true;
			config.topImage = string.Format("icon_shop{0}", selectedData.uid);
			config.title = Game.instance.text.GetText("gold_purchase_confirm_title", true, true, false);
			config.body = Game.instance.text.GetText("gold_purchase_confirm_message", true, true, false);

			config.onExit = () => { };

			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Negative;
			config.button1.text = Game.instance.text.GetText("cancel", true, true, false);
			config.button1.action = () => { };

			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Gold;
			config.button2.goldCost = selectedData.costGold;
			config.button2.text = Utils.abreviateNumber(selectedData.costGold);
			// Confirming applies the painter, sends the unlock request and then sends the edit, in
			// that order.
			config.button2.action = () =>
			{
				_viewShop.currentPainter.Apply();
				UnlockCustomization();
				SaveEdit();
			};

			AlertPopupControl.Show(config);
		}

		void ShowGemsPopup()
		{
			AlertPopupControl.Config config = new AlertPopupControl.Config();
			config.isFullscreen = true;
			config.ignoreUnselect = true;
			config.topImage = string.Format("icon_shop{0}", selectedData.uid);
			config.title = Game.instance.text.GetText("gems_purchase_confirm_title", true, true, false);
			config.body = Game.instance.text.GetText("gems_purchase_confirm_message", true, true, false);

			config.onExit = () => { };

			config.button1 = new AlertPopupControl.Button();
			config.button1.mode = AlertPopupControl.Button.Mode.Negative;
			config.button1.text = Game.instance.text.GetText("cancel", true, true, false);
			config.button1.action = () => { };

			config.button2 = new AlertPopupControl.Button();
			config.button2.mode = AlertPopupControl.Button.Mode.Gems;
			config.button2.gemsCost = selectedData.cost;
			config.button2.text = Utils.FormatNumber(selectedData.cost, ',');
			config.button2.action = () =>
			{
				_viewShop.currentPainter.Apply();
				UnlockCustomization();
				SaveEdit();
			};

			AlertPopupControl.Show(config);
		}

		void UnlockCustomization()
		{
			Game.instance.ServerSend(new object[] { "command", "ShopPurchaseCustomization", "customization", selectedData.uid });
		}

		/// <summary>
		/// The floor flag comes from the selected item's type, not from _mode.
		/// </summary>
		void SaveEdit()
		{
			Game.instance.ServerSend(new object[] { "command", "ShopEditCustomization", "tiles", _viewShop.currentPainter.GetTilesPlacement(), "isFloor", selectedData.type == ShopCustomizationData.Type.Floor });
		}

		/// <summary>
		/// Switches mode and painter, then selects the item remembered from the other mode or, if
		/// there is none, the first item of the new list. The selectedData setter then loads the
		/// texture and redraws.
		/// </summary>
		void OnWallFloor()
		{
			_mode = _mode == Mode.Floor ? Mode.Wall : Mode.Floor;
			_viewShop.SetWallPainter(_mode == Mode.Wall);

			if (_prevOtherModeData == null)
				selectedData = _mode == Mode.Floor ? floors[0] : walls[0];
			else
				selectedData = _prevOtherModeData;
		}

		public void OnTextureClick(RawImage image)
		{
			_viewShop.currentPainter.SetTexture(image.texture);
		}

		/// <summary>
		/// Each tile gets the list entry offset by indexFloor; with 4 tiles and indexFloor 2, tiles
		/// 0–3 show floors[2] to floors[5]. The list must hold at least as many entries as there
		/// are tiles.
		/// </summary>
		void UpdateFloorList()
		{
			int _cItter = 0;
			for (int i = indexFloor; i < floorTiles.Length + indexFloor; i++)
			{
				ShopEditorFloorTileControl ctrl = floorTiles[_cItter];
				ctrl.highlight = floors[i] == _selectedData;
				ctrl.data = floors[i];
				_cItter++;
			}
		}

		void UpdateWallList()
		{
			int _cItter = 0;
			for (int i = indexWall; i < wallTiles.Length + indexWall; i++)
			{
				ShopEditorWallTileControl ctrl = wallTiles[_cItter];
				ctrl.highlight = walls[i] == _selectedData;
				ctrl.data = walls[i];
				_cItter++;
			}
		}

		/// <summary>
		/// Accepts only values from 0 to floors.Count minus floorTiles.Length, so the strip never
		/// runs past the list: 10 floors and 4 tiles allow 0 to 6. Unchanged or out-of-range values
		/// are ignored.
		/// </summary>
		int indexFloor
		{
			get { return _indexFloor; }
			set
			{
				if (_indexFloor != value)
				{
					if (value >= 0 && value <= floors.Count - floorTiles.Length)
					{
						_indexFloor = value;
						UpdateFloorList();
					}
				}
			}
		}

		/// <summary>
		/// Built on first access and cached until Shutdown. It holds all floor items except
		/// exclusive ones the user has not unlocked.
		/// </summary>
		List<ShopCustomizationData> floors
		{
			get
			{
				if (_floors == null)
					_floors = Game.instance.data.ShopCustomizations.Where(x => x.type == ShopCustomizationData.Type.Floor && (!x.exclusive || Game.instance.user.ShopCustomizations.IsUnlocked(x))).ToList();
				
				return _floors;
			}
		}

		int indexWall
		{
			get { return _indexWall; }
			set
			{
				if (_indexWall != value)
				{
					if (value >= 0 && value <= walls.Count - wallTiles.Length)
					{
						_indexWall = value;
						UpdateWallList();
					}
				}
			}
		}


		/// <summary>
		/// Same filtering and caching as floors, for wall items.
		/// </summary>
		List<ShopCustomizationData> walls
		{
			get
			{
				if (_wall == null)
					_wall = Game.instance.data.ShopCustomizations.Where(x => x.type == ShopCustomizationData.Type.Wall && (!x.exclusive || Game.instance.user.ShopCustomizations.IsUnlocked(x))).ToList();

				return _wall;
			}
		}
	}
}
