/*
 * Fills a card from the CardInfo held in the base data. One ItemControl is created lazily from the
 * prefab and given the raw data, and the name and quantity come from whichever of four item types
 * that data is. The selection button is hooked in Initialize and unhooked in Shutdown.
 */
using TMPro;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// A card of the inventory list (inventory, crafting, quest equipment, trade, repair, blueprints): the item, its name and quantity.
	/// Its data is a CardInfo; pressing the card selects it (in repair mode it toggles whether the item is to be repaired).
	/// </summary>
	public class InventoryItemCardControl : CardControl
	{
		/// <summary>
		/// The constructor does not set forceAutoCraft or repair, so both start false; OnSelection
		/// flips repair in Repair mode.
		/// </summary>
		public class CardInfo
		{
			public InventoryControl.Mode mode;
			public object data;
			public Customer hero;
			public Visitor visitor;
			public Customer equipedHero;
			public bool isInPvpSlot;
			public bool forceAutoCraft;
			public bool repair;

			public CardInfo(InventoryControl.Mode mode, object data, Customer hero = null, Visitor visitor = null, Customer equipedHero = null, bool isInPvpSlot = false)
			{
				this.mode = mode;
				this.data = data;
				this.hero = hero;
				this.visitor = visitor;
				this.equipedHero = equipedHero;
				this.isInPvpSlot = isInPvpSlot;
			}
		}

		public ItemControl itemPrefab;
		public RectTransform itemContent;
		public TextMeshProUGUI nameText;
		public TextMeshProUGUI quantityText;

		ItemControl _itemControl;

		CardInfo cardInfo
		{
			// This is null when the data is not a CardInfo, and OnUpdateUI then leaves the card
			// unchanged.
			get { return data as CardInfo; }
		}

		protected override void Initialize()
		{
			base.Initialize();
			selectionButton.onClick.AddListener(OnSelection);
		}

		protected override void Shutdown()
		{
			base.Shutdown();
			selectionButton.onClick.RemoveListener(OnSelection);
		}

		protected override void OnUpdateUI()
		{
			CardInfo info = cardInfo;
			if (info == null)
			{
				return;
			}

			// The control is made once and reused on later updates; it goes under itemContent, or
			// under the card itself when that is unset.
			if (_itemControl == null && itemPrefab != null)
			{
				_itemControl = Clone<ItemControl>(itemPrefab, true);
				_itemControl.SetParent(itemContent != null ? itemContent : (Transform)transform);
			}
			if (_itemControl != null)
			{
				_itemControl.data = info.data;
			}

			ItemData itemData = null;
			// -1 means "no quantity": only an InventoryItemProxy sets one, so a proxy holding 0
			// shows "0" while other types show an empty text.
			long quantity = -1;
			if (info.data is InventoryItemProxy)
			{
				InventoryItemProxy iip = info.data as InventoryItemProxy;
				itemData = iip.ItemData;
				quantity = iip.Quantity;
			}
			else if (info.data is InventoryItem)
			{
				itemData = (info.data as InventoryItem).itemData;
			}
			else if (info.data is ItemData)
			{
				itemData = info.data as ItemData;
			}
			else if (info.data is TradeItemData)
			{
				itemData = (info.data as TradeItemData).ItemData;
			}

			if (nameText != null)
			{
				nameText.text = itemData != null ? itemData.name : string.Empty;
			}
			if (quantityText != null)
			{
				quantityText.text = quantity >= 0 ? quantity.ToString() : string.Empty;
			}
			if (itemData != null)
			{
				gameObject.name = itemData.uid + "Card";
			}
		}

		void OnSelection()
		{
			CardInfo info = cardInfo;
			if (info != null && info.mode == InventoryControl.Mode.Repair)
			{
				// Each press flips the flag, so two presses undo each other; the card is marked
				// selected either way.
				info.repair = !info.repair;
			}
			selected = true;
		}
	}
}
