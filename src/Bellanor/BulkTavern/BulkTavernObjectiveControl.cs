/*
 * Shows one requirement of a bulk order, chosen by the 1-based index in its ItemInfo, and lets the
 * player deliver it or open a trade offer for that item. OnUpdateUI reads the bulk state. While
 * waiting, it checks the user's inventory for enough of the required quality and greys out the
 * deliver button when there is not enough. Once acknowledged, it shows a success or failure mark.
 * Delivery runs through OnFill, which asks for confirmation when a higher quality would be used,
 * and then Fill sends the server command. A long press opens a trade popup, fills it from the
 * server's GetTradeItem reply, and refreshes when the trade reports a change.
 */
using UnityEngine;
using UnityEngine.UI;
using Bellanor;
using System;

namespace Bellanor
{
	public class BulkTavernObjectiveControl : ObjectControl
	{
		public class ItemInfo
		{
			public Bulk bulk;
			public int index;
		}

		public Image background;
		public Material backgroundNormal;
		public Material backgroundDisabled;
		public BulkItemControl itemControl;

		public TextMeshProControl description;
		public ButtonController deliverButton;
		public Image successDelivery;
		public Image failedDelivery;
			
		public LongPress tradeLongPress;
			
		private Bulk.State state { get { return (data as ItemInfo).bulk.currentState; } }
		/// <summary>
		/// Index 1 to 3 maps to requirements[0] to requirements[2].
		/// </summary>
		private BulkRequirementData requirement { get { return (data as ItemInfo).bulk.data.requirements[index - 1]; } }
		/// <summary>
		/// Indexes outside 1 to 3 read as not filled, and the setter ignores them.
		/// </summary>
		private bool isFilled {
			get { 
				switch (index) {
				case 1:
					return (data as ItemInfo).bulk.item1;
				case 2:
					return (data as ItemInfo).bulk.item2;
				case 3:
					return (data as ItemInfo).bulk.item3;
				default:
					return false;
				}
			}
			set {
				switch (index) {
				case 1:
					(data as ItemInfo).bulk.item1.Set(value);
					break;
				case 2:
					(data as ItemInfo).bulk.item2.Set(value);
					break;
				case 3:
					(data as ItemInfo).bulk.item3.Set(value);
					break;
				}
			}
		}
		private int index { get { return (data as ItemInfo).index; } }

		private TradeConfirmation _tradeConfirm;

		private InventoryItem _ii;

		protected override void Start()
		{
			base.Start();

			// Every handler added here is removed again in OnDestroy.
			tradeLongPress.onLongPressStart += this.OnHold;
			tradeLongPress.canShowTimer     += Game.instance.user.CanGoInTradeHouse;
			deliverButton.onClick.AddListener(this.OnFill);

			deliverButton.text = Game.instance.text.GetText("bulk_deliver");
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			tradeLongPress.onLongPressStart -= this.OnHold;
			tradeLongPress.canShowTimer     -= Game.instance.user.CanGoInTradeHouse;
			deliverButton.onClick.RemoveListener(this.OnFill);
		}

		protected override void OnUpdateUI()
		{
			if (data == null)
				return;

			// Each refresh starts from these defaults, so marks and the button state left over
			// from earlier data or state do not carry over.
			deliverButton.gameObject.SetActive(true);
			failedDelivery.gameObject.SetActive(false);
			successDelivery.gameObject.SetActive(false);
			tradeLongPress.enabled = false;

			itemControl.data = null;
			itemControl.data = requirement;

			// A quality above 0 adds its name plus a trailing space, while quality 0 adds nothing.
			string quality = requirement.quality > 0 ? Game.instance.data.GetText(string.Concat("item_quality_", requirement.quality)) + " " : string.Empty;
			description.text = string.Format("{0} {1} {2}", Utils.FormatNumber(requirement.quantity),
													  Utils.FormatTitle(quality),
													  Utils.FormatTitle(Game.instance.data.FindItem(requirement.uid).name));

			switch (state) {
			case Bulk.State.Wait:
				deliverButton.gameObject.SetActive(!isFilled);
				successDelivery.gameObject.SetActive(isFilled);
				tradeLongPress.enabled = !isFilled;

				// _ii is cached here for OnFill. If stock is short and the item is not filled,
				// break skips the enabling steps below. A filled item falls through to the normal
				// look with its quantity hidden.
				_ii = Game.instance.user.FindInventoryItemByUid(requirement.uid);
				if (_ii == null || _ii.TotalQuantity(requirement.quality) < requirement.quantity) {
					if (!isFilled) {
						background.material = backgroundDisabled;
						deliverButton.interactable = false;
						description.SetMaterial("gray");
						itemControl.qty.fontSharedMaterial = itemControl.redQty;
						break;
					}
				}

				deliverButton.interactable = true;
				background.material = backgroundNormal;
				description.SetMaterial("brown");

				if (isFilled) {
					itemControl.qty.gameObject.SetActive(false);
				} else {
					itemControl.qty.fontSharedMaterial = itemControl.normalQty;
				}

				break;
			case Bulk.State.Ack:
				deliverButton.gameObject.SetActive(false);
				failedDelivery.gameObject.SetActive(!isFilled);
				successDelivery.gameObject.SetActive(isFilled);
				background.material = isFilled ? backgroundNormal : backgroundDisabled;
				description.SetMaterial(isFilled ? "gray" : "brown");

				break;
			}
		}

		private void OnHold()
		{
			if (!Game.instance.user.CanGoInTradeHouse())
				return;

			tradeLongPress.OnPointerUp(null);

			_tradeConfirm = Clone<TradeConfirmation>(WindowManager.instance.PopupsControls.tradeConfirmationPrefab, false);
			_tradeConfirm.tradeMode = TradeControl.Mode.Offer;
			WindowManager.instance.SetPopupWindow(_tradeConfirm, true);

			// The listener is added before the request is sent so the reply is not missed.
			// OnGetTradeItem removes it after the first reply.
			Game.instance.serverEventDispatcher.AddListener<GetTradeItemEvent>(OnGetTradeItem);
			Game.instance.ServerSend("command", "GetTradeItem", "itemUid", requirement.uid, "itemQuality", requirement.quality, "tradeType", "offer");
		}

		private void OnGetTradeItem(object sender, NetworkEventDispatcher.EventArgs args)
		{
			if (_tradeConfirm == null)
				return;

			Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemEvent>(OnGetTradeItem);

			var dict = (args.evt as GetTradeItemEvent).item;
			var item = new TradeItemData();
			item.UpdateFrom(dict);

			_tradeConfirm.tradeMode = TradeControl.Mode.Offer;
			_tradeConfirm.data = item;
			// OnTradeExit unsubscribes itself after one call and redraws only when the trade
			// changed something.
			_tradeConfirm.onExit += OnTradeExit;
		}

		private void OnTradeExit(bool hasChanged)
		{
			if (hasChanged) {
				UpdateUI();
			}
				
			_tradeConfirm.onExit -= OnTradeExit;
		}

		private void OnFill()
		{
			// _ii is only set in the Wait branch of OnUpdateUI, so delivery does nothing until a
			// refresh has looked up the item.
			if (_ii == null)
				return;
			
			// If the quality that would be used is above the requirement, Fill is deferred to the
			// confirm button of a popup that names that quality in its own colour from
			// qualitiesMat. Otherwise Fill runs at once.
			var quality = _ii.GetHighestQuality(requirement.quality, requirement.quantity);

			if (quality > requirement.quality) {
				AlertPopupControl popup = PopupUtils.ConfirmPopupShow(
						Game.instance.text.GetText("using_higher_quality_top"), 
						string.Empty, 
						Game.instance.text.GetText("fulfill"), 
						string.Empty,
					()=>{ Fill(); }, 
						null, 
						false,
						true,
						false,
						null
				);

				popup.config.topBody    = Game.instance.text.GetText("using_higher_quality_fulfill"); 
				popup.config.bottomBody = Utils.FormatTitle(Game.instance.text.GetText("item_quality_"+quality));
				popup.config.bottomBodyMat = popup.qualitiesMat[quality];

			} else {
				Fill();
			}
		}

		private void Fill()
		{
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);
			// Only the index is sent. The button stays disabled until a later OnUpdateUI
			// re-enables it or hides it.
			Game.instance.ServerSend("command", "FulfillBulk", "index", index);
			deliverButton.interactable = false;
		}
	}
}
