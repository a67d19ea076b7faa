/*
 * Shows the player's inventory as a full-screen card list and decides what a tapped card does,
 * depending on what the view was opened for. OnViewShow reads contextObject and isFusion to pick a
 * mode for a fresh InventoryControl; card taps come back through OnInventoryItemCardSelected,
 * which either starts a craft, opens detail or chest screens, or hands the item to the caller's
 * callbacks. Crafting sends a CraftItem server command and then updates slots, gems, resources and
 * inventory counts locally before the server answers. Favorite and disable requests share one
 * ServerCommand and keep at most one pending button re-enable callback each.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Bellanor {
	public class ViewInventory : View {
		/// <summary>
		/// One command object carries both favorite and disable requests; each response handler
		/// removes itself from onServerResponseEvent after it runs.
		/// </summary>
		private ServerCommand _command = new ServerCommand();

		public MissingComponentsControl missingComponentsPrefab;
		public InventoryItemExchangeControl itemExchangePrefab;

		public bool isFusion = false;

		/// <summary>
		/// Decides the mode in OnViewShow and is reassigned during crafting to point at the next
		/// free slot, so the slot, hero, visitor and trade properties below can change between
		/// calls.
		/// </summary>
		public object contextObject { get; set; }

		/// <summary>
		/// Each of these typed views returns null unless contextObject currently holds that exact
		/// kind of object.
		/// </summary>
		private Slot slot {
			get {
				if(contextObject is Slot) {
					return contextObject as Slot;
				}

				return null;
			}
		}

		private Customer hero {
			get {
				if(contextObject is Customer) {
					return contextObject as Customer;
				}

				return null;
			}
		}

		private Visitor visitor {
			get {
				if(contextObject is Visitor) {
					return contextObject as Visitor;
				}

				return null;
			}
		}

		/// <summary>
		/// Only "request", "offer" and "city" select a trade mode in OnViewShow; any other string
		/// leaves the mode unset there.
		/// </summary>
		private string trade {
			get {
				if(contextObject is string) {
					return contextObject as string;
				}

				return null;
			}
		}

		public string itemRestriction { get; set; }
		public int qualityMinimum { get; set; }
		public int qualityMaximum { get; set; }

		public bool useTrade {
			get;
			set;
		}

		public bool updateCardAfterSelection {
			get;
			set;
		}

		/// <summary>
		/// Reports Invalid until OnViewShow has created the control.
		/// </summary>
		public InventoryControl.Mode mode {
			get {
				if(inventoryControl != null) {
					return inventoryControl.mode;
				}

				return InventoryControl.Mode.Invalid;
			}
		}

		public InventoryControl inventoryControlPrefab;
		private InventoryControl inventoryControl;

		//used when for special use, something else then crafting
		public System.Action<InventoryItemProxy> onInventoryItemProxySelected;
		public System.Action<ItemData> onItemDataSelected;
		public System.Action<TradeItemData> onTradeItemDataSelected;
		public System.Action<ItemExchangeData> onExchange;
		public System.Action onClose;

		/// <summary>
		/// Callback that re-enables the button of the favorite request still waiting for a reply;
		/// it is cleared once called.
		/// </summary>
		private System.Action _reEnableFavBtn;
		private System.Action _reEnableDisBtn;

		/// <summary>
		/// Fires onClose before unhooking the card event and resetting the restriction and quality
		/// range, so values set for one showing don't carry over to the next.
		/// </summary>
		protected override void OnViewShutdown() {
			System.Action click = onClose;
			Utils.Fire(click);

			inventoryControl.onInventoryItemCardSelected -= OnInventoryItemCardSelected;
			itemRestriction = string.Empty;
			this.qualityMinimum = 0;
			this.qualityMaximum = 0;
			inventoryControl.Detach();
		}

		protected override void OnViewShow() {
			// A new control is cloned on every show and detached on shutdown, so nothing persists
			// between showings.
			inventoryControl = Control.Clone<InventoryControl>(inventoryControlPrefab, true);
			inventoryControl.onInventoryItemCardSelected += OnInventoryItemCardSelected;
			WindowManager.instance.SetFullScreenWindow(inventoryControl, false, isFusion);

			// isFusion is checked first and wins over any contextObject; a null contextObject then
			// means plain browsing.
			if (isFusion) {
				inventoryControl.mode = InventoryControl.Mode.Fusion;
				inventoryControl.qualityMinimum = this.qualityMinimum;
				inventoryControl.qualityMaximum = this.qualityMaximum;
			}
			else if (contextObject == null) {
				inventoryControl.mode = InventoryControl.Mode.Inventory;
			}
			else if (slot != null) {
				inventoryControl.mode = InventoryControl.Mode.Craft;
				inventoryControl.slot = slot;
			}
			else if (hero != null) {
				// The same hero context yields QuestTrade or Quest depending on useTrade, which
				// changes which card data types are handled on selection.
				inventoryControl.mode = useTrade ? InventoryControl.Mode.QuestTrade : InventoryControl.Mode.Quest;
				inventoryControl.hero = hero;
				inventoryControl.itemRestriction = itemRestriction;
			}
			else if (visitor != null) {
				inventoryControl.mode = InventoryControl.Mode.Visitor;
				inventoryControl.visitor = visitor;
			}
			else if(trade == "request") {
				inventoryControl.mode = InventoryControl.Mode.TradeRequest;
			}
			else if(trade == "offer") {
				inventoryControl.mode = InventoryControl.Mode.TradeOffer;
			}
			else if(trade == "city") {
				inventoryControl.mode = InventoryControl.Mode.TradeCity;
			}
			// Attach runs only after mode and its context fields are set.
			inventoryControl.Attach();
		}

		/// <summary>
		/// Does nothing unless the item can be crafted and a slot is in context. Auto crafts skip
		/// the quality check, so highestQuality stays 0 and the craft is sent at once. A nonzero
		/// value is both a text key suffix and an index into qualitiesMat: 3 gives "item_quality_3"
		/// and qualitiesMat[3]; the craft is sent only if the player confirms.
		/// </summary>
		public void CraftItem(InventoryItem ii, bool useGems = false, bool useAuto = false) {
			if(ii != null && ii.CanCraft && slot != null) {
				long highestQuality = 0;
				if (!useAuto) {
					highestQuality = ii.GetHighestComponentsQuality();
				}
				
				if (highestQuality > 0) {
					AlertPopupControl alert = PopupUtils.ConfirmPopupShow(
						Game.instance.text.GetText("using_higher_quality_top"), string.Empty,
						Game.instance.text.GetText("craft"), string.Empty,
						delegate { SendCraftItem(ii, useGems, useAuto); },
						null
					);

					alert.config.topBody = Game.instance.text.GetText("using_higher_quality_craft");
					alert.config.bottomBody = Game.instance.text.GetText("item_quality_" + highestQuality).FormatTitle();
					alert.config.bottomBodyMat = alert.qualitiesMat[(int)highestQuality];
				}
				else {
					SendCraftItem(ii, useGems, useAuto);
				}
			}
		}

        /// <summary>
        /// With the Multicraft option on, the view stays open and moves on to the next free slot so
        /// the player can queue more crafts, closing only when none is left; with it off, one craft
        /// is sent and the window closes.
        /// </summary>
        private void SendCraftItem(InventoryItem ii, bool useGems = false, bool useAuto = false) {
            if (Game.instance.settingsManager.gameOptionToggles[SettingsManager.GameOption.Multicraft]) {
				// Builds a quality prefix only for qualities above zero, e.g. MinQuality 2 gives
				// the text for "item_quality_2" plus a space before the item name.
				string quality = ii.MinQuality > 0 ? Game.instance.data.GetText("item_quality_" + ii.MinQuality) + " " : string.Empty;
                string itemName = string.Format( "{0}{1}", quality.FormatTitle(), ii.itemData.name.FormatTitle() );

                Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("crafting_started"), itemName), InfoPanel.MessageType.Info);

                // we want a slot for the actual craft, this is to set to the correct slot on the server
                if (slot.Premium && !useAuto) {                    
					// A non-auto craft from a premium slot is redirected to the slot returned by
					// FindFreeSlot(true), keeping the current slot if none is found.
					contextObject = (Game.instance.user.FindFreeSlot(true) ?? slot);
                }
				if (useAuto && !slot.Premium) {
					// Auto crafting from a non-premium slot charges autoCraftPriceOnce gems
					// locally, ahead of the server reply.
					Game.instance.user.Gems.Set(Game.instance.user.Gems - Game.instance.data.Constants.autoCraftPriceOnce);
				}

				this.BeginCrafting(slot, ii, useGems, useAuto);

                // we want a slot for the next craft, this only updates the UI used for inventory
                if (useAuto) {
					// After sending, the context moves to the next free slot so the list reflects
					// where the next craft would go.
					contextObject = (Game.instance.user.FindFreeAutoSlot() ?? Game.instance.user.FindFreeSlot(false));
                }
                else {
					contextObject = (Game.instance.user.FindFreeSlot(true) ?? Game.instance.user.FindFreeSlot(false));
                }

                // No free slot remains, so the inventory window is closed.
                if (slot == null) {
                    WindowManager.instance.RemoveCurrentFullScreenWindow();
                }
            }
            else {
				if (useAuto && !slot.Premium) {
					Game.instance.user.Gems.Set(Game.instance.user.Gems - Game.instance.data.Constants.autoCraftPriceOnce);
				}

				if (!useAuto && slot.Premium) {
					contextObject = (Game.instance.user.FindFreeSlot(true) ?? slot);
				}

                this.BeginCrafting(slot, ii, useGems, useAuto);

                WindowManager.instance.RemoveCurrentFullScreenWindow();
            }
        }

        private void BeginCrafting(Slot slot, InventoryItem ii, bool useGems, bool useAuto) {
			// Sends nothing when the slot has a non-empty Uid or Type, or when either argument is
			// null.
			if(slot == null || !string.IsNullOrEmpty(slot.Uid) || !string.IsNullOrEmpty(slot.Type) || ii == null) {
				return;
			}

			Game.instance.ServerSend("command" , "CraftItem", 
				"object", ii.Uid,
				"slot", slot.Index,
				"useAuto", useAuto,
				"useGems", useGems
			);
            
			// Stamps LastCraft with the current milliseconds since the epoch without raising
			// change notifications.
			ii.LastCraft.SilentSet(System.Convert.ToInt64((System.DateTime.UtcNow - Utils.EpochTime).TotalMilliseconds));
            
            long d = System.Convert.ToInt64(ii.craftingTime);
            // Passes the crafting time both as is and divided by 1000 (90000 gives 90).
            slot.BeginCrafting("item", ii.Uid, 0, d, d / 1000, true);
            slot.UsingAuto.Set(useAuto);

            // handle craft requirement stuff on the client
            PredictCraftRequirements(ii, useAuto);
        }

        /// <summary>
        /// Removes the craft's costs for one item from the local resources and inventory. Both
        /// contexts are opened before the changes and closed in reverse order afterwards, grouping
        /// them into one update.
        /// </summary>
        private void PredictCraftRequirements(InventoryItem ii, bool useAuto) {
            Game.instance.user.Resources.context.BeginUpdate();
            Game.instance.user.Inventory.context.BeginUpdate();

            Dictionary<string, InventoryItem.Requirement> reqDict = ii.BuildRequirements(1, useAuto, null);
            foreach (InventoryItem.Requirement req in reqDict.Values) {
                if(req.type == InventoryItem.Requirement.Type.Resource) {
                    // is a resource
                    Resource aResource = Game.instance.user.FindResourceByUid(req.uid);
                    // Assumes the resource exists; the stored amount may go below zero if local
                    // data is short.
                    aResource.Stored.Set(aResource.Stored - req.quantity);
                }
                else {
                    this.PredictCraftItemRequirement(req.uid, req.quantity, req.quality);
                }
            }
            
            Game.instance.user.Inventory.context.EndUpdate();
            Game.instance.user.Resources.context.EndUpdate();
        }

        /// <summary>
        /// Consumes the requirement starting at the required quality and moving up through quality
        /// 5, using higher-quality stacks when lower ones run out. Example: needing 3 at quality 1
        /// with 2 at quality 1 and 5 at quality 2 takes 2, then 1 from quality 2. The loop stops
        /// when nothing is left to take or quality passes 5; the user's InventoryCount drops by the
        /// same amounts.
        /// </summary>
        private void PredictCraftItemRequirement(string reqUid, long reqQuantity, long reqQuality) {
            for (; reqQuantity > 0 && reqQuality <= 5;reqQuality++) {
                InventoryItemProxy aInvItemProxy = Game.instance.user.FindInventoryItemProxyByUid(reqUid, reqQuality);
                if (aInvItemProxy != null && aInvItemProxy.Quantity > 0) {
                    if (aInvItemProxy.Quantity >= reqQuantity) {
                        aInvItemProxy.InventoryItem.AddQuantityForQuality(-reqQuantity, reqQuality);
                        Game.instance.user.InventoryCount.Set(Game.instance.user.InventoryCount - reqQuantity);                        
                        reqQuantity = 0;
                        
                    }
                    else if (aInvItemProxy.Quantity > 0) {
                        // Subtract before emptying the stack, since its Quantity reads zero after
                        // the removal.
                        reqQuantity -= aInvItemProxy.Quantity;

                        aInvItemProxy.InventoryItem.AddQuantityForQuality(-(aInvItemProxy.Quantity), reqQuality);
                        Game.instance.user.InventoryCount.Set(Game.instance.user.InventoryCount - aInvItemProxy.Quantity);
                    }

                    // mimic server and set last craft time
                    if (aInvItemProxy.InventoryItem.itemData.type == "si") {
                        // Every visited stack of an "si" item gets its LastCraft time set.
                        aInvItemProxy.InventoryItem.LastCraft.SilentSet(Utils.MsSinceEpoch());
                    }
                }
            }
        }

		/// <summary>
		/// Flips the favorite flag locally before the server answers; the info message is chosen
		/// from the state before the flip. Any earlier pending button is re-enabled first, so only
		/// the newest request's button waits for the reply.
		/// </summary>
		public void FavoriteItem(InventoryItem ii, System.Action reEnableButton) {
           
			if (ii != null) {
				bool setFav = !ii.IsFavorite.value;
				
				if (!ii.IsFavorite.value) {
					Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_favorite"), ii.itemData.name), InfoPanel.MessageType.Info);
				}
				else {
					Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_unfavorite"), ii.itemData.name), InfoPanel.MessageType.Info);
				}
				
				if(_reEnableFavBtn != null) {
					_reEnableFavBtn();
					_reEnableFavBtn = null;
				}
				_reEnableFavBtn = reEnableButton;
				
				ii.IsFavorite.Set(setFav);
				// Subscribed per request; OnFavoriteItem removes it again.
				_command.onServerResponseEvent += OnFavoriteItem;
				_command.Send ("command", "FavoriteItem",
                    "itemUid", ii.Uid,
					"favorite", setFav
				);
			}
		}

		/// <summary>
		/// Re-enables the waiting button, unhooks itself and refreshes the cards so favorite
		/// ordering or markers update.
		/// </summary>
		private void OnFavoriteItem() {            
			if(_reEnableFavBtn != null) {
				_reEnableFavBtn();
				_reEnableFavBtn = null;
			}
			_command.onServerResponseEvent -= OnFavoriteItem;
            inventoryControl.inventoryCards.RefreshItems();            
		}

		public void DisableItem(InventoryItemProxy iip, System.Action reEnableButton) {
			if (iip != null) {

				// The message is chosen before the toggle, and the request then sends the toggled
				// state and the proxy's quality.
				if (!iip.IsQualityDisabled) {
					Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_disable"), iip.InventoryItem.itemData.name), InfoPanel.MessageType.Info);
				}
				else {
					Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("info_item_undisable"), iip.InventoryItem.itemData.name), InfoPanel.MessageType.Info);
				}

				if(_reEnableDisBtn != null) {
					_reEnableDisBtn();
					_reEnableDisBtn = null;
				}
				_reEnableDisBtn = reEnableButton;

                iip.ToggleQuality();
				
				_command.onServerResponseEvent += OnDisableItem;
				_command.Send ("command", "DisableItem",
					"itemUid", iip.Uid,
					"disable", iip.IsQualityDisabled,
					"quality", iip.Quality
				);
			}
		}

		/// <summary>
		/// Only re-enables the button and unhooks; the cards are not refreshed here.
		/// </summary>
		private void OnDisableItem() {
			if(_reEnableDisBtn != null) {
				_reEnableDisBtn();
				_reEnableDisBtn = null;
			}
			_command.onServerResponseEvent -= OnDisableItem;
		}

		/// <summary>
		/// Routes a tapped card by the current mode and the type of the card's data; combinations
		/// not listed below do nothing apart from the optional card refresh at the end.
		/// </summary>
		private void OnInventoryItemCardSelected(object iiCardData) {            
			if (iiCardData == null) {
				return;
			}
			//if we are not crafting, select the next slot
			if (slot == null) {
                // Outside crafting, a free slot is picked anyway, so a craft tap can go straight
                // to a slot; this also replaces any other context object.
                contextObject = (Game.instance.user.FindFreeSlot(true) ?? Game.instance.user.FindFreeAutoSlot());
			}

			InventoryItemCardControl.CardInfo cardInfo = iiCardData as InventoryItemCardControl.CardInfo;

			if (inventoryControl.mode == InventoryControl.Mode.Craft && cardInfo.data is InventoryItem) {
				InventoryItem ii = cardInfo.data as InventoryItem;
                // ForceSelectItem limits taps to one item uid, and ForceCanotCraft blocks crafting
                // entirely.
                if ((Game.instance.user.ForceSelectItem != null && ii.Uid != Game.instance.user.ForceSelectItem)
                    ||  Game.instance.user.ForceCanotCraft ) {
                    return;
                }

				if (slot == null) {
					// If the last slot is locked, the player is offered an unlock and the same
					// card is processed again after it succeeds; otherwise all slots are busy.
					if (Game.instance.user.Slots [Game.instance.user.Slots.Count - 1].Locked) {
						PopupUtils.UnlockCraftingSlotPopupShow(delegate {
							this.OnInventoryItemCardSelected(iiCardData);
						});
					}
					else {
						Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("craft_slots_full"), InfoPanel.MessageType.Error);
					}
				}
                else if (ii.HaveRequirements() && !cardInfo.forceAutoCraft) {
					CraftItem(ii);
				}
				else {
					if (ii.CanCraft) {                        
                        // The flag is reset so the next tap on this card is not forced into auto
                        // craft again.
                        cardInfo.forceAutoCraft = false;

						MissingComponentsControl missingComponent = Control.Clone<MissingComponentsControl>(missingComponentsPrefab);
						missingComponent.inventoryItem = ii;

						if(!slot.Premium && !ii.HaveRequirements(1, false, true)) {
							// On a non-premium slot, failing HaveRequirements(1, false, true)
							// moves the craft to a free auto slot when one exists.
							contextObject = (Game.instance.user.FindFreeAutoSlot() ?? slot);
						}
						missingComponent.slot = slot;
						
						WindowManager.instance.SetFullScreenWindow(missingComponent);
					}
				}
			}
			else if (inventoryControl.mode == InventoryControl.Mode.Visitor && cardInfo.data is InventoryItemProxy) {
				Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
			}
			else if (inventoryControl.mode == InventoryControl.Mode.Inventory && cardInfo.data is InventoryItemProxy) {
				if (Game.instance.user.CanViewItemInfo()) {
					InventoryItemProxy iip = cardInfo.data as InventoryItemProxy;

					if (iip.InventoryItem.IsNormalItem) {
						ViewDetail detail = Game.instance.views.ViewCreate<ViewDetail>();
						detail.isEquippedHeroItem = (cardInfo.equipedHero != null);
						detail.item = iip;
						detail.ViewShow();
					}
					else if (iip.InventoryItem.itemData.type == "ch" && iip.Quantity > 0) {
						if (Game.instance.user.CanOpenInventoryCardChest()) {
							// A key card opens the chest whose uid follows the first underscore of
							// the key's uid, e.g. "key_gold" looks up "gold"; a missing or empty
							// chest stops here with a message.
							if (iip.InventoryItem.itemData.uid.StartsWith("key")) {
								iip = Game.instance.user.FindInventoryItemProxyByUid(iip.Uid.Substring(iip.Uid.IndexOf('_') + 1));
								if (iip == null || iip.Quantity == 0) {
									Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("key_missing_chest"), InfoPanel.MessageType.Info);
									return;
								}
							}
							
							// The chest to open is stored globally before the window closes and
							// the game state changes.
							Game.instance.currentChestOpening = iip;
							WindowManager.instance.RemoveCurrentFullScreenWindow();
							Game.instance.gameMachine.TransitionTo<StateChest>();
						}
					}
				}
			}
			else if (inventoryControl.mode == InventoryControl.Mode.Inventory && cardInfo.data is ItemData && cardInfo.equipedHero != null) {
				if (Game.instance.user.CanViewItemInfo()) {
					ItemData itemData = cardInfo.data as ItemData;
					InventoryItem item = Game.instance.user.FindInventoryItemByUid(itemData.uid);
					ViewDetail detail = Game.instance.views.ViewCreate<ViewDetail>();
					detail.isEquippedHeroItem = true;
					// Shows the owned inventory item if the player has one, otherwise the bare
					// item data.
					detail.item = item != null ? (object)item : itemData;
					detail.ViewShow();
				}
			}
			else if (inventoryControl.mode == InventoryControl.Mode.Quest && cardInfo.data is InventoryItemProxy) {
				// Unequipped items are handed to the caller; an item already on another hero opens
				// an exchange confirmation instead.
				if (cardInfo.equipedHero == null) {
                    if (Game.instance.user.ForceSelectItem != null && (cardInfo.data as InventoryItemProxy).Uid != Game.instance.user.ForceSelectItem)
                    {
                        return;
                    }
					Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
				}
                else {
                    Customer currHero = cardInfo.equipedHero;
                    ItemExchangeData eData = new ItemExchangeData(currHero, cardInfo.hero, cardInfo.data as InventoryItemProxy, cardInfo.isInPvpSlot);

					AlertPopupControl.Config eConfig = new AlertPopupControl.Config();
					eConfig.isFullscreen = false;
					eConfig.ignoreBlur = true;
					eConfig.topImage = string.Empty;
					eConfig.title = Game.instance.text.GetText ("item_exchange_title");
					eConfig.button1 = new AlertPopupControl.Button ();
					eConfig.button1.mode = AlertPopupControl.Button.Mode.Positive;
					eConfig.button1.text = Game.instance.text.GetText ("equip");
					// onExchange fires only from the equip button; cancel has no action.
					eConfig.button1.action = delegate {
                        Utils.Fire(onExchange, eData);
					};
					eConfig.button2 = new AlertPopupControl.Button ();
					eConfig.button2.mode = AlertPopupControl.Button.Mode.Negative;
					eConfig.button2.text = Game.instance.text.GetText ("cancel");
					eConfig.prefab = itemExchangePrefab;
					eConfig.prefabData = eData;

					AlertPopupControl.Show(eConfig);
				}
			}
			else if (inventoryControl.mode == InventoryControl.Mode.QuestTrade && cardInfo.data is TradeItemData) {
				Utils.Fire(onTradeItemDataSelected, cardInfo.data as TradeItemData);
			}
			else if(inventoryControl.mode == InventoryControl.Mode.TradeOffer && cardInfo.data is InventoryItemProxy) {
				Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
			}
			else if((inventoryControl.mode == InventoryControl.Mode.TradeRequest || inventoryControl.mode == InventoryControl.Mode.TradeCity) && cardInfo.data is ItemData) {
				Utils.Fire(onItemDataSelected, cardInfo.data as ItemData);
			}
			else if (inventoryControl.mode == InventoryControl.Mode.Fusion && cardInfo.data is InventoryItemProxy) {
				Utils.Fire(onInventoryItemProxySelected, cardInfo.data as InventoryItemProxy);
			}

			// In fusion, a card whose proxy has reached zero quantity is removed from the list;
			// other cards are just redrawn.
			if (updateCardAfterSelection) {
				if (isFusion && (cardInfo.data as InventoryItemProxy).Quantity == 0) {
					inventoryControl.inventoryCards.listView.DeleteItem(cardInfo);
				}
				else {
					inventoryControl.inventoryCards.listView.UpdateUI(cardInfo);
				}
			}
		}
	}
}
