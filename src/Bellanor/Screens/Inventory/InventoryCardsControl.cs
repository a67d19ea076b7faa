/*
 * Builds the item cards for an inventory screen. It picks its source by the owning
 * InventoryControl's mode and the current filter: the player's inventory, the game's item
 * catalogue, a visitor's suggestions, or trade offers from the server. RefreshItems gathers and
 * sorts the candidates, wraps each one in a CardInfo and hands the list to listView. In QuestTrade
 * mode the list first goes through FilterQuestTradeItems, which applies the level and quality
 * toggles. Trade data arrives asynchronously: the first QuestTrade refresh only calls
 * BuildTradeItems, and OnGetTradeItems later fills _tradeItems and calls RefreshItems again. The
 * comparators chain adequacy, then break chance, then power, then level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
    public class InventoryCardsControl : Control
    {
        /// <summary>
        /// Receives the CardInfo entries built by RefreshItems; its selection changes are forwarded
        /// through onInventoryItemCardSelected.
        /// </summary>
        public ListView listView;
        /// <summary>
        /// Every read-only property below reads through this owner, so it must be set before Attach
        /// or any refresh, or they throw on a null reference.
        /// </summary>
        public InventoryControl inventoryControl { get; set; }
        /// <summary>
        /// Fired with listView.SelectedObject, which is the CardInfo of the chosen card, each time
        /// the selection changes.
        /// </summary>
        public System.Action<object> onInventoryItemCardSelected;
        public InventoryControl.Mode mode
        {
            get
            {
                return inventoryControl.mode;
            }
        }

        public InventoryFiltersControl filters
        {
            get
            {
                return inventoryControl.inventoryFilters;
            }
        }

        public string itemRestriction
        {
            get
            {
                return inventoryControl.itemRestriction;
            }
        }

        public int qualityMinumum
        {
            get
            {
                return inventoryControl.qualityMinimum;
            }
        }

        public int qualityMaximum
        {
            get
            {
                return inventoryControl.qualityMaximum;
            }
        }

        public Customer hero
        {
            get
            {
                return inventoryControl.hero;
            }
        }

        public Visitor visitor
        {
            get
            {
                return inventoryControl.visitor;
            }
        }

        /// <summary>
        /// Looked up once from the requested uid and cached; Detach clears the cache so the next
        /// visitor is resolved fresh. The visitor must be non-null on the first read.
        /// </summary>
        public string visitorReqType
        {
            get
            {
                if (_visitorReqType == null)
                {
                    _visitorReqType = Game.instance.data.FindItem(visitor.RequestedUid).type;
                }
                return _visitorReqType;
            }
        }

        private string _visitorReqType;
        /// <summary>
        /// Number of comma-separated types in itemRestriction when the trade request was sent; zero
        /// means no request has been sent since the last Detach, which is how RefreshItems decides
        /// whether to call BuildTradeItems.
        /// </summary>
        private int _tradeItemTypes;
        /// <summary>
        /// Trade offers accumulated by OnGetTradeItems across server events and emptied only in
        /// Detach.
        /// </summary>
        private List<TradeItemData> _tradeItems = new List<TradeItemData>();
        /// <summary>
        /// Last full card list from RefreshItems; FilterQuestTradeItems filters a copy of it, so
        /// toggling filters never needs a rebuild or a new server request.
        /// </summary>
        private List<object> listViewData = new List<object>();
        /// <summary>
        /// The trade-filter subscription made here is removed in Shutdown, while the list and
        /// server listeners are removed in Detach.
        /// </summary>
        public override void Attach()
        {
            base.Attach();
            filters.refreshTradeFilters += new Action(FilterQuestTradeItems);
            listView.onObjectSelected += OnSelectedObjectChange;
            Game.instance.serverEventDispatcher.AddListener<GetTradeItemsEvent>(OnGetTradeItems);
        }

        public override void Detach()
        {
            // Resetting these makes the next attach resolve the visitor type again and send a new
            // trade request instead of reusing old offers.
            _visitorReqType = null;
            _tradeItemTypes = 0;
            _tradeItems.Clear();
            listView.onObjectSelected -= OnSelectedObjectChange;
            // Clears the array that RefreshItems publishes on each refresh.
            Game.instance.detailsArray = null;
            Game.instance.serverEventDispatcher.RemoveListener<GetTradeItemsEvent>(OnGetTradeItems);
            base.Detach();
        }
        protected override void Shutdown()
        {
            base.Shutdown();
            // Removing a newly built Action works because delegates compare equal by target and
            // method.
            filters.refreshTradeFilters -= new Action(FilterQuestTradeItems);
        }

        /// <summary>
        /// Maps an item type code to its equipment category by exact string match; any code not
        /// listed, including null, returns NUM_EQUIPMENT. For example "hl" gives HelmetArmor and
        /// "s" gives Usable.
        /// </summary>
        private Customer.EquipmentType GetEquipmentType(string filter)
        {
            switch (filter)
            {
                case "ws":
                case "wd":
                case "wa":
                case "wp":
                case "wm":
                case "wt":
                case "wb":
                case "wg":
                    return Customer.EquipmentType.Weapon;

                case "ah":
                case "am":
                case "al":
                    return Customer.EquipmentType.BodyArmor;

                case "hh":
                case "hl":
                    return Customer.EquipmentType.HelmetArmor;

                case "gh":
                case "gl":
                    return Customer.EquipmentType.GloveArmor;

                case "bh":
                case "bl":
                    return Customer.EquipmentType.BootArmor;

                case "s":
                case "uh":
                case "up":
                case "us":
                case "uw":
                    return Customer.EquipmentType.Usable;

                case "xl":
                case "xp":
                case "xr":
                    return Customer.EquipmentType.Jewelry;
            }
            return Customer.EquipmentType.NUM_EQUIPMENT;
        }
        /// <summary>
        /// Rebuilds the cards from scratch on each call. In Quest mode, results go to
        /// itemsWithHeroes, which mixes inventory proxies and CustomerItem entries worn by heroes.
        /// Every other mode fills detailsArray. The result is pushed to listView, directly or
        /// through FilterQuestTradeItems, and detailsArray is published on Game.instance.
        /// </summary>
        public void RefreshItems()
        {
            var items = new List<object>();
            var itemsWithHeroes = new List<object>();
            object[] detailsArray = new object[0];
            var disHash = Game.instance.user.CurrentDisciplines;

            // "all" shows every candidate for the mode; any other value is a type code, or "fav".
            if (filters.currentFilter == "all")
            {
                if (mode == InventoryControl.Mode.Craft)
                {
                    items.AddRange(Game.instance.user.Inventory.Where(x => x.CanCraft).Select(x => x));
                    detailsArray = items.ToArray();
                    // Sorted by recency and then cut to the first 15; for example, 40 craftable
                    // items give 15 cards.
                    Utils.Quicksort(detailsArray, SortingUtils.FilterByRecents);
                    detailsArray = detailsArray.Take(15).ToArray();
                }
                else if (mode == InventoryControl.Mode.Quest)
                {
                    List<string> itemTypes = new List<string>();
                    // The restriction is either a single item uid, if it is a key in data.Items,
                    // or a comma-separated list of types. For example, "ws,wd" is not a key, so it
                    // splits into two types, and only items of those types that the hero can use
                    // are kept.
                    if (!String.IsNullOrEmpty(itemRestriction))
                    {
                        if (Game.instance.data.Items.ContainsKey(itemRestriction))
                        {
                            items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && x.Uid == itemRestriction).Select(x => x));
                        }
                        else
                        {
                            itemTypes = itemRestriction.Split(',').ToList();
                            items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && (hero.CanUseItemType(x.InventoryItem.itemData.type) && itemTypes.Contains(x.InventoryItem.itemData.type))).Select(x => x));
                        }
                    }
                    else
                    {
                        items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && hero.CanUseItemType(x.InventoryItem.itemData.type)).Select(x => x));
                    }
                    detailsArray = items.ToArray();


                    // Holds the item the current hero already wears, so it can be pinned to the
                    // top after sorting instead of being sorted.
                    CustomerItem itemOnIt = null;
                    foreach (var item in detailsArray)
                    {
                        itemsWithHeroes.Add(item);
                    }

                    // Items worn by heroes who are not busy join the list as CustomerItem entries
                    // when they match the same rule: the type list if one exists, otherwise uid
                    // equality if a restriction is set, otherwise any type the hero can use.
                    if (inventoryControl.showEquipped)
                    {
                        foreach (var item in Game.instance.user.GenerateHeroItemsList(string.Empty).Where(x => !x.hero.IsBusy))
                        {
                            ItemData ii = item.iip.ItemData;
                            if (hero.CanUseItemType(ii.type) && (itemTypes.Count > 0 ? itemTypes.Contains(ii.type) : (!String.IsNullOrEmpty(itemRestriction) ? ii.uid == itemRestriction : true)))
                            {
                                if (item.hero == hero)
                                {
                                    itemOnIt = item;
                                }
                                else if (!items.Contains(item.iip))
                                {
                                    // Skipped when the same proxy is already listed from the
                                    // inventory, so one item never shows twice.
                                    itemsWithHeroes.Add(item);
                                }
                            }
                        }
                    }

                    // CustomerItem entries are unwrapped to their proxies so that SortByAdequacy
                    // compares two proxies; without this it would take its TradeItemData branch on
                    // them.
                    itemsWithHeroes.Sort((x, y) =>
                    {
                        object a = x;
                        object b = y;

                        if (x is CustomerItem) a = (x as CustomerItem).iip;
                        if (y is CustomerItem) b = (y as CustomerItem).iip;

                        return SortByAdequacy(a, b);
                    });

                    // Inserted after sorting so the hero's own item always leads the list.
                    if (itemOnIt != null) itemsWithHeroes.Insert(0, itemOnIt);
                }
                else if (mode == InventoryControl.Mode.QuestTrade)
                {
                    // The first QuestTrade refresh only sends the request and shows no cards; the
                    // cards come when OnGetTradeItems calls back. _tradeItemTypes is then nonzero,
                    // so later refreshes use _tradeItems even if the server returned nothing.
                    if (_tradeItemTypes == 0)
                    {
                        BuildTradeItems();
                    }
                    else
                    {
                        items.AddRange(_tradeItems.Select(x => x));
                        items.Sort(SortByAdequacy);

                        detailsArray = items.ToArray();
                    }
                }
                else if (mode == InventoryControl.Mode.Visitor)
                {
                    // Kept in the visitor's own order; no sort is applied.
                    items.AddRange(visitor.GetSuggestableItems().Select(x => x));
                    detailsArray = items.ToArray();
                }
                else if (mode == InventoryControl.Mode.TradeRequest)
                {
                    // Catalogue items with a positive price that pass FilterTradeItems with no
                    // type filter, meaning they are owned or at most five levels above the user.
                    items.AddRange(Game.instance.data.Items.Select(x => x.Value).Where(x => x.price > 0 && FilterTradeItems(x, null)).Select(x => x));
                    detailsArray = items.ToArray();
                    Utils.Quicksort(detailsArray, SortingUtils.FilterReversedRecipeBook);
                }
                else if (mode == InventoryControl.Mode.TradeCity)
                {
                    // Same as TradeRequest, except that an item is dropped when its type is "ch"
                    // and its uid starts with "key".
                    items.AddRange(Game.instance.data.Items.Select(x => x.Value).Where(x => x.price > 0 && (x.type != "ch" || !x.uid.StartsWith("key")) && FilterTradeItems(x, null)).Select(x => x));
                    detailsArray = items.ToArray();
                    Utils.Quicksort(detailsArray, SortingUtils.FilterReversedRecipeBook);
                }
                else if (mode == InventoryControl.Mode.Fusion)
                {
                    var fusionMax = (long)Game.instance.user.Modifier.value["fusion_max"];
                    // qualityMaximum takes precedence over qualityMinumum; if both are zero or
                    // below, no items are added and the list is empty. The minimum path also
                    // requires quality below 16, and both paths exclude types "ch" and "si".
                    if (qualityMaximum > 0)
                    {
                        items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.level <= fusionMax && x.Quality <= qualityMaximum && x.Quantity > 0 && x.InventoryItem.itemData.type != "ch" && x.InventoryItem.itemData.type != "si").Select(x => x));
                    }
                    else if (qualityMinumum > 0)
                    {
                        items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.level <= fusionMax && x.Quality >= qualityMinumum && x.Quality < 16 && x.Quantity > 0 && x.InventoryItem.itemData.type != "ch" && x.InventoryItem.itemData.type != "si").Select(x => x));
                    }
                    detailsArray = items.ToArray();
                    Utils.Quicksort(detailsArray, SortingUtils.FilterByQuantity);
                }
                else if (mode == InventoryControl.Mode.TradeOffer)
                {
                    var bannedKeys = Trade.GetBannedKeys();
                    // Owned, priced items whose uid is not among the banned keys.
                    items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && x.ItemData.price > 0 && !bannedKeys.ContainsKey(x.Uid)).Select(x => x));
                    detailsArray = items.ToArray();
                    Utils.Quicksort(detailsArray, SortingUtils.FilterInventoryAll);
                }
                else // all items
                {
                    items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0).Select(x => x));
                    detailsArray = items.ToArray();
                    Utils.Quicksort(detailsArray, SortingUtils.FilterInventoryAll);
                }
            }
            else
            {// list items
                // "fav" means favourites only in Craft and Fusion; in every other mode it is
                // treated as type "ch" below.
                if (filters.currentFilter == "fav" && (mode == InventoryControl.Mode.Craft || mode == InventoryControl.Mode.Fusion))
                {
                    if (mode == InventoryControl.Mode.Craft)
                    {
                        items.AddRange(Game.instance.user.Inventory.Where(x => x.CanCraft && x.IsFavorite).Select(x => x));
                        detailsArray = items.ToArray();
                        Utils.Quicksort(detailsArray, SortingUtils.FilterByRecents);
                    }
                    else
                    {
                        var fusionMax = (long)Game.instance.user.Modifier.value["fusion_max"];
                        if (qualityMaximum > 0)
                        {
                            items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.IsFavorite && x.InventoryItem.itemData.level <= fusionMax && x.Quality <= qualityMaximum && x.Quantity > 0 && x.InventoryItem.itemData.type != "ch" && x.InventoryItem.itemData.type != "si").Select(x => x));
                        }
                        else if (qualityMinumum > 0)
                        {
                            items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.IsFavorite && x.InventoryItem.itemData.level <= fusionMax && x.Quality >= qualityMinumum && x.Quality < 16 && x.Quantity > 0 && x.InventoryItem.itemData.type != "ch" && x.InventoryItem.itemData.type != "si").Select(x => x));
                        }
                        detailsArray = items.ToArray();
                        Utils.Quicksort(detailsArray, SortingUtils.FilterByQuantity);
                    }
                }
                else
                {
                    // For example, "fav" in Inventory mode lists items of type "ch", and "wd"
                    // lists items of type "wd".
                    var filter = (filters.currentFilter == "fav" ? "ch" : filters.currentFilter);

                    if (mode == InventoryControl.Mode.Inventory)
                    {
                        foreach (var inputItem in Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.type == filter && x.Quantity > 0))
                        {
                            // tmp - to show items that can be quality increaced as well
                            if (inputItem.Quality == inputItem.InventoryItem.MinQuality) items.Add(inputItem);
                            // The two conditions exclude each other and Quantity is already above
                            // zero, so each matching item is added exactly once.
                            if (inputItem.Quality != inputItem.InventoryItem.MinQuality && inputItem.Quantity > 0) items.Add(inputItem);
                        }
                        detailsArray = items.ToArray();
                        Utils.Quicksort(detailsArray, SortingUtils.FilterByQuantity);
                    }
                    else if (mode == InventoryControl.Mode.Visitor)
                    {
                        items.AddRange(visitor.GetSuggestableItems().Where(x => x.ItemData.type == filter).Select(x => x));
                        detailsArray = items.ToArray();
                    }
                    else if (mode == InventoryControl.Mode.Quest)
                    {
                        items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && x.InventoryItem.itemData.type == filter).Select(x => x));
                        detailsArray = items.ToArray();

                        CustomerItem itemOnIt = null;
                        foreach (var item in detailsArray)
                        {
                            itemsWithHeroes.Add(item);
                        }

                        if (inventoryControl.showEquipped)
                        {
                            // Unlike the "all" branch, hero-worn items here are taken by the raw
                            // filter value, with no CanUseItemType or restriction check.
                            foreach (var item in Game.instance.user.GenerateHeroItemsList(filters.currentFilter).Where(x => !x.hero.IsBusy))
                            {
                                if (item.hero == hero)
                                {
                                    itemOnIt = item;
                                }
                                else if (!items.Contains(item.iip))
                                {
                                    itemsWithHeroes.Add(item);
                                }
                            }
                        }

                        itemsWithHeroes.Sort((x, y) =>
                        {
                            object a = x;
                            object b = y;

                            if (x is CustomerItem) a = (x as CustomerItem).iip;
                            if (y is CustomerItem) b = (y as CustomerItem).iip;

                            return SortByAdequacy(a, b);
                        });

                        if (itemOnIt != null) itemsWithHeroes.Insert(0, itemOnIt);

                    }
                    else if (mode == InventoryControl.Mode.QuestTrade)
                    {
                        // Filters offers already received; this branch never sends a request, so
                        // before the first response it shows nothing.
                        items.AddRange(_tradeItems.Where(x => x.ItemData.type == filter).Select(x => x));
                        items.Sort(SortByAdequacy);

                        detailsArray = items.ToArray();
                    }
                    else if (mode == InventoryControl.Mode.Craft)
                    {
                        // Type "si" in Craft lists every owned item of that type by level, without
                        // requiring CanCraft.
                        if (filter != "si")
                        {
                            items.AddRange(Game.instance.user.Inventory.Where(x => x.CanCraft && x.itemData.type == filter).Select(x => x));

                            // The highest craftable level defaults to 1 when nothing is craftable.
                            // For example, with craftable levels 3 and 7 the cap is 7, and owned
                            // catalogue items of the same type, level 7 or lower and rare 1 or 2,
                            // that are not listed yet are appended.
                            long highestItemLevel = items.Count > 0 ? items.Max(x => (x as InventoryItem).itemData.level) : 1;
                            var showTooAdvancedItems = new List<InventoryItem>();
                            foreach (var itemData in Game.instance.data.Items.Select(x => x.Value).Where(x => x.type == filter && x.level <= highestItemLevel && (x.rare == 1 || x.rare == 2)))
                            {
                                if (!items.Any(x => (x as InventoryItem).itemData == itemData))
                                {
                                    var item = Game.instance.user.FindInventoryItemByUid(itemData.uid);
                                    if (item != null)
                                    {
                                        showTooAdvancedItems.Add(item);
                                    }
                                }
                            }

                            // for learning
                            var learningItems = new List<object>();
                            // For each craftable item whose current unlock is a recipe, the
                            // ItemData it unlocks (bonus read as a uid) is added once, when its
                            // type equals the current filter.
                            foreach (var inputItem in Game.instance.user.Inventory.Where(x => x.CanCraft))
                            {
                                var iul = inputItem.currentUnlock;
                                if (iul != null && iul.type == ItemUnlockData.Type.Recipe)
                                {
                                    var iData = Game.instance.data.FindItem(iul.bonus);
                                    if (iData.type == filters.currentFilter && !learningItems.Any(x => x == iData))
                                    {
                                        learningItems.Add(iData);
                                    }
                                }
                            }

                            // The array mixes InventoryItem and ItemData objects, so the
                            // favourites comparator has to accept both.
                            detailsArray = items.Concat(showTooAdvancedItems.Select(x => x)).Concat(learningItems.Select(x => x)).ToArray();
                            Utils.Quicksort(detailsArray, SortingUtils.FilterByFavorites);
                        }
                        else
                        {
                            items.AddRange(Game.instance.user.Inventory.Where(x => x.itemData.type == filter).Select(x => x));
                            detailsArray = items.ToArray();
                            Utils.Quicksort(detailsArray, SortingUtils.FilterByLevel);
                        }
                    }
                    else if (mode == InventoryControl.Mode.TradeRequest)
                    {
                        items.AddRange(Game.instance.data.Items.Select(x => x.Value).Where(x => x.price > 0 && FilterTradeItems(x, filter)).Select(x => x));
                        detailsArray = items.ToArray();
                        Utils.Quicksort(detailsArray, SortingUtils.FilterReversedRecipeBook);
                    }
                    else if (mode == InventoryControl.Mode.TradeCity)
                    {
                        items.AddRange(Game.instance.data.Items.Select(x => x.Value).Where(x => x.price > 0 && (x.type != "ch" || !x.uid.StartsWith("key")) && FilterTradeItems(x, filter)).Select(x => x));
                        detailsArray = items.ToArray();
                        Utils.Quicksort(detailsArray, SortingUtils.FilterReversedRecipeBook);
                    }
                    else if (mode == InventoryControl.Mode.TradeOffer)
                    {
                        var bannedKeys = Trade.GetBannedKeys();
                        items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.Quantity > 0 && x.ItemData.price > 0 && x.InventoryItem.itemData.type == filter && !bannedKeys.ContainsKey(x.Uid)).Select(x => x));
                        detailsArray = items.ToArray();
                        Utils.Quicksort(detailsArray, SortingUtils.FilterByLevel);
                    }
                    else if (mode == InventoryControl.Mode.Fusion)
                    {
                        var fusionMax = (long)Game.instance.user.Modifier.value["fusion_max"];
                        if (qualityMaximum > 0)
                        {
                            // No "ch"/"si" exclusion here, because the type is fixed by the
                            // filter.
                            items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.level <= fusionMax && x.Quality <= qualityMaximum && x.Quantity > 0 && x.InventoryItem.itemData.type == filter).Select(x => x));
                        }
                        else if (qualityMinumum > 0)
                        {
                            items.AddRange(Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.level <= fusionMax && x.Quality >= qualityMinumum && x.Quality < 16 && x.Quantity > 0 && x.InventoryItem.itemData.type == filter).Select(x => x));
                        }
                        detailsArray = items.ToArray();
                        Utils.Quicksort(detailsArray, SortingUtils.FilterByQuantity);
                    }
                }
            }

            // A fresh list on each refresh, so FilterQuestTradeItems always reads the latest
            // build.
            listViewData = new List<object>();

            // Only Quest mode fills itemsWithHeroes; a Quest refresh with no results falls through
            // to the empty detailsArray.
            if (itemsWithHeroes.Count > 0)
            {
                foreach (var c in itemsWithHeroes)
                {
                    if (c is CustomerItem)
                    {
                        var ci = c as CustomerItem;
                        // Cards for worn items carry the wearing hero and its PvP-slot flag;
                        // inventory cards pass null.
                        listViewData.Add(new InventoryItemCardControl.CardInfo(mode, ci.iip, hero, visitor, ci.hero, ci.isInPvpSlot));
                    }
                    else
                    {
                        listViewData.Add(new InventoryItemCardControl.CardInfo(mode, c, hero, visitor, null));
                    }
                }
            }
            else
            {
                foreach (var c in detailsArray)
                    listViewData.Add(new InventoryItemCardControl.CardInfo(mode, c, hero, visitor, null));
            }

            // QuestTrade cards go through the level and quality toggles, which also call SwapData;
            // other modes swap directly.
            if (mode == InventoryControl.Mode.QuestTrade)
            {
                FilterQuestTradeItems();
            }
            else
            {
                listView.SwapData(listViewData, forceUpdate: false);
            }

            // In Quest mode this holds only inventory proxies, not hero-worn items.
            Game.instance.detailsArray = detailsArray;
        }

        /// <summary>
        /// Entry 0 of each filter array acts as "all": while it is selected, nothing is removed on
        /// that axis. Otherwise each unselected entry removes its cards; for example, an unselected
        /// level entry with range 10 to 19 removes levels 10 through 19. Every card's data must be
        /// a TradeItemData, so this only holds in QuestTrade mode. It also runs on
        /// refreshTradeFilters.
        /// </summary>
        private void FilterQuestTradeItems()
        {
            var items = new List<object>();

            items.AddRange(listViewData);

            if (!InventoryFiltersControl.levelFilterDatas[0].isSelected)
            {
                for (int i = 1; i < InventoryFiltersControl.levelFilterDatas.Length; i++)
                {
                    TradeFilterData tfData = InventoryFiltersControl.levelFilterDatas[i];
                    if (!tfData.isSelected)
                    {
                        items.RemoveAll(x => ((x as InventoryItemCardControl.CardInfo).data as TradeItemData).ItemData.level >= tfData.minRange && ((x as InventoryItemCardControl.CardInfo).data as TradeItemData).ItemData.level <= tfData.maxRange);
                    }
                }
            }

            if (!InventoryFiltersControl.qualityFilterDatas[0].isSelected)
            {
                for (int i = 1; i < InventoryFiltersControl.qualityFilterDatas.Length; i++)
                {
                    TradeFilterData tfData = InventoryFiltersControl.qualityFilterDatas[i];
                    if (!tfData.isSelected)
                    {
                        // The quality-6 entry removes quality 6 and above, and other entries
                        // remove only their exact quality; items of type "si" are never removed by
                        // quality.
                        if (tfData.quality == 6)
                            items.RemoveAll(x => ((((x as InventoryItemCardControl.CardInfo).data as TradeItemData).Quality >= tfData.quality) && ((x as InventoryItemCardControl.CardInfo).data as TradeItemData).ItemData.type != "si"));
                        else
                            items.RemoveAll(x => ((((x as InventoryItemCardControl.CardInfo).data as TradeItemData).Quality == tfData.quality) && ((x as InventoryItemCardControl.CardInfo).data as TradeItemData).ItemData.type != "si"));
                    }
                }
            }

            listView.SwapData(items, forceUpdate: false);
        }

        /// <summary>
        /// Two proxies sort by descending power, while any other pair is read as TradeItemData and
        /// sorts by ascending power; ties go to SortByLevel.
        /// </summary>
        private int SortByPower(object a, object b)
        {
            int result = 0;
            if (a is InventoryItemProxy && b is InventoryItemProxy)
            {
                var x = a as InventoryItemProxy;
                var y = b as InventoryItemProxy;
                result = y.Power.CompareTo(x.Power);
            }
            else
            {
                var x = a as TradeItemData;
                var y = b as TradeItemData;
                result = x.Power.CompareTo(y.Power);
            }
            return (result != 0) ? result : SortByLevel(a, b);
        }

        /// <summary>
        /// Items at or above the hero's adequacy threshold sort first, because a true bool compares
        /// greater than false and y is compared to x. Ties fall through to break chance, then
        /// power, then level.
        /// </summary>
        private int SortByAdequacy(object a, object b)
        {
            bool x = false;
            bool y = false;
            int result = 0;
            if (a is InventoryItemProxy && b is InventoryItemProxy)
            {
                var xo = a as InventoryItemProxy;
                var yo = b as InventoryItemProxy;

                x = hero.GetItemAdequacy(xo.ItemData.level, xo.ItemData.type) >= Game.instance.data.Constants.equipmentAdequacyThreshold;
                y = hero.GetItemAdequacy(yo.ItemData.level, yo.ItemData.type) >= Game.instance.data.Constants.equipmentAdequacyThreshold;

                result = y.CompareTo(x);
            }
            else
            {
                var xo = a as TradeItemData;
                var yo = b as TradeItemData;

                x = hero.GetItemAdequacy(xo.ItemData.level, xo.ItemData.type) >= Game.instance.data.Constants.equipmentAdequacyThreshold;
                y = hero.GetItemAdequacy(yo.ItemData.level, yo.ItemData.type) >= Game.instance.data.Constants.equipmentAdequacyThreshold;

                result = y.CompareTo(x);
            }
            return (result != 0) ? result : SortByBreakChance(a, b);
        }

        /// <summary>
        /// Sorts by ascending break chance for the hero, computed from adequacy and quality.
        /// Chances below 0.005 count as zero, so 0.003 and 0.004 tie and the pair falls through to
        /// SortByPower.
        /// </summary>
        private int SortByBreakChance(object a, object b)
        {
            float x1 = 0.0f;
            float x2 = 0.0f;
            float y1 = 0.0f;
            float y2 = 0.0f;
            int result = 0;
            if (a is InventoryItemProxy && b is InventoryItemProxy)
            {
                var xo = a as InventoryItemProxy;
                var yo = b as InventoryItemProxy;

                x1 = hero.GetItemAdequacy(xo.ItemData.level, xo.ItemData.type);
                x2 = hero.GetItemBreakChance(x1, Convert.ToInt32(xo.Quality));

                y1 = hero.GetItemAdequacy(yo.ItemData.level, yo.ItemData.type);
                y2 = hero.GetItemBreakChance(y1, Convert.ToInt32(yo.Quality));

                x2 = (x2 < 0.005) ? 0 : x2;
                y2 = (y2 < 0.005) ? 0 : y2;
                result = x2.CompareTo(y2);
            }
            else
            {
                var xo = a as TradeItemData;
                var yo = b as TradeItemData;

                x1 = hero.GetItemAdequacy(xo.ItemData.level, xo.ItemData.type);
                x2 = hero.GetItemBreakChance(x1, Convert.ToInt32(xo.Quality));

                y1 = hero.GetItemAdequacy(yo.ItemData.level, yo.ItemData.type);
                y2 = hero.GetItemBreakChance(y1, Convert.ToInt32(yo.Quality));

                x2 = (x2 < 0.005) ? 0 : x2;
                y2 = (y2 < 0.005) ? 0 : y2;
                result = x2.CompareTo(y2);
            }
            return (result != 0) ? result : SortByPower(a, b);
        }

        /// <summary>
        /// Two proxies sort by ascending level, and any other pair by descending level as
        /// TradeItemData; this is the last tie-breaker, so equal levels return 0.
        /// </summary>
        private int SortByLevel(object a, object b)
        {
            int result = 0;
            if (a is InventoryItemProxy && b is InventoryItemProxy)
            {
                var x = a as InventoryItemProxy;
                var y = b as InventoryItemProxy;
                result = x.ItemData.level.CompareTo(y.ItemData.level);
            }
            else
            {
                var x = a as TradeItemData;
                var y = b as TradeItemData;
                result = y.ItemData.level.CompareTo(x.ItemData.level);
            }
            return result;
        }

        /// <summary>
        /// Passes when the type matches, or the filter is null or empty, and the user either owns
        /// the item or it is at most five levels above the user. For example, at user level 20 a
        /// level-25 item passes (20 minus 25 is -5), while a level-26 item passes only if owned.
        /// </summary>
        private bool FilterTradeItems(ItemData iData, string filter)
        {
            if (iData.type == filter || String.IsNullOrEmpty(filter))
            {
                var invItem = Game.instance.user.FindInventoryItemByUid(iData.uid);
                if (invItem != null || (Game.instance.user.Level - iData.level >= -5)) return true;
            }

            return false;
        }

        private void OnSelectedObjectChange()
        {
            // The null check skips firing when no listener is set.
            if (onInventoryItemCardSelected != null)
                Utils.Fire(onInventoryItemCardSelected, listView.SelectedObject);
        }

        private void BuildTradeItems()
        {
            // itemRestriction must be non-null here, since Split is called on it; the count stored
            // marks the request as sent, so RefreshItems stops requesting.
            List<string> itemTypes = itemRestriction.Split(',').ToList();
            _tradeItemTypes = itemTypes.Count;
            Game.instance.ServerSend(new object[]{
                "command",
                "GetTradeItemsByType",
                "itemType", this.itemRestriction,
                "tradeType", "offer"
            });
        }

        /// <summary>
        /// Each received entry becomes a TradeItemData, filtered with its own type so only the
        /// ownership-or-level rule applies, and is appended without clearing earlier offers.
        /// RefreshItems runs even when the event is not a GetTradeItemsEvent, and it then uses
        /// _tradeItems because _tradeItemTypes is nonzero.
        /// </summary>
        void OnGetTradeItems(object sender, NetworkEventDispatcher.EventArgs e)
        {
            GetTradeItemsEvent state = e.evt as GetTradeItemsEvent;
            if (state != null)
            {
                foreach (var item in state.items)
                {
                    var titem = new TradeItemData();
                    titem.UpdateFrom(item as Dictionary<string, object>);
                    if (FilterTradeItems(titem.ItemData, titem.ItemData.type))
                    {
                        _tradeItems.Add(titem);
                    }
                }
            }

            RefreshItems();
        }
    }
}
