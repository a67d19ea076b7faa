/*
 * Runs the chest-opening screen by creating a new ChestControl clone under chestPanel each time
 * the view is shown. It gives the clone the chest queued in Game.instance.currentChestOpening,
 * along with this view's camera, spawn point, gem UI, texts, confirmation control and key bubble.
 * If the prefab has no chest buttons, it builds them at runtime. Hiding the view destroys the
 * clone, so every show starts from a fresh control with no state kept from the last opening.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ViewChest : View
	{
		public Transform spawnPoint;

		public ChestCamera chestCamera;

		public RectTransform chestPanel;

		public ChestControl chestPrefab;

		private ChestControl _chestControl;

		public Animation keyAnim;

		public AnimationClip keyIdle;

		public AnimationClip keyConfirm;

		public AnimationClip keyPurchase;

		public TextMeshProUGUI gemsText;

		public ButtonController gemsButton;

		public Image gemImage;

		public RectTransform gemsButtonPanel;

		public TextMeshProUGUI openChestText;

		public ConfirmGemsPurchaseControl confirmControl;

		public InventoryItemProxy iip
		{
			get;
			set;
		}

		public ChestControl GetChestControl()
		{
			return this._chestControl;
		}

		protected override void OnViewInit()
		{
		}

		protected override void OnViewShow()
		{
			base.OnViewShow();
			this._chestControl = Control.Clone<ChestControl>(this.chestPrefab, false);
			this._chestControl.SetParent(this.chestPanel);
			this._chestControl.inventoryChest = Game.instance.currentChestOpening;
			// The queued chest is cleared once taken, so the next show receives null unless
			// something queues a chest again.
			Game.instance.currentChestOpening = null;
			this._chestControl.spawnPoint = this.spawnPoint;
			this._chestControl.chestCamera = this.chestCamera;
			this._chestControl.gemsText = this.gemsText;
			this._chestControl.gemsButton = this.gemsButton;
			this._chestControl.gemImage = this.gemImage;
			this._chestControl.gemsButtonPanel = this.gemsButtonPanel;
			this._chestControl.openChestText = this.openChestText;
			this._chestControl.confirmControl = this.confirmControl;
			// The key animation's GameObject serves as the control's confirmation bubble.
			this._chestControl.confirmBubble = this.keyAnim.gameObject;
			AddChestButtons();
		}

		// The chest room's prefab held one button (count, glow, key icon) per chest of the static data.
		private void AddChestButtons()
		{
			// Chest entries whose uid starts with "key" are left out of the count, so each
			// remaining chest gets one button slot.
			int count = Game.instance.data.Chests.FindAll(x => !x.uid.StartsWith("key")).Count;
			// Buttons already assigned in the prefab are kept as they are, and nothing is
			// generated.
			if (this._chestControl.chestsButtons.Length != 0)
			{
				return;
			}
			// The four arrays are parallel: index i of each belongs to the same button.
			this._chestControl.chestsButtons = new ButtonToggleController[count];
			this._chestControl.chestsQuantity = new TextMeshProUGUI[count];
			this._chestControl.chestsGlow = new UIGlow[count];
			this._chestControl.keyIcons = new Image[count];
			for (int i = 0; i < count; i++)
			{
				// Each button is named after the uid of the chest at index i and gets a
				// RectTransform and a Button at creation; the toggle controller and glow are added
				// next.
				GameObject button = new GameObject(Game.instance.data.Chests[i].uid, typeof(RectTransform), typeof(Button));
				button.transform.SetParent(this._chestControl.chestsButtonsPanel, false);
				this._chestControl.chestsButtons[i] = button.AddComponent<ButtonToggleController>();
				this._chestControl.chestsGlow[i] = button.AddComponent<UIGlow>();
				GameObject quantity = new GameObject("quantity", typeof(RectTransform));
				quantity.transform.SetParent(button.transform, false);
				// The quantity label and the key icon are child objects, because the button
				// already carries its own graphic components.
				this._chestControl.chestsQuantity[i] = quantity.AddComponent<TextMeshProUGUI>();
				GameObject key = new GameObject("keyIcon", typeof(RectTransform));
				key.transform.SetParent(button.transform, false);
				this._chestControl.keyIcons[i] = key.AddComponent<Image>();
			}
		}

		protected override void OnViewHide()
		{
			// The clone is destroyed here, and OnViewShow builds a new one, so the control never
			// outlives one showing.
			Control.Destroy(this._chestControl);
		}

		protected override void OnViewShutdown()
		{
		}
	}
}
