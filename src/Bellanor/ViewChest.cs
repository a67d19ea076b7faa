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
			Game.instance.currentChestOpening = null;
			this._chestControl.spawnPoint = this.spawnPoint;
			this._chestControl.chestCamera = this.chestCamera;
			this._chestControl.gemsText = this.gemsText;
			this._chestControl.gemsButton = this.gemsButton;
			this._chestControl.gemImage = this.gemImage;
			this._chestControl.gemsButtonPanel = this.gemsButtonPanel;
			this._chestControl.openChestText = this.openChestText;
			this._chestControl.confirmControl = this.confirmControl;
			this._chestControl.confirmBubble = this.keyAnim.gameObject;
		}

		protected override void OnViewHide()
		{
			Control.Destroy(this._chestControl);
		}

		protected override void OnViewShutdown()
		{
		}
	}
}
