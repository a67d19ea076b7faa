/*
 * Drives the inventory filter bar for each InventoryControl mode. Attach selects the crafting or
 * inventory mode toggle, builds the shared level and quality filter data once, and subscribes to
 * the toggle events that Detach removes again. RefreshFilters sets each toggle's icon, visibility
 * and enabled state from mode, restriction and visitor, then reselects a filter, restoring the
 * choice saved per user and mode in the game cookie. Filter and mode changes write that cookie and
 * fire RefreshCallback. The level and quality toggles are exclusive, and each opens its own clone
 * of itemsFiltersPrefab wired to refreshTradeFilters.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class InventoryFiltersControl : Control
    {

        public ButtonToggleController allOrRecentBtn;
        public ButtonToggleController favOrChestBtn;
        public ButtonToggleController equipmentToggleButton;
        public RectTransform levelTogglePanel;
        public RectTransform qualityTogglePanel;
        public ButtonToggleController levelToggleButton;
        public ButtonToggleController qualityToggleButton;
        public RectTransform levelContent;
        public RectTransform qualityContent;
        public ButtonsToggleController toggleGroup;
        public ButtonsToggleController modeToggleGroup;
        public TradeItemsFiltersControl itemsFiltersPrefab;
        
        /// <summary>
        /// The one open level or quality filter panel. It is replaced whenever either toggle
        /// changes and removed in Detach.
        /// </summary>
        private TradeItemsFiltersControl _itemFiltersControl;

        /// <summary>
        /// Static, so the first Attach builds them and every instance shares them: seven level
        /// entries and eight quality entries, with only index 0 created with the flag true.
        /// </summary>
        public static TradeFilterData[] levelFilterDatas;
        public static TradeFilterData[] qualityFilterDatas;

        /// <summary>
        /// Comma-separated toggle keys. When non-empty, only the toggles whose userData is listed
        /// are enabled: "x,y" enables just the toggles keyed x and y.
        /// </summary>
        public string restriction;

        /// <summary>
        /// Fired after every filter change and every mode or equipment toggle change.
        /// </summary>
        public System.Action RefreshCallback;
        /// <summary>
        /// Subscribed to onTradeFilter of whichever filter panel is open, and unsubscribed before
        /// that panel is destroyed.
        /// </summary>
        public System.Action refreshTradeFilters;

        /// <summary>
        /// Set when the user switches between crafting and inventory. It makes the next
        /// RefreshFilters keep the current filter rather than restore the saved one, and
        /// RefreshFilters clears it again.
        /// </summary>
        private bool _wasModeChanged;

        public InventoryControl.Mode mode
        {
            get;
            set;
        }

        public Visitor visitor
        {
            get;
            set;
        }

        public string currentFilter
        {
            // The selected toggle's userData, which is the same key used in the cookie and in the
            // restriction list.
            get { return toggleGroup.selected.userData; }
        }

        public string currentMode
        {
            get { return modeToggleGroup.selected.userData; }
        }
        
        public bool showEquipped
        {
            // Only meaningful in Quest mode, the only mode where RefreshFilters shows the
            // equipment toggle.
            get { return (mode == InventoryControl.Mode.Quest) && equipmentToggleButton.isToggled; }
        }

        public override void Attach()
        {
            base.Attach();

            // Only Craft and Inventory have mode toggles. The toggle keyed "crafting" or
            // "inventory" is selected to match the mode set before Attach.
            if ((mode == InventoryControl.Mode.Craft) ||
                (mode == InventoryControl.Mode.Inventory))
            {
                // This local shadows the property; inside the lambda, this.mode still reads the
                // property.
                var mode = modeToggleGroup.toggles.FirstOrDefault(x => this.mode == InventoryControl.Mode.Craft
                    ? x.userData == "crafting"
                    : x.userData == "inventory");

                
                if (mode != null)
                {
                    modeToggleGroup.OnToggle(mode);
                }
                
            }

            // Runs only while the static array is still null, so later attaches reuse the same
            // entries.
            if (levelFilterDatas == null)
            {
                int length = 7;
                levelFilterDatas = new TradeFilterData[length];
                for (int i = 0; i < length; i++)
                {
                    levelFilterDatas[i] = new TradeFilterData(TradeItemsFilterControl.FilterType.Level, i, i == 0);
                }
            }

            if (qualityFilterDatas == null)
            {
                int length = 8;
                qualityFilterDatas = new TradeFilterData[length];
                for (int i = 0; i < length; i++)
                {
                    qualityFilterDatas[i] = new TradeFilterData(TradeItemsFilterControl.FilterType.Quality, i, i == 0);
                }
            }

            // These handlers are removed in Detach. The equipment toggle shares
            // OnSelectedModeChange, and in Quest mode it takes that method's cookie-saving branch.
            toggleGroup.OnChange += OnSelectedFilterChange;
            modeToggleGroup.OnChange += OnSelectedModeChange;
            equipmentToggleButton.onToggled += OnSelectedModeChange;
            qualityToggleButton.onToggled += OnToggleQuality;
            levelToggleButton.onToggled += OnToggleLevel;
        }

        public override void Detach()
        {
            toggleGroup.OnChange -= OnSelectedFilterChange;
            modeToggleGroup.OnChange -= OnSelectedModeChange;
            equipmentToggleButton.onToggled -= OnSelectedModeChange;
            qualityToggleButton.onToggled -= OnToggleQuality;
            levelToggleButton.onToggled -= OnToggleLevel;

            // The handlers are already removed, so switching these off here does not open or close
            // a panel; the open panel is cleared just below.
            if (qualityToggleButton.isToggled)
            {
                qualityToggleButton.isToggled = false;
            }
            if (levelToggleButton.isToggled)
            {
                levelToggleButton.isToggled = false;
            }

            if (_itemFiltersControl != null)
            {
                _itemFiltersControl.onTradeFilter -= refreshTradeFilters;
                Destroy(_itemFiltersControl);
            }

            base.Detach();
        }

        private void OnSelectedFilterChange()
        {
            // Only these three modes persist the chosen filter, under the key user id +
            // ":InventoryFilter:" + mode, e.g. "<id>:InventoryFilter:Craft", which RefreshFilters
            // reads back.
            if (mode == InventoryControl.Mode.Craft || 
                mode == InventoryControl.Mode.Inventory ||
                mode == InventoryControl.Mode.Fusion)
            {
                Game.instance.gameCookie.SetString(Game.instance.user.Id + ":InventoryFilter:" + mode, currentFilter);
                Game.instance.gameCookie.Flush();
            }

            RefreshCallback.Fire();
        }

        private void OnSelectedModeChange()
        {
            // True only when the selected mode toggle disagrees with the current mode. Craft with
            // "inventory" selected becomes Inventory, and the bar is rebuilt for it.
            if ((mode == InventoryControl.Mode.Craft && currentMode == "inventory") 
                || (mode == InventoryControl.Mode.Inventory && currentMode == "crafting"))
            {
                mode = (currentMode == "inventory") ? InventoryControl.Mode.Inventory : InventoryControl.Mode.Craft;
                _wasModeChanged = true;
                
                RefreshCallback.Fire();
                RefreshFilters();
            }
            else
            {
                // Otherwise the equipment toggle state is stored as "True" or "False" under the
                // same per-mode key, and for Quest RefreshFilters parses that string back.
                Game.instance.gameCookie.SetString(Game.instance.user.Id + ":InventoryFilter:" + mode,
                    equipmentToggleButton.isToggled.ToString());
                Game.instance.gameCookie.Flush();
                
                RefreshCallback.Fire();
            }
        }

        public void RefreshFilters()
        {
            // The two shared buttons change icon per mode: Craft shows recent and fav, Quest modes
            // show all and an invisible slot, Trade shows recent and ch, Fusion shows all and fav,
            // and every other mode shows all and ch.
            if (mode == InventoryControl.Mode.Craft )
            {
                allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_recent");
                favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_fav");
            }
            else if (mode == InventoryControl.Mode.Quest || mode == InventoryControl.Mode.QuestTrade)
            {
                allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_all");
                favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("invisible");
            }
            else if (mode == InventoryControl.Mode.Trade)
            {
                allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_recent");
                favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_ch");
            }
            else if (mode == InventoryControl.Mode.Fusion)
            {
                allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_all");
                favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_fav");
            }
            else
            {
                allOrRecentBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_all");
                favOrChestBtn.GetComponent<InventoryFilterControl>().filterImage.sprite =
                    Game.instance.assets.GetTexture("itemtype_ch");
            }

            if (mode == InventoryControl.Mode.Inventory ||
                mode == InventoryControl.Mode.Craft ||
                mode == InventoryControl.Mode.Quest ||
                mode == InventoryControl.Mode.Trade ||
                mode == InventoryControl.Mode.QuestTrade)
            {
                modeToggleGroup.gameObject.SetActive(true);
                // Mode toggles are visible only in Inventory and Craft. When CanPayWithGems is
                // false, only the current mode's toggle (index 0 for Inventory, 1 for Craft) stays
                // interactable.
                for (int i = 0; i < modeToggleGroup.toggles.Length; i++)
                {
                    modeToggleGroup.toggles[i].gameObject.SetActive(mode == InventoryControl.Mode.Inventory || mode == InventoryControl.Mode.Craft);
                    modeToggleGroup.toggles[i].interactable =
                        Game.instance.user.CanPayWithGems() ||
                        (i == 0 && mode == InventoryControl.Mode.Inventory) || 
                        (i == 1 && mode == InventoryControl.Mode.Craft);
                }
                equipmentToggleButton.gameObject.SetActive(mode == InventoryControl.Mode.Quest);
                // The level and quality panels appear only in Trade and QuestTrade.
                qualityTogglePanel.gameObject.SetActive(mode == InventoryControl.Mode.Trade || mode == InventoryControl.Mode.QuestTrade);
                levelTogglePanel.gameObject.SetActive(mode == InventoryControl.Mode.Trade || mode == InventoryControl.Mode.QuestTrade);
            }
            else
            {
                modeToggleGroup.gameObject.SetActive(false);
            }

            foreach (ButtonToggleController btg in toggleGroup.toggles)
            {
                // The "all" and "fav" toggles ignore restriction. They are always enabled, except
                // "fav" in Quest and QuestTrade.
                if (btg.userData == "all" || btg.userData == "fav")
                {
                    btg.isEnabled = true;

                    if (mode == InventoryControl.Mode.Quest || mode == InventoryControl.Mode.QuestTrade)
                    {
                        if (btg.userData == "fav")
                        {
                            btg.isEnabled = false;
                        }
                    }
                }
                else
                {
                    string[] restrictions = null;
                    if (string.IsNullOrEmpty(restriction) == false)
                    {
                        restrictions = restriction.Split(',');
                    }

                    // With no restriction, Craft disables "si", Fusion disables "si" and "ch",
                    // Visitor asks the visitor's customer, and every other mode enables all
                    // toggles.
                    if (restrictions == null)
                    {
                        if (mode == InventoryControl.Mode.Craft)
                        {
                            btg.isEnabled = btg.userData == "si" ? false : true;
                        }
                        else if (mode == InventoryControl.Mode.Visitor)
                        {
                            btg.isEnabled = visitor.Customer.CanUseItemType(btg.userData);
                        }
                        else if (mode == InventoryControl.Mode.Fusion)
                        {
                            btg.isEnabled = btg.userData == "si" || btg.userData == "ch" ? false : true;
                        }
                        else
                        {
                            btg.isEnabled = true;
                        }
                    }
                    else
                    {
                        // A toggle counts as listed only if its key appears exactly once, since
                        // SingleOrDefault throws when two entries match.
                        btg.isEnabled = restrictions.SingleOrDefault(x => x == btg.userData) != null;
                    }
                }
            }

            // True if any inventory item is both craftable and favourite. Without one, the fav
            // button is disabled in Craft and Fusion, and a saved "fav" filter is not restored.
            bool hasFavorites = Game.instance.user.Inventory
                .FirstOrDefault(x => (bool) x.CanCraft && (bool) x.IsFavorite) != null;
            if (!hasFavorites)
            {
                if (mode == InventoryControl.Mode.Craft || mode == InventoryControl.Mode.Fusion)
                {
                    favOrChestBtn.isEnabled = false;
                }
            }

            if (mode == InventoryControl.Mode.Craft || mode == InventoryControl.Mode.Inventory || mode == InventoryControl.Mode.Fusion)
            {
                string cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":InventoryFilter:" + mode, string.Empty);
                // On a normal refresh, the saved filter is restored if it names an existing
                // toggle, and otherwise allOrRecentBtn is selected. For example, a saved "fav"
                // with no favourites selects allOrRecentBtn.
                if (_wasModeChanged == false)
                {
                    if (!string.IsNullOrEmpty(cookieFilter) && 
                        (cookieFilter != "fav" || (cookieFilter == "fav" && hasFavorites)))
                    {
                        var toggle = toggleGroup.toggles.SingleOrDefault(x => x.userData == cookieFilter);
                        if (toggle != null)
                        {
                            toggleGroup.OnToggle(toggle);
                        }
                        else
                        {
                            toggleGroup.OnToggle(allOrRecentBtn);
                        }
                    }
                    else
                    {
                        toggleGroup.OnToggle(allOrRecentBtn);
                    }
                }
                else
                {
                    // After a crafting/inventory switch the current filter is kept, except that
                    // Craft drops "fav", "si" and "all", and Inventory drops "fav", falling back
                    // to allOrRecentBtn.
                    if ((mode == InventoryControl.Mode.Craft && 
                            (currentFilter == "fav" || currentFilter == "si" || currentFilter == "all")) ||
                        (mode == InventoryControl.Mode.Inventory && currentFilter == "fav"))
                    {
                        toggleGroup.OnToggle(allOrRecentBtn);
                    }
                    
                    _wasModeChanged = false;
                }

            }
            else if (mode == InventoryControl.Mode.Quest)
            {
                string cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":InventoryFilter:" + mode, string.Empty);
                // An empty or missing value defaults the equipment toggle to on; otherwise only
                // the exact string "True" turns it on.
                equipmentToggleButton.isToggled = !string.IsNullOrEmpty(cookieFilter) ? cookieFilter == "True" : true;
                toggleGroup.OnToggle(allOrRecentBtn);
            }
            else
            {
                toggleGroup.OnToggle(allOrRecentBtn);
            }
        }

        public void OnToggleLevel()
        {
            // The level and quality panels are exclusive. The quality toggle is switched off, and
            // any open panel is unsubscribed and destroyed before a new one is cloned, so at most
            // one panel is held.
            if (qualityToggleButton.isToggled)
            {
                qualityToggleButton.isToggled = false;
            }
            if (_itemFiltersControl != null)
            {
                _itemFiltersControl.onTradeFilter -= refreshTradeFilters;
                Destroy(_itemFiltersControl);
            }

            // The panel is created only when the toggle is now on. Toggling off leaves no panel
            // open.
            if (levelToggleButton.isToggled)
            {
                _itemFiltersControl = Clone(itemsFiltersPrefab);
                _itemFiltersControl.SetParent(levelContent);
                _itemFiltersControl.filterType = TradeItemsFilterControl.FilterType.Level;
                _itemFiltersControl.onTradeFilter += refreshTradeFilters;
            }
        }

        public void OnToggleQuality()
        {
            // This mirrors OnToggleLevel with the roles swapped: the level toggle is turned off
            // and the new panel goes under qualityContent with the Quality filter type.
            if (levelToggleButton.isToggled)
            {
                levelToggleButton.isToggled = false;
            }
            if (_itemFiltersControl != null)
            {
                _itemFiltersControl.onTradeFilter -= refreshTradeFilters;
                Destroy(_itemFiltersControl);
            }
            
            if (qualityToggleButton.isToggled)
            {
                _itemFiltersControl = Clone(itemsFiltersPrefab);
                _itemFiltersControl.SetParent(qualityContent);
                _itemFiltersControl.filterType = TradeItemsFilterControl.FilterType.Quality;
                _itemFiltersControl.onTradeFilter += refreshTradeFilters;
            }
        }
    }

}
