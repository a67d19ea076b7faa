/*
 * Shows a configurable event popup. Show clones the prefab, attaches a Config and pushes the popup
 * onto the window stack for config.layer. Start reads that Config to fill the texts, pick one
 * visual source, set up at most two buttons and raise HUD counters that OnDestroy lowers again. A
 * button click runs its action, directly or after a gems confirmation, and closes through OnExit,
 * which uses the same layer test as Show.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Bellanor
{
	public class EventPopupControl : Control
	{
		private const float BUTTONS_DELAY = 0.5f;

		public TextMeshProUGUI topText;
		public TextMeshProUGUI topDescription;
		public RectTransform topPanel;
		public RectTransform itemBlueprintContent;
		public RectTransform itemContent;
		public ItemControl itemPrefab;
		public ImageLoader image;
		public ImageLoader smallImage;
		public Transform gameObjectRoot;
		public RectTransform gameObjectRootRT;
		public TextMeshProUGUI imageText;
		public GameObject backgroundFx;

		public TextMeshProUGUI middleDescription;
		public TextMeshProUGUI middleDescriptionTitle;

		public ImageLoader middleDescriptionImage;

		public Material defaultMaterial;
		public Material[] qualitiesMaterial;

		public ButtonController positiveButton1;
		public ButtonController positiveButton2;

		public GameObject gemsButtonContent;
		public ButtonController gemsButton;
		public ConfirmGemsPurchaseControl gemsConfirm;
		public RectTransform gemsBannerContent;
		public TextMeshProUGUI gemsBannerTitle;
		public TextMeshProUGUI gemsBannerText;

		public ButtonController infoButton;
		public ButtonController shareButton;

		public Action onExit;

		/// <summary>
		/// Set when a button action runs; it stops config.onExit from firing on destroy.
		/// </summary>
		private bool _hasInteracted;
		/// <summary>
		/// Counts buttons of either mode that have been set up, and picks the positive slot for the
		/// next Positive button.
		/// </summary>
		private int _btnCount;

		/// <summary>
		/// HUD currency visibility captured in Start, so OnDestroy can turn it back on.
		/// </summary>
		private bool _wasShowingGold;
		private bool _wasShowingGems;

		private List<GameObject> _buttonsToActivateAfterDelay = new List<GameObject>();
		private float _buttonsDelay = BUTTONS_DELAY;

		private LoadingReference _loadingRef = new LoadingReference();

		/// <summary>
		/// If this is set before Start, the item branch reuses it instead of cloning itemPrefab.
		/// </summary>
		public ItemControl itemControl { get; set; }
		public Config config { get; set; }

		public static EventPopupControl Show(Config config)
		{
			// Start reads config, and assigning it right after cloning puts it in place before
			// Start runs.
			EventPopupControl ctrl = Clone<EventPopupControl>(WindowManager.instance.PopupsControls.EventPopupPrefab, false);
			ctrl.config = config;
			// Any layer other than Fullscreen or Popup goes to the system popup stack.
			if (config.layer == WindowStacksManager.UILayer.Fullscreen)
			{
				WindowManager.instance.SetFullScreenWindow(ctrl, config.ignoreBlur, false);
			}
			else if (config.layer == WindowStacksManager.UILayer.Popup)
			{
				WindowManager.instance.SetPopupWindow(ctrl, config.ignoreBlur, false);
			}
			else
			{
				WindowManager.instance.SetSystemPopupWindow(ctrl, config.ignoreBlur, false);
			}

			return ctrl;
		}

		protected override void Start()
		{
			base.Start();

			this.topText.text = this.config.title;
			this.topDescription.text = this.config.topDescription;
			this.middleDescription.text = this.config.middleDescription;
			this.middleDescriptionTitle.text = this.config.middleDescriptionTitle;
			this.imageText.text = this.config.imageText;
			this.imageText.alignment = this.config.imageTextAlignment;
			this.imageText.fontSize = this.config.imageTextFontSize;

			// topText now holds config.title, so an empty title hides the whole top panel.
			if (string.IsNullOrEmpty(this.topText.text))
			{
				this.topPanel.gameObject.SetActive(false);
			}

			if (!string.IsNullOrEmpty(this.config.middleDescriptionImage))
			{
				this.middleDescriptionImage.gameObject.SetActive(true);
				this.middleDescriptionImage.LoadAsync(this.config.middleDescriptionImage);
			}
			else
			{
				this.middleDescriptionImage.gameObject.SetActive(false);
			}

			// The visual source is chosen in this order: goNameRT, imageName, goName, itemUid,
			// smallImageName, prefab. Only the first non-empty one is used, and unused image slots
			// load "invisible".
			if (!string.IsNullOrEmpty(this.config.goNameRT))
			{
				this.image.LoadAsync("invisible");
				this.smallImage.LoadAsync("invisible");

				// If the goNameRT asset does not exist, imageName and then smallImageName serve as
				// fallbacks.
				if (LoadingManager.instance.AssetExist(this.config.goNameRT, typeof(GameObject)))
				{
					// The handler is attached before the load starts and detaches itself when it
					// is called.
					this._loadingRef.OnAsyncResult += this.OnObjectLoaded;
					this._loadingRef.LoadAsync(this.config.goNameRT, typeof(GameObject));
				}
				else if (!string.IsNullOrEmpty(this.config.imageName))
				{
					this.image.LoadAsync(this.config.imageName);
				}
				else if (!string.IsNullOrEmpty(this.config.smallImageName))
				{
					this.smallImage.LoadAsync(this.config.smallImageName);
				}
			}
			else if (!string.IsNullOrEmpty(this.config.imageName))
			{
				this.image.LoadAsync(this.config.imageName);
				this.smallImage.LoadAsync("invisible");
			}
			else if (!string.IsNullOrEmpty(this.config.goName))
			{
				this.image.LoadAsync("invisible");
				this.smallImage.LoadAsync("invisible");

				GameObject go = Game.instance.assets.CloneGameObject(this.config.goName);
				go.transform.SetParent(this.gameObjectRootRT, false);
			}
			else if (!string.IsNullOrEmpty(this.config.itemUid))
			{
				this.infoButton.gameObject.SetActive(this.config.showInfoButton);
				this.image.LoadAsync("invisible");
				this.smallImage.LoadAsync("invisible");

				if (this.itemControl == null)
				{
					this.itemControl = Clone<ItemControl>(this.itemPrefab, true);
					this.itemControl.SetParent(!this.config.isBlueprint ? this.itemContent : this.itemBlueprintContent);
					this.itemControl.size = ItemControl.Size.Large;
				}

				ItemData itemData = Game.instance.data.FindItem(this.config.itemUid);

				// Blueprints are always maskable; for other items, isMaskable decides.
				this.itemControl.isMaskable = this.config.isBlueprint || this.config.isMaskable;
				this.itemControl.isBlueprint = this.config.isBlueprint;
				this.itemControl.quality = this.config.itemQuality;
				this.itemControl.data = itemData;
			}
			else if (!string.IsNullOrEmpty(this.config.smallImageName))
			{
				this.image.LoadAsync("invisible");
				this.smallImage.LoadAsync(this.config.smallImageName);
			}
			else if (this.config.prefab != null)
			{
				this.image.LoadAsync("invisible");
				this.smallImage.LoadAsync("invisible");

				// prefabData becomes the clone's data before the clone is parented under
				// itemContent.
				ObjectControl prefab = Clone<ObjectControl>(this.config.prefab, false);
				prefab.data = this.config.prefabData;
				prefab.SetParent(this.itemContent);
			}

			this.backgroundFx.gameObject.SetActive(this.config.showBackgroundFx);

			this.InitButton(this.config.button1);
			this.InitButton(this.config.button2);

			this.infoButton.onClick.AddListener(this.OnInfoButton);
			this.shareButton.onClick.AddListener(this.OnShareButton);
			this.shareButton.gameObject.SetActive(this.config.shareable);

			this._wasShowingGems = Game.instance.playerHud.isShowingGems;
			this._wasShowingGold = Game.instance.playerHud.isShowingGold;

			// These three counters rise here and fall in OnDestroy, so they stay balanced across
			// opening and closing.
			Game.instance.playerHud.shortMenu++;
			Game.instance.playerHud.showGemsMode++;
			Game.instance.playerHud.showGoldMode++;
			if (this.config.showGems)
			{
				Game.instance.playerHud.showGems = true;
			}
			if (this.config.showGold)
			{
				Game.instance.playerHud.showGold = true;
			}
		}

		private void OnObjectLoaded(LoadResult res)
		{
			// Detaching first means the handler runs once per load.
			this._loadingRef.OnAsyncResult -= this.OnObjectLoaded;

			if (res == LoadResult.SUCCESS)
			{
				GameObject userGo = this._loadingRef.Instanciate<GameObject>();
				userGo.transform.SetParent(this.gameObjectRoot, false);

				// The increment is added, not multiplied: a scale of (1, 1, 1) with goScaleInc
				// (0.2, 0.2, 0) becomes (1.2, 1.2, 1).
				userGo.transform.localScale += this.config.goScaleInc;
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			// Detaching here also covers a load that is still running when the popup closes.
			this._loadingRef.OnAsyncResult -= this.OnObjectLoaded;

			// For example, a Positive button with a null action still closes the window without
			// setting _hasInteracted, so config.onExit fires here.
			if (!this._hasInteracted)
			{
				Utils.Fire(this.config.onExit);
			}

			this.infoButton.onClick.RemoveListener(this.OnInfoButton);
			this.shareButton.onClick.RemoveListener(this.OnShareButton);

			Game.instance.playerHud.shortMenu--;
			Game.instance.playerHud.showGemsMode--;
			Game.instance.playerHud.showGoldMode--;
			// Only re-shows gems or gold that were visible when the popup opened; nothing is
			// hidden here.
			if (this._wasShowingGems && !Game.instance.playerHud.isShowingGems)
			{
				Game.instance.playerHud.showGems = true;
			}
			if (this._wasShowingGold && !Game.instance.playerHud.isShowingGold)
			{
				Game.instance.playerHud.showGold = true;
			}
		}

		public void Exit()
		{
			this.OnExit();
		}

		private void InitButton(Button btn)
		{
			// A null button is skipped and does not count toward _btnCount.
			if (btn == null)
			{
				return;
			}

			ButtonController ctrl = null;
			GameObject ctrlContent = null;

			switch (btn.mode)
			{
				case Button.Mode.Positive:
				{
					// Gems buttons count too, so with a Gems button1 and a Positive button2, the
					// positive one lands in positiveButton2.
					ctrl = this._btnCount == 0 ? this.positiveButton1 : this.positiveButton2;
					ctrlContent = ctrl.gameObject;
				}
				break;
				case Button.Mode.Gems:
				{
					ctrl = this.gemsButton;
					ctrlContent = this.gemsButtonContent;

					if (!string.IsNullOrEmpty(btn.gemsBannerTitle))
					{
						this.gemsBannerContent.gameObject.SetActive(true);
						this.gemsBannerTitle.text = btn.gemsBannerTitle;
						this.gemsBannerText.text = btn.gemsBannerText;
					}

					ctrl.onClick.AddListener(() =>
					{
						// A free button with an action runs at once; a zero cost with no action
						// falls through to the balance check.
						if (btn.gemsCost == 0 && btn.action != null)
						{
							this._hasInteracted = true;

							// With closeBeforeAction, the window is removed before the action
							// runs; otherwise it is removed after the action, and only if
							// closeOnAction is set.
							if (this.config.closeBeforeAction)
							{
								this.OnExit();
								btn.action();
							}
							else
							{
								btn.action();
								if (this.config.closeOnAction)
								{
									this.OnExit();
								}
							}
						}
						else if (Game.instance.user.Gems >= btn.gemsCost)
						{
							// With enough gems the confirm dialog opens, and the action runs only
							// when the result is Confirm.
							this.gemsConfirm.gameObject.SetActive(true);
							this.gemsConfirm.Init(result =>
							{
								if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm && btn.action != null)
								{
									this._hasInteracted = true;

									if (this.config.closeBeforeAction)
									{
										this.OnExit();
										btn.action();
									}
									else
									{
										btn.action();
										if (this.config.closeOnAction)
										{
											this.OnExit();
										}
									}
								}
							});
						}
						else
						{
							PopupUtils.MissingGemsShow(false);
						}
					});
					break;
				}
			}

			if (ctrl != null)
			{
				this._btnCount += 1;
				// With delayButtons, the button content stays hidden and is queued for Update to
				// reveal.
				ctrlContent.gameObject.SetActive(!this.config.delayButtons);

				if (this.config.delayButtons)
				{
					this._buttonsToActivateAfterDelay.Add(ctrlContent);
				}

				ctrl.interactable = true;
				ctrl.text = btn.text;

				// Gems buttons already got their listener above, so only Positive buttons get this
				// one.
				if (btn.mode != Button.Mode.Gems)
				{
					ctrl.onClick.AddListener(() =>
					{
						// Unlike the Gems path, this closes the window even when the action is
						// null.
						if (this.config.closeBeforeAction)
						{
							this.OnExit();
						}

						if (btn.action != null)
						{
							this._hasInteracted = true;
							btn.action();
						}

						if (this.config.closeOnAction && !this.config.closeBeforeAction)
						{
							this.OnExit();
						}
					});
				}

				if (!string.IsNullOrEmpty(btn.name))
				{
					ctrl.gameObject.name = btn.name;
				}
			}
		}

		private void OnExit()
		{
			// this.onExit fires on every close through OnExit, whereas config.onExit depends on
			// _hasInteracted.
			Utils.Fire(this.onExit);

			// This repeats Show's layer test, so the window comes off the stack it was placed on.
			if (this.config.layer == WindowStacksManager.UILayer.Fullscreen)
			{
				WindowManager.instance.RemoveCurrentFullScreenWindow();
			}
			else if (this.config.layer == WindowStacksManager.UILayer.Popup)
			{
				WindowManager.instance.RemovePopupWindow(null);
			}
			else
			{
				WindowManager.instance.RemovePopupWindow(this);
			}
		}

		private void OnInfoButton()
		{
			if (!Game.instance.user.CanViewItemInfo())
			{
				return;
			}

			ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
			// A proxy that matches both the uid and the quality is preferred; otherwise the plain
			// inventory item for the uid is shown.
			InventoryItemProxy proxy = Game.instance.user.FindInventoryItemProxyByUid(this.config.itemUid, this.config.itemQuality);

			if (proxy != null)
			{
				view.item = proxy;
			}
			else
			{
				InventoryItem item = Game.instance.user.FindInventoryItemByUid(this.config.itemUid);
				view.item = item;
			}

			view.isPopup = true;
			view.ViewShow();
		}

		private void OnShareButton()
		{
			// The handler is attached before Share and removed in its callback, so each share
			// holds it for one result.
			ScreenshotHelper.instance.OnShareScreenshotDone += this.OnShareScreenshotDone;
			ScreenshotHelper.instance.Share();
		}

		private void OnShareScreenshotDone(bool done)
		{
			ScreenshotHelper.instance.OnShareScreenshotDone -= this.OnShareScreenshotDone;
		}

		void Update()
		{
			if (this.config.delayButtons)
			{
				// Counts down BUTTONS_DELAY once, so at 60 fps the buttons appear after about 30
				// frames. Clearing delayButtons on the shared Config stops further checks.
				this._buttonsDelay -= Time.deltaTime;
				if (this._buttonsDelay <= 0)
				{
					foreach (GameObject btn in this._buttonsToActivateAfterDelay)
					{
						btn.SetActive(true);
					}

					this.config.delayButtons = false;
				}
			}
		}

		/// <summary>
		/// Settings read by Show, Start, the button handlers and OnExit; the popup keeps this same
		/// instance, so Update's change to delayButtons is made on it.
		/// </summary>
		public class Config
		{
			public WindowStacksManager.UILayer layer = WindowStacksManager.UILayer.Fullscreen;
			public bool ignoreBlur;
			public bool closeBeforeAction;
			public bool closeOnAction = true; // ignored when closeBeforeAction is true

			public string name;
			public string title;
			public string topDescription;

			public bool showGems;
			public bool showGold;

			public bool showInfoButton;

			public string goName;
			public string goNameRT;
			/// <summary>
			/// Added to the local scale of the loaded goNameRT object.
			/// </summary>
			public Vector3 goScaleInc = Vector3.zero;

			public bool isBlueprint;
			public bool isMaskable;
			public string itemUid;
			/// <summary>
			/// Passed to the item display, and used to find the matching inventory proxy for the
			/// info view.
			/// </summary>
			public int itemQuality;

			public string imageName;
			public string smallImageName;
			public string imageText;
			public TextAlignmentOptions imageTextAlignment = TextAlignmentOptions.Center;
			public float imageTextFontSize = 50f;

			public string middleDescription;
			public string middleDescriptionTitle;
			public string middleDescriptionImage;

			public Button button1;
			public Button button2;

			public bool delayButtons;

			/// <summary>
			/// Fired on destroy only when no button action ran.
			/// </summary>
			public Action onExit;

			public ObjectControl prefab;

			public System.Object prefabData;
			public bool showBackgroundFx = true;
			public bool shareable;
		}

		/// <summary>
		/// Describes one popup button; mode picks either a positive slot or the gems button.
		/// </summary>
		public class Button
		{
			public enum Mode
			{
				Positive,
				Gems
			}

			public string name;
			public Button.Mode mode;
			public UnityEngine.Events.UnityAction action;
			public string text;

			/// <summary>
			/// With an action set, zero runs the action without confirmation; any other value needs
			/// the user's gems to cover it and a confirmation.
			/// </summary>
			public long gemsCost;
			public string gemsBannerTitle;
			public string gemsBannerText;
		}
	}
}
