/*
 * Shows the details of one item and lets the player act on it. The item comes from the inherited
 * `data`, which may be an InventoryItemProxy, an InventoryItem, an ItemData or a TradeItemData;
 * the computed properties iip, ii, iData and Quality turn it into the views the rest of the code
 * reads. Start wires buttons and tabs, and OnDestroy unwires them and flushes pending trash.
 * OnUpdateUI rebuilds the header, crafting cost rows, progress, price and tab panels from those
 * views. Trashing lowers quantity locally and reports the total later, favorite and disable
 * changes are applied locally before their server request is sent, and the arrows step through
 * Game.instance.detailsArray.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Reads its subject from the inherited `data` member; NextItem and PrevItem replace that
    /// member to switch items in place.
    /// </summary>
    public class DetailItemControl : ObjectControl
    {
        public TextMeshProUGUI itemNameTxt;
        public TextMeshProUGUI itemQualityTxt;
        public ButtonController exitButton;
        public SpriteLoader itemTypeImage;
        public RectTransform itemContent;
        public ItemControl itemPrefab;
        /// <summary>
        /// Large-size item display created on the first OnUpdateUI call and reused on every later
        /// refresh, so navigation changes its data instead of cloning a new one.
        /// </summary>
        ItemControl itemControl;
        public Slider itemProgress;
        public TextMeshProUGUI itemProgressText;
        public TextMeshProUGUI itemLevelText;
        public ButtonController trashButton;
        public ButtonController favButton;
        public Image favImage;
        public Sprite favoriteSprite;
        public Sprite unfavoriteSprite;
        public ButtonController disableButton;
        public Image disableImage;
        public Sprite disabledSprite;
        public Sprite undisabledSprite;
        public TextMeshProUGUI goldText;
        public TextMeshProUGUI timeText;
        public Image unavailableTimeImage;
        public TextMeshProUGUI inventoryText;
        public Material redMat;
        public Material normalMat;
        public TextMeshProUGUI disciplineText;
        public TextMeshProUGUI resourceText;
        public TextMeshProUGUI specialItemText;
        public TextMeshProUGUI masteredText;
        public RectTransform nextUnlockContent;
        public InventoryItemSimpleUnlockControl nextUnlockPrefab;
        public RectTransform resourcesContent;
        public RectTransform disciplinesContent;
        public RectTransform specialItemsContent;
        public DetailItemElementControl elementPrefab;
        /// <summary>
        /// Indexed by quality clamped to 6 here and for special-item tooltips, so at least seven
        /// materials are expected.
        /// </summary>
        public Material[] qualitiesNameMaterials;
        /// <summary>
        /// Shown only for craftable inventory items; hidden for known but uncraftable ones.
        /// </summary>
        public RectTransform UnlockPanel;
        public ButtonController nextArrow;
        public ButtonController prevArrow;

        public ButtonToggleController infoTabButton;
        public ButtonToggleController progressTabButton;
        public ButtonToggleController statsTabButton;
        public RectTransform infoPanel;
        public RectTransform progressPanel;
        public RectTransform statsPanel;
        public TextMeshProUGUI craftedAmountTitle;
        public TextMeshProUGUI craftedAmount;
        public TextMeshProUGUI soldInShopAmountTitle;
        public TextMeshProUGUI soldInShopAmount;
        public TextMeshProUGUI soldInTradeAmountTitle;
        public TextMeshProUGUI soldInTradeAmount;
        public TextMeshProUGUI lastCraftedDateTitle;
        public TextMeshProUGUI lastCraftedDate;
        public TextMeshProUGUI unlockDateTitle;
        public TextMeshProUGUI unlockDate;
        public TextMeshProUGUI rarityTitle;
        public TextMeshProUGUI rarity;
        public DetailItemProgressControl detailItemProgressPrefab;
        public Material desaturate;
        public Material fontDesaturate;
        public TextMeshProUGUI unlockBlueprintText;
        public RectTransform unlockBlueprintPanel;

        /// <summary>
        /// Position of `data` in Game.instance.detailsArray; -1 hides both arrows, so NextItem and
        /// PrevItem are never reachable without a real position.
        /// </summary>
        private int _currentIndex = -1;
        /// <summary>
        /// Units removed locally but not yet reported to the server; TrashItems sends this total
        /// and resets it to zero.
        /// </summary>
        private long _trashCount;
        /// <summary>
        /// One command object shared by favorite and disable requests, so a response to either runs
        /// whichever response handlers are subscribed at that moment.
        /// </summary>
        private ServerCommand _command = new ServerCommand();
        /// <summary>
        /// Set after the first confirmed trash so later clicks skip the confirmation popup; cleared
        /// whenever the arrows switch items.
        /// </summary>
        private bool _hasTrashedOnce;

        /// <summary>
        /// Owning view, closed by the exit button and again from OnDestroy.
        /// </summary>
        public ViewDetail view { get; set; }
        /// <summary>
        /// When true, Start keeps _currentIndex at -1 so the arrows stay hidden.
        /// </summary>
        public bool isEquippedHeroItem { get; set; }

        /// <summary>
        /// The proxy form of `data`, or null for any other data type; trash and disable work only
        /// through this.
        /// </summary>
        private InventoryItemProxy iip
        {
            get
            {
                if (data is InventoryItemProxy)
                {
                    return data as InventoryItemProxy;
                }
                return null;
            }
        }

        /// <summary>
        /// Inventory item behind `data`: taken from the proxy when there is one, otherwise `data`
        /// itself if it is an InventoryItem, else null.
        /// </summary>
        private InventoryItem ii
        {
            get
            {
                if (iip != null)
                {
                    return iip.InventoryItem;
                }

                if (data is InventoryItem)
                {
                    return data as InventoryItem;
                }

                return null;
            }
        }

        /// <summary>
        /// Last ItemData found for a TradeItemData and the `data` object it was found for; together
        /// they let iData skip repeated lookups.
        /// </summary>
        private ItemData _iData;
        private object _iDataSource;
        /// <summary>
        /// Resolution order is inventory item data, then `data` as ItemData, then a cached lookup
        /// by the trade item's ItemUid; null when none applies, which makes OnUpdateUI do nothing.
        /// </summary>
        private ItemData iData
        {
            get
            {
                if (ii != null)
                {
                    return ii.itemData;
                }
                if (data is ItemData)
                {
                    return data as ItemData;
                }
                if (data is TradeItemData)
                {
                    // Cache because of performance problems in FindItem(TradeItemData.ItemUid)
                    if (_iData == null || _iDataSource != data)
                    {
                        // The cache is refreshed when nothing is cached or `data` now refers to a
                        // different object than the one the cache was built for.
                        _iData = Game.instance.data.FindItem((data as TradeItemData).ItemUid);
                        _iDataSource = data;
                    }
                    return _iData;
                }

                return null;
            }
        }

        /// <summary>
        /// Proxy quality first, then the inventory item's MinQuality, then the trade item's
        /// quality; a plain ItemData gives 0.
        /// </summary>
        private long Quality
        {
            get
            {
                if(iip != null)
                {
                    return iip.Quality;
                }
                if (ii != null)
                {
                    return ii.MinQuality;
                }
                if(data is TradeItemData)
                {
                    return (data as TradeItemData).Quality;
                }

                return 0;
            }
        }

        /// <summary>
        /// Works out the navigation index, registers every listener that OnDestroy removes, sets
        /// localized tab texts and the initial panel visibility.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            if (Game.instance.detailsArray != null)
            {
                // ItemData and equipped hero items never navigate; otherwise the index is where
                // `data` sits in the array, and IndexOf gives -1 when it is absent, which also
                // disables the arrows.
                _currentIndex = data is ItemData || isEquippedHeroItem ? -1 : Array.IndexOf(Game.instance.detailsArray, data);
            }
            // Both arrows share one condition, so they are either both shown or both hidden.
            nextArrow.gameObject.SetActive(_currentIndex != -1);
            prevArrow.gameObject.SetActive(_currentIndex != -1);

            // Registring for actions
            nextArrow.onClick.AddListener(NextItem);
            prevArrow.onClick.AddListener(PrevItem);
            trashButton.onClick.AddListener(OnTrash);

            // Exit item selection Action
            exitButton.onClick.AddListener(OnExit);

            // Register favorite button
            favButton.onClick.AddListener(OnFavoriteItem);

            // Register disable button
            disableButton.onClick.AddListener(OnDisableItem);

            // Register for tab toggle event
            infoTabButton.onToggled += UpdateVisibility;
            progressTabButton.onToggled += UpdateVisibility;
            statsTabButton.onToggled += UpdateVisibility;

            // Set locale tab names
            infoTabButton.text = Game.instance.text.GetText("item_tab_info", true);
            progressTabButton.text = Game.instance.text.GetText("item_tab_progress", true);
            statsTabButton.text = Game.instance.text.GetText("item_tab_stats", true);
            unlockBlueprintText.text = Game.instance.text.GetText("unlock_blueprint_components", true);

            // play sound on popups opening
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);

            // Initial panels before the first refresh: the info panel only for craftable inventory
            // items, the blueprint panel for everything else, regardless of which tab is toggled.
            infoPanel.gameObject.SetActive(ii != null && ii.CanCraft);
            unlockBlueprintPanel.gameObject.SetActive(ii == null || !ii.CanCraft);
        }

        /// <summary>
        /// Flushes pending trash while `data` still refers to the trashed proxy, then removes every
        /// listener Start and the request methods added.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            // Must run before the view closes, because TrashItems reads iip to build the request.
            TrashItems();

            // Unregistering for actions
            nextArrow.onClick.RemoveListener(NextItem);
            prevArrow.onClick.RemoveListener(PrevItem);
            trashButton.onClick.RemoveListener(OnTrash);
            exitButton.onClick.RemoveListener(OnExit);
            favButton.onClick.RemoveListener(OnFavoriteItem);
            disableButton.onClick.RemoveListener(OnDisableItem);
            // Unregister for tab toggle event
            infoTabButton.onToggled -= UpdateVisibility;
            progressTabButton.onToggled -= UpdateVisibility;
            statsTabButton.onToggled -= UpdateVisibility;

            // Drops response handlers whose request may still be pending; removing a handler that
            // is not subscribed leaves a delegate unchanged.
            _command.onServerResponseEvent -= OnDisableResponse;
            _command.onServerResponseEvent -= OnFavoriteResponse;

            // Update details array
            if (view != null)
            {
                view.hasBeenDestroyed = true;
                view.ViewClose();
            }
        }

        /// <summary>
        /// Rebuilds the whole display from the current `data`; nothing happens when iData resolves
        /// to null.
        /// </summary>
        protected override void OnUpdateUI()
        {
            // If we don't have an valid ItemData, close popup
            if (iData != null)
            {
                // Rows from the previous item are removed first, since FillEmptySpaces pads by
                // child count and would otherwise see stale entries.
                Utils.DestroyChildren(resourcesContent, true);
                Utils.DestroyChildren(specialItemsContent, true);
                Utils.DestroyChildren(disciplinesContent, true);
                Utils.DestroyChildren(nextUnlockContent, true);

                string itemName = iData.name;
                // Quality selects the localized label key, e.g. quality 3 reads "item_quality_3".
                string itemQuality = Game.instance.data.GetText("item_quality_" + Quality);

                // Qualities above 6 share the last material, e.g. quality 9 uses index 6.
                itemQualityTxt.fontSharedMaterial = qualitiesNameMaterials[Math.Min(Quality, 6)];

                itemNameTxt.text = itemName;
                itemNameTxt.ForceMeshUpdate();
                itemNameTxt.text = Utils.FormatTitle(itemName);
                itemNameTxt.ForceMeshUpdate();
                itemQualityTxt.text = Utils.FormatTitle(itemQuality);

                // Only the first refresh clones the large display; later refreshes reuse it.
                if (itemControl == null)
                {
                    itemControl = ItemControl.Clone<ItemControl>(itemPrefab);
                    itemControl.SetParent(itemContent);
                    itemControl.size = ItemControl.Size.Large;
                }

                itemLevelText.text = iData.level.ToString();
                // Type icon is loaded by key, e.g. type "sword" loads "itemtype_sword".
                itemTypeImage.LoadAsync("itemtype_" + iData.type);

                disciplineText.text = Utils.FormatTitle(Game.instance.text.GetText("disciplines", true));
                resourceText.text = Utils.FormatTitle(Game.instance.text.GetText("resources", true));
                specialItemText.text = Utils.FormatTitle(Game.instance.text.GetText("special_item", true));

                // Mastered label, progress slider and the no-time icon start hidden and are turned
                // back on by the branches below.
                masteredText.text = Game.instance.text.GetText("mastered", true, true, true);
                masteredText.gameObject.SetActive(false);

                itemProgress.gameObject.SetActive(false);
                unavailableTimeImage.gameObject.SetActive(false);

                // Inventory items get progress, cost rows and price; other data falls to the
                // plain-item branch further down.
                if (ii != null)
                {
                    itemProgress.gameObject.SetActive(true);
                    if (ii.CanCraft)
                    {
                        UnlockPanel.gameObject.SetActive(true);
                        // Setup InventoryItem
                        float craftingTime = ii.craftingTime;
                        // craftingTime is in milliseconds, e.g. 90000 becomes a 1 minute 30 second
                        // span; zero or less shows the unavailable icon with no text.
                        if(craftingTime > 0.0f)
                        {
                            TimeSpan time = TimeSpan.FromMilliseconds(craftingTime);
                            timeText.text = Utils.FormatTimeSpan(time, true);
                        }
                        else
                        {
                            timeText.text = string.Empty;
                            unavailableTimeImage.gameObject.SetActive(true);
                        }

                        // Level 5 is the top; the progress bar is swapped for the mastered label
                        // and no next-unlock preview is added.
                        if (ii.Level.value >= 5)
                        {
                            itemProgress.gameObject.SetActive(false);
                            masteredText.gameObject.SetActive(true);
                            // Endgame | item level 5
                        }
                        else
                        {
                            // Progress covers only the current level's band. Example: level 2,
                            // requirement 20 for level 2 and 50 for level 3, 35 crafted gives text
                            // "15/30" and a slider from 20 to 50 at 35.
                            long targetLevel = ii.Level.value + 1;
                            long maxValueForCurrentLevel = ii.GetUnlockRequirement(targetLevel);
                            // Level 1 has no earlier requirement, so its band starts at 0.
                            long minValueForCurrentLevel = targetLevel > 1 ? ii.GetUnlockRequirement(targetLevel - 1) : 0;

                            itemProgressText.text = string.Format("{0}/{1}", ii.Crafted.value - minValueForCurrentLevel, maxValueForCurrentLevel - minValueForCurrentLevel);
                            itemProgress.minValue = targetLevel == 1 ? 0 : (float)ii.GetUnlockRequirement(targetLevel - 1);
                            itemProgress.maxValue = (float)maxValueForCurrentLevel;
                            itemProgress.value = (float)ii.Crafted.value;

                            //next preview item
                            if (ii.Level < 5)
                            {
                                // Add new item prefab
                                InventoryItemSimpleUnlockControl iiPreview = Control.Clone<InventoryItemSimpleUnlockControl>(nextUnlockPrefab, false);
                                iiPreview.SetParent(nextUnlockContent);
                                // Preview shows what unlocks at the next level.
                                iiPreview.data = new InventoryItemUnlockControl.UnlockInfo((ii.Level.value + 1), ii);
                            }
                        }

                        int disciplineCount = 0;
                        // Each resource cost is the base amount plus any modifier stored under the
                        // same key; e.g. base 10 with modifier -4 shows 6, while modifier -10
                        // totals 0 and the row is skipped.
                        foreach (var kvp in ii.itemData.resources)
                        {
                            long crafingCost = 0;
                            if (ii.ModifiedResources.value.ContainsKey(kvp.Key))
                            {
                                crafingCost += (long)ii.ModifiedResources.value[kvp.Key];
                            }

                            if (crafingCost + kvp.Value > 0)
                            {
                                DetailItemElementControl element = Control.Clone<DetailItemElementControl>(elementPrefab, false);
                                element.image.LoadAsync(kvp.Key);
                                element.rightText.text = Utils.abreviateNumber(kvp.Value + crafingCost);
                                element.tooltipText = Utils.FormatTitle(Game.instance.data.GetText(kvp.Key));
                                element.SetParent(resourcesContent);
                                disciplineCount++;
                            }
                        }

                        // First special component: name in item1, count in i1c, quality in i1q,
                        // with the same modifier rule as resources.
                        if (!string.IsNullOrEmpty(ii.itemData.item1))
                        {
                            long crafingCost = 0;
                            if (ii.ModifiedResources.value.ContainsKey(ii.itemData.item1))
                            {
                                crafingCost += (long)ii.ModifiedResources.value[ii.itemData.item1];
                            }

                            if (crafingCost + ii.itemData.i1c > 0)
                            {
                                DetailItemElementControl element = Control.Clone<DetailItemElementControl>(elementPrefab, false);
                                element.SetParent(specialItemsContent);
                                // The element's own icon loads the "invisible" key and a tiny
                                // ItemControl is parented under that image to show the component
                                // instead.
                                element.image.LoadAsync("invisible");

                                ItemControl specialItem = ItemControl.Clone<ItemControl>(itemPrefab);
                                specialItem.size = ItemControl.Size.Tiny;
                                specialItem.quality = Convert.ToInt32(ii.itemData.i1q);
                                ItemData iDataItem1 = Game.instance.data.FindItem(ii.itemData.item1);
                                specialItem.data = iDataItem1;
                                specialItem.SetParent(element.image.GetComponent<RectTransform>());

                                element.rightText.text = (ii.itemData.i1c + crafingCost).ToString();
                                itemName = iDataItem1.name;
                                // A positive quality prefixes its label to the tooltip name, e.g.
                                // quality 2 puts the "item_quality_2" text before the name, and
                                // picks the clamped material.
                                if (specialItem.quality > 0)
                                {
                                    itemName = string.Format("{0} {1}", Game.instance.data.GetText("item_quality_" + specialItem.quality), itemName);
                                    element.tooltipMaterial = qualitiesNameMaterials[Math.Min(specialItem.quality, 6)];
                                }
                                element.tooltipText = Utils.FormatTitle(itemName);
                            }
                        }

                        // Second special component, handled exactly like the first but from item2,
                        // i2c and i2q.
                        if (!string.IsNullOrEmpty(ii.itemData.item2))
                        {
                            long crafingCost = 0;
                            if (ii.ModifiedResources.value.ContainsKey(ii.itemData.item2))
                            {
                                crafingCost += (long)ii.ModifiedResources.value[ii.itemData.item2];
                            }

                            if (crafingCost + ii.itemData.i2c > 0)
                            {
                                DetailItemElementControl element = Control.Clone<DetailItemElementControl>(elementPrefab, false);
                                element.SetParent(specialItemsContent);
                                element.image.LoadAsync("invisible");

                                ItemControl specialItem = ItemControl.Clone<ItemControl>(itemPrefab);
                                specialItem.quality = Convert.ToInt32(ii.itemData.i2q);
                                specialItem.size = ItemControl.Size.Tiny;
                                ItemData iDataItem2 = Game.instance.data.FindItem(ii.itemData.item2);
                                specialItem.data = iDataItem2;
                                specialItem.SetParent(element.image.GetComponent<RectTransform>());

                                element.rightText.text = (ii.itemData.i2c + crafingCost).ToString();
                                itemName = iDataItem2.name;
                                if (specialItem.quality > 0)
                                {
                                    itemName = string.Format("{0} {1}", Game.instance.data.GetText("item_quality_" + specialItem.quality), itemName);
                                    element.tooltipMaterial = qualitiesNameMaterials[Math.Min(specialItem.quality, 6)];
                                }
                                element.tooltipText = Utils.FormatTitle(itemName);
                            }
                        }

                        int specialCount = 0;
                        // Discipline rows take no modifiers and are added for every entry,
                        // including zero values.
                        foreach (var kvp in ii.itemData.disciplines)
                        {
                            DetailItemElementControl element = Control.Clone<DetailItemElementControl>(elementPrefab, false);
                            element.image.LoadAsync(kvp.Key);
                            element.rightText.text = Utils.abreviateNumber(kvp.Value);
                            element.tooltipText = Utils.FormatTitle(Game.instance.data.GetText(kvp.Key));
                            element.SetParent(disciplinesContent);
                            specialCount++;
                        }
                    }
                    else
                    {
                        itemProgress.minValue = 0;
                        itemProgress.maxValue = 1;
                        itemProgress.value = 0;
                        itemProgressText.text = string.Empty;
                        timeText.text = string.Empty;
                        unavailableTimeImage.gameObject.SetActive(true);

                        UnlockPanel.gameObject.SetActive(false);
                    }

                    // Price comes from a shop proxy: the current one if `data` is a proxy,
                    // otherwise one looked up by uid at the item's lowest quality.
                    InventoryItemProxy shopItem = iip;
                    if (shopItem == null)
                    {
                        shopItem = Game.instance.user.FindInventoryItemProxyByUid(ii.Uid, ii.MinQuality);
                    }

                    if (shopItem != null)
                    {
                        itemControl.data = shopItem;
                        goldText.text = Utils.FormatNumber(shopItem.Price, ',');
                    }
                    else
                    {
                        // Without a proxy the display and price fall back to the inventory item at
                        // its MinQuality.
                        itemControl.data = ii;
                        itemControl.quality = Convert.ToInt32(ii.MinQuality);
                        goldText.text = Utils.FormatNumber(InventoryItem.FindItemPriceByQuality(ii.itemData, ii.MinQuality), ',');
                    }
                }
                else
                { // Setup ItemData
                    if(data is TradeItemData)
                    {
                        // Only trade items carry a quality to apply; for plain ItemData the
                        // display keeps the quality it already had.
                        itemControl.quality = Convert.ToInt32((data as TradeItemData).Quality);
                    }

                    itemControl.data = iData;
                    itemProgress.minValue = 0;
                    itemProgress.maxValue = 1;
                    itemProgress.value = 0;
                    itemProgressText.text = string.Empty;
                    timeText.text = string.Empty;
                    unavailableTimeImage.gameObject.SetActive(true);
                    // Reads the quality back from the display, so it matches the trade item's
                    // quality when one was set above.
                    goldText.text = Utils.FormatNumber(InventoryItem.FindItemPriceByQuality(itemControl.data as ItemData, itemControl.quality), ',');
                }
                
                // Padding, inventory count, favorite and disable state are refreshed on every
                // rebuild, after all rows exist.
                FillEmptySpaces();
                UpdateInventory();
                UpdateFavorite();
                UpdateDisable();

                // Statistics and progress tabs apply only to inventory items; craftable ones show
                // the panel of the toggled tab, uncraftable ones show the blueprint panel under
                // either the info or the progress tab.
                if (ii != null)
                {
                    UpdateStatistics();
                    if (ii.CanCraft)
                    {
                        unlockBlueprintPanel.gameObject.SetActive(false);
                        infoPanel.gameObject.SetActive(infoTabButton.isToggled);
                        progressPanel.gameObject.SetActive(progressTabButton.isToggled);
                        UpdateProgress();
                    }
                    else
                    {
                        progressPanel.gameObject.SetActive(false);
                        infoPanel.gameObject.SetActive(false);
                        unlockBlueprintPanel.gameObject.SetActive(progressTabButton.isToggled || infoTabButton.isToggled);
                    }
                }
                else // tabs
                {
                    // Without an inventory item the stats and progress tabs are locked; if one was
                    // selected, the info tab is forced on and visibility reapplied, which then
                    // shows the blueprint panel.
                    statsTabButton.interactable = false;
                    progressTabButton.interactable = false;
                    if (statsTabButton.isToggled || progressTabButton.isToggled)
                    {
                        statsTabButton.isToggled = false;
                        progressTabButton.isToggled = false;
                        infoTabButton.isToggled = true;
                        UpdateVisibility();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the statistics tab labels and values for the current inventory item; only called
        /// when ii is not null.
        /// </summary>
        private void UpdateStatistics()
        {
            craftedAmountTitle.text = Game.instance.text.GetText("stats_crafted_title", true);
            soldInShopAmountTitle.text = Game.instance.text.GetText("stats_sold_in_shop_title", true);
            soldInTradeAmountTitle.text = Game.instance.text.GetText("stats_sold_in_trade_title", true);
            lastCraftedDateTitle.text = Game.instance.text.GetText("stats_last_crafted_title", true);
            unlockDateTitle.text = Game.instance.text.GetText("stats_unlock_date_title", true);
            rarityTitle.text = Game.instance.text.GetText("stats_rarity_title", true);

            craftedAmount.text = ii.Crafted.ToString();
            soldInShopAmount.text = ii.SoldCount.ToString();
            soldInTradeAmount.text = ii.TradedCount.ToString();

            DateTime cacheDate;
            // Dates are milliseconds after Utils.EpochTime, so a LastCraft of 0 lands exactly on
            // the epoch and shows the never-crafted text.
            cacheDate = Utils.EpochTime.AddMilliseconds(ii.LastCraft);
            lastCraftedDate.text = cacheDate == Utils.EpochTime ? Game.instance.text.GetText("never_crafted", true) : cacheDate.ToShortDateString();
            cacheDate = Utils.EpochTime.AddMilliseconds(ii.UnlockDate);
            // Unlock date is only meaningful once the item can be crafted; otherwise the
            // not-unlocked text is shown.
            unlockDate.text = ii.CanCraft ? cacheDate.ToShortDateString() : Game.instance.text.GetText("not_unlocked", true);
            rarity.text = Game.instance.text.GetText("rarity_" + ii.itemData.rare, true);
        }

        /// <summary>
        /// Builds one row per level 1 to 5; reached levels show 0, the first unreached level shows
        /// the fraction still missing taken from the slider, and later levels show 1. Reads slider
        /// values set earlier in OnUpdateUI, so it must run after them.
        /// </summary>
        private void UpdateProgress()
        {
            Utils.DestroyChildren(progressPanel, true);
            bool isFirstUnlock = false;
            for (int i=1; i<6; i++)
            {
                DetailItemProgressControl progress = DetailItemProgressControl.Clone<DetailItemProgressControl>(detailItemProgressPrefab);
                ItemUnlockData _iud = ii.GetUnlock(i);
                if (_iud.required <= ii.Crafted)
                {
                    progress.progress = 0f;
                }
                else
                {
                    if (!isFirstUnlock)
                    {
                        isFirstUnlock = true;
                        // With the slider from 20 to 50 at 35, the missing fraction is 1 - 15/30 =
                        // 0.5.
                        progress.progress = 1f - (itemProgress.value - itemProgress.minValue) / (itemProgress.maxValue - itemProgress.minValue);
                    }
                    else
                    {
                        progress.progress = 1f;
                    }
                }
                progress.ii = ii;
                progress.data = _iud;
                progress.SetParent(progressPanel);
            }
        }

        /// <summary>
        /// Pads the grids with empty elements to 6 resource, 8 discipline and 2 special slots; a
        /// grid already at or above its size gets nothing, since the loop count is then zero or
        /// negative.
        /// </summary>
        private void FillEmptySpaces()
        {
            int missingCount = 6 - resourcesContent.childCount;

            for (int i = 0; i < missingCount; i++)
            {
                DetailItemElementControl element = Control.Clone<DetailItemElementControl>(elementPrefab, false);
                element.SetEmpty();
                element.SetParent(resourcesContent);
            }

            missingCount = 8 - disciplinesContent.childCount;

            for (int i = 0; i < missingCount; i++)
            {
                DetailItemElementControl element = Control.Clone<DetailItemElementControl>(elementPrefab, false);
                element.SetEmpty();
                element.SetParent(disciplinesContent);
            }

            missingCount = 2 - specialItemsContent.childCount;

            for (int i = 0; i < missingCount; i++)
            {
                DetailItemElementControl element = Control.Clone<DetailItemElementControl>(elementPrefab, false);
                element.SetEmpty();
                element.SetParent(specialItemsContent);
            }
        }

        #region Trash Item
        /// <summary>
        /// First click asks for confirmation and the callback trashes one unit and sets
        /// _hasTrashedOnce; later clicks trash one unit at once. Quantity drops locally only, and
        /// the server hears the total from TrashItems.
        /// </summary>
        private void OnTrash()
        {
            if (_hasTrashedOnce)
            {
                // Nothing happens when `data` is not a proxy or none are left, so _trashCount
                // never exceeds the units actually removed.
                if (iip != null && iip.Quantity > 0)
                {
                    _trashCount += 1;
                    iip.InventoryItem.AddQuantityForQuality(-1, iip.Quality);

                    // Update all Inventory UI
                    UpdateInventory();

                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_TrashItem);
                }
            }
            else
            {
                PopupUtils.ConfirmPopupShow(
                    Game.instance.text.GetText("trash_item_confirmation_title", true),
                    Game.instance.text.GetText("trash_item_confirmation", true),
                    Game.instance.text.GetText("confirm", true), string.Empty,
                    () =>
                    {
                        if (iip != null && iip.Quantity > 0)
                        {
                            _trashCount += 1;
                            iip.InventoryItem.AddQuantityForQuality(-1, iip.Quality);

                            // Update all Inventory UI
                            UpdateInventory();
                        }
                        // Set and sound played even if no unit was removed, so the next click
                        // skips the popup.
                        _hasTrashedOnce = true;
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_TrashItem);
                    });
            }
        }

        /// <summary>
        /// Reports all units trashed since the last flush as one DeleteInventoryItems entry with
        /// uid, quality and count, e.g. three clicks send quantity "3". Runs before navigation and
        /// on destroy, while iip still refers to the trashed item.
        /// </summary>
        private void TrashItems()
        {
            if (_trashCount > 0)
            {
                List<Dictionary<string, string>> items = new List<Dictionary<string, string>>();
                Dictionary<string, string> item = new Dictionary<string, string>();

                item["uid"] = iip.Uid;
                item["quality"] = iip.Quality.ToString();
                item["quantity"] = _trashCount.ToString();

                items.Add(item);

                // Send command
                Game.instance.ServerSend(
                    "command", "DeleteInventoryItems",
                    "items", items
                );
            }
            // Reset whether or not anything was sent, so no unit is reported twice.
            _trashCount = 0;
        }
        #endregion

        private void OnExit()
        {
            if (view != null)
            {
                view.ViewClose();
            }
        }

        /// <summary>
        /// Trash button shows only with no dialog open, the inventory view in Inventory mode, a
        /// proxy as data and the user allowed to trash; it is clickable only while quantity is
        /// above 0. The count turns red at zero.
        /// </summary>
        private void UpdateInventory()
        {
            ViewInventory inventory = Game.instance.views.GetView<ViewInventory>();
            ViewDialog dialog = Game.instance.views.GetView<ViewDialog>();
            // Get Trash Button visibility
            bool visible = dialog == null && inventory != null && inventory.mode == InventoryControl.Mode.Inventory && iip != null && Game.instance.user.CanTrashItems();
            trashButton.gameObject.SetActive(visible);

            // Get Inventory Text visibility and color
            inventoryText.fontSharedMaterial = normalMat;

            if (visible)
            {
                // Trash Item Button Activity
                trashButton.interactable = visible && iip.Quantity > 0;
            }

            // Update inventory text
            if (iip != null)
            {
                inventoryText.text = Utils.FormatNumber(iip.Quantity, ',');
                inventoryText.fontSharedMaterial = iip.Quantity > 0 ? normalMat : redMat;
            }
            else if (ii != null)
            {
                // Without a proxy the count is the item's total across qualities.
                inventoryText.text = Utils.FormatNumber(ii.TotalQuantity(), ',');
                inventoryText.fontSharedMaterial = ii.TotalQuantity() > 0 ? normalMat : redMat;
            }
            else
            {
                inventoryText.text = "0";
            }
        }

        /// <summary>
        /// Favorite toggle exists only for inventory items; its sprite follows the item's current
        /// flag.
        /// </summary>
        private void UpdateFavorite()
        {
            // Get Fav button visibility
            favButton.gameObject.SetActive(ii != null);

            if (ii != null)
            {
                // Update fav button image
                favImage.sprite = ii.IsFavorite ? favoriteSprite : unfavoriteSprite;
            }
        }

        /// <summary>
        /// Applies the flipped favorite flag locally, shows a message for the new state and sends
        /// it to the server; the button stays disabled until OnFavoriteResponse runs.
        /// </summary>
        private void OnFavoriteItem()
        {
            if (ii != null)
            {
                // Holds the negation of the current flag, i.e. the value about to be set locally
                // and sent.
                bool wasFavorite = !ii.IsFavorite.value;

                if (!ii.IsFavorite.value)
                {
                    Game.instance.infoPanel.PushMessage(
                        String.Format(Game.instance.text.GetText("info_item_favorite", true), Utils.FormatTitle(ii.itemData.name)),
                        InfoPanel.MessageType.Info
                    );
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(
                        String.Format(Game.instance.text.GetText("info_item_unfavorite", true), Utils.FormatTitle(ii.itemData.name)),
                        InfoPanel.MessageType.Info
                    );
                }

                // Update UI if necessary
                favButton.interactable = false;
                ii.IsFavorite.Set(wasFavorite);
                UpdateFavorite();

                _command.onServerResponseEvent += OnFavoriteResponse;
                // Send server request
                _command.Send(
                    "command", "FavoriteItem",
                    "itemUid", ii.Uid,
                    "favorite", wasFavorite
                );
            }
        }

        /// <summary>
        /// Re-enables the favorite button after a response and unsubscribes so the next request can
        /// subscribe again.
        /// </summary>
        private void OnFavoriteResponse()
        {
            favButton.interactable = true;
            _command.onServerResponseEvent -= OnFavoriteResponse;
        }

        /// <summary>
        /// Hidden entirely when the user cannot disable items; otherwise shown only for proxies,
        /// with the sprite following the proxy's disabled state.
        /// </summary>
        private void UpdateDisable()
        {
            if (!Game.instance.user.CanDisable())
            {
                disableButton.gameObject.SetActive(false);
                return;
            }
            disableButton.gameObject.SetActive(iip != null);

            if (iip != null)
            {
                disableImage.sprite = iip.IsQualityDisabled ? disabledSprite : undisabledSprite;
            }
        }

        /// <summary>
        /// The message reflects the state before toggling; the value ToggleQuality returns is sent
        /// as the disable flag together with the proxy's quality, and the button stays disabled
        /// until OnDisableResponse runs.
        /// </summary>
        public void OnDisableItem()
        {
            if (iip != null)
            {
                if (iip.IsQualityDisabled)
                {
                    Game.instance.infoPanel.PushMessage(
                        String.Format(Game.instance.text.GetText("info_item_undisable", true), Utils.FormatTitle(iip.InventoryItem.itemData.name)),
                        InfoPanel.MessageType.Info
                    );
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(
                        String.Format(Game.instance.text.GetText("info_item_disable", true), Utils.FormatTitle(iip.InventoryItem.itemData.name)),
                        InfoPanel.MessageType.Info
                    );
                }

                // Update UI if necessary
                bool disabled = iip.ToggleQuality();
                disableButton.interactable = false;

                UpdateDisable();

                _command.onServerResponseEvent += OnDisableResponse;
                // Send server request
                _command.Send(
                    "command", "DisableItem",
                    "itemUid", iip.Uid,
                    "disable", disabled,
                    "quality", iip.Quality
                );
            }
        }

        /// <summary>
        /// Unsubscribes and re-enables the disable button once a response arrives.
        /// </summary>
        private void OnDisableResponse()
        {
            _command.onServerResponseEvent -= OnDisableResponse;
            disableButton.interactable = true;
        }

        /// <summary>
        /// Flushes trash for the current item, then moves forward, skipping ItemData entries and
        /// items whose IsNormalItem is false. The counter caps the search at max + 1 extra steps,
        /// so an array of only skippable entries leaves `data` unchanged instead of looping
        /// forever.
        /// </summary>
        private void NextItem()
        {
            TrashItems();

            NextIndex();
            int max = Game.instance.detailsArray.Length;
            int counter = 0;
            while(Game.instance.detailsArray.Length > 0 && counter <= max && (Game.instance.detailsArray[_currentIndex] is ItemData ||
                (Game.instance.detailsArray[_currentIndex] is InventoryItem && !(Game.instance.detailsArray[_currentIndex] as InventoryItem).IsNormalItem) || 
                (Game.instance.detailsArray[_currentIndex] is InventoryItemProxy && !(Game.instance.detailsArray[_currentIndex] as InventoryItemProxy).InventoryItem.IsNormalItem)))
            {
                NextIndex();
                counter += 1;
            }
            if (Game.instance.detailsArray.Length > 0 && counter <= max)
            {
                data = Game.instance.detailsArray[_currentIndex];
            }

            // Trashing the newly shown item asks for confirmation again.
            _hasTrashedOnce = false;
        }

        /// <summary>
        /// Wraps past the end, e.g. with 4 entries index 3 moves to 0.
        /// </summary>
        private void NextIndex()
        {
            _currentIndex = _currentIndex + 1;
            if (_currentIndex >= Game.instance.detailsArray.Length)
            {
                _currentIndex = 0;
            }
        }

        /// <summary>
        /// Mirror of NextItem, searching backwards with the same skip rules and step limit.
        /// </summary>
        private void PrevItem()
        {
            TrashItems();

            PrevIndex();
            int max = Game.instance.detailsArray.Length;
            int counter = 0;
            while (Game.instance.detailsArray.Length > 0 && counter <= max && (Game.instance.detailsArray[_currentIndex] is ItemData ||
                (Game.instance.detailsArray[_currentIndex] is InventoryItem && !(Game.instance.detailsArray[_currentIndex] as InventoryItem).IsNormalItem) ||
                (Game.instance.detailsArray[_currentIndex] is InventoryItemProxy && !(Game.instance.detailsArray[_currentIndex] as InventoryItemProxy).InventoryItem.IsNormalItem)))
            {
                PrevIndex();
                counter += 1;
            }
            if (Game.instance.detailsArray.Length > 0 && counter <= max)
            {
                data = Game.instance.detailsArray[_currentIndex];
            }

            _hasTrashedOnce = false;
        }

        /// <summary>
        /// Wraps below zero to the last entry, e.g. with 4 entries index 0 moves to 3.
        /// </summary>
        private void PrevIndex()
        {
            _currentIndex = _currentIndex - 1;
            if (_currentIndex < 0)
            {
                _currentIndex = Game.instance.detailsArray.Length - 1;
            }
        }

        /// <summary>
        /// Runs on every tab toggle. Info and progress panels need a craftable inventory item;
        /// otherwise the blueprint panel takes their place under either tab, while the stats panel
        /// follows its own tab alone.
        /// </summary>
        private void UpdateVisibility()
        {
            infoPanel.gameObject.SetActive(infoTabButton.isToggled && ii != null && ii.CanCraft);
            progressPanel.gameObject.SetActive(progressTabButton.isToggled && ii != null && ii.CanCraft);
            statsPanel.gameObject.SetActive(statsTabButton.isToggled);
            unlockBlueprintPanel.gameObject.SetActive((progressTabButton.isToggled || infoTabButton.isToggled) && (ii == null || !ii.CanCraft));
        }
    }
}
