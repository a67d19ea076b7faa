/*
 * Fetches trade items from the server for the current trade mode and filter, then turns the
 * GetTradeItemsEvent reply into card data for the list view. Items the user can't use, or whose
 * uid is banned, are dropped. City lists and item-type lists are sorted. The unfiltered result is
 * kept so the level and quality filters can be applied again without a new request. City trade
 * changes, list selections and filter refreshes all lead back here.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	public class TradeItemsControl : Control
	{
		public delegate void OnItems(int amount);

		public ListView listView;
		public TradeItemControl tradeItemPrefab;

		private List<object> _tradeItems;

		public Action onTradeListUpdated;

		/// <summary>
		/// Counts the items from the last server reply before the level and quality filters run,
		/// and is 0 until the first reply arrives.
		/// </summary>
		public int itemsCount {
			get {
				return _tradeItems != null ? _tradeItems.Count : 0;
			}
		}

		public TradeControl tradeControl {
			get; set;
		}

		public TradeControl.Mode mode {
			get {
				return tradeControl.mode;
			}
		}

		private string filterType {
			get {
				return tradeControl.tradeFilters.currentFilter;
			}
		}

		protected override void Start ()
		{
			base.Start ();
			// the list's rows, as the prefab set them
			listView.itemPrefab = tradeItemPrefab;

			listView.onObjectSelected += OnObjectSelected;
			tradeControl.tradeFilters.refreshTradeFilters += FilterTradeItems;

			Game.instance.user.CityTrades.onChildChange += OnCityTradesChanged;

			Game.instance.serverEventDispatcher.AddListener<GetTradeItemsEvent>(OnGetItems);
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();

			listView.onObjectSelected -= OnObjectSelected;
			tradeControl.tradeFilters.refreshTradeFilters -= FilterTradeItems;

			Game.instance.user.CityTrades.onChildChange -= OnCityTradesChanged;

			Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemsEvent>(OnGetItems);
		}

		private void OnObjectSelected() {
			RefreshItems();
		}

		/// <summary>
		/// City mode always uses GetCityTradeItems. Other modes pick the command from the filter
		/// type and send the mode name in lower case as tradeType. The "fav" filter sends "ch" as
		/// the item type.
		/// </summary>
		public void RefreshItems() {
			if(mode == TradeControl.Mode.City) {
				GetCityTradeItems();
			} else if (filterType == "all") {
				Game.instance.ServerSend("command", "GetTradeItems", "trade", "recent", "tradeType", mode.ToString().ToLower());
			} else if (filterType == "fav") {
				Game.instance.ServerSend ("command", "GetTradeItemsByType", "itemType", "ch", "tradeType", mode.ToString ().ToLower ());
			} else {
				Game.instance.ServerSend ("command", "GetTradeItemsByType", "itemType", filterType, "tradeType", mode.ToString ().ToLower ());
			}
		}

		public void GetCityTradeItems() {
			Game.instance.ServerSend("command", "GetCityTradeItems");
		}

		private void OnGetItems(object sender, NetworkEventDispatcher.EventArgs args) {
			var evt = args.evt as GetTradeItemsEvent;

			var items = new List<object>();

			var bannedKeys = Trade.GetBannedKeys();

			foreach (var dataDict in evt.items) {
				TradeItemData itemData = new TradeItemData();
				itemData.UpdateFrom(dataDict as Dictionary<string, object>);

				// An item is kept when FiltersItems accepts it and its uid is not among the keys
				// from Trade.GetBannedKeys. Each kept item is wrapped with the current mode so the
				// card knows how to draw it.
				if(FiltersItems(itemData) && !bannedKeys.ContainsKey(itemData.ItemUid)){
					items.Add(new TradeItemControl.CardData(mode, itemData));
				}
			}

			// Sorting orders items by level from high to low, and by quality from low to high
			// within a level. Example: levels 10 and 12 put 12 first; two level-12 items with
			// qualities 3 and 1 put quality 1 first.
			if (mode == TradeControl.Mode.City || (filterType != "all" && filterType != "fav")) {
				items.Sort((item1,item2)=>{
					TradeItemData itemData1 = ((TradeItemControl.CardData)item1).tData;
					TradeItemData itemData2 = ((TradeItemControl.CardData)item2).tData;
					if(itemData1.ItemData.level == itemData2.ItemData.level){
						return itemData1.Quality.CompareTo(itemData2.Quality);
					} else {
						return itemData2.ItemData.level.CompareTo(itemData1.ItemData.level);
					}
				});
			}


			// The unfiltered list is stored so that FilterTradeItems can be rerun on the same
			// reply when only the local filters change.
			_tradeItems = items;

			FilterTradeItems();
		}

		/// <summary>
		/// Works on a copy of the stored reply, so removing items never shrinks _tradeItems. City
		/// mode skips the level and quality filters entirely.
		/// </summary>
		private void FilterTradeItems() {
			List<object> items = new List<object>();
			items.AddRange(_tradeItems);

			if (mode != TradeControl.Mode.City) {

				// Entry 0 is "show all". When it is off, each unselected range from entry 1 onward
				// removes items whose level lies within its bounds, inclusive at both ends.
				if(!InventoryFiltersControl.levelFilterDatas[0].isSelected){
					for (int i = 1; i < InventoryFiltersControl.levelFilterDatas.Length; i++) {
						TradeFilterData tfData = InventoryFiltersControl.levelFilterDatas[i];
						if(!tfData.isSelected){
							items.RemoveAll(x => ((TradeItemControl.CardData)x).tData.ItemData.level >= tfData.minRange && ((TradeItemControl.CardData)x).tData.ItemData.level <= tfData.maxRange);
						}
					}
				}

				if(!InventoryFiltersControl.qualityFilterDatas[0].isSelected){
					for (int i = 1; i < InventoryFiltersControl.qualityFilterDatas.Length; i++) {
						TradeFilterData tfData = InventoryFiltersControl.qualityFilterDatas[i];
						if(!tfData.isSelected){
							// The quality-6 entry removes quality 6 and everything above it, so
							// mythic items such as quality 8 go too. Other entries remove an exact
							// quality only. Items of type "si" are never removed by quality.
							if(tfData.quality == 6L){
								items.RemoveAll(x => ((TradeItemControl.CardData)x).tData.Quality >= tfData.quality && ((TradeItemControl.CardData)x).tData.ItemData.type != "si");
							} else {
								items.RemoveAll(x => ((TradeItemControl.CardData)x).tData.Quality == tfData.quality && ((TradeItemControl.CardData)x).tData.ItemData.type != "si");
							}
						}
					}
				}

			}

			listView.SwapData(items);
			Utils.Fire(onTradeListUpdated);
		}

		private bool FiltersItems(TradeItemData tData) {
			InventoryItem invItem = Game.instance.user.FindInventoryItemByUid(tData.ItemUid);

			if(invItem != null) {
				return true;
			}

			// Unowned items pass only if their level is at most five above the user's. Example:
			// user level 20 keeps a level-25 item (20 - 25 = -5) and drops a level-26 one (-6).
			if(Game.instance.user.Level - tData.ItemData.level >=-5){
				return true;
			}
			return false;
		}

		private void OnCityTradesChanged(object sender, CallbackArg e) {
			RefreshItems();
		}
	}
}
