/*
 * Builds the repair screen for a quest party's broken equipment. Start clones a half-height card
 * list, a card grid given the quest, and a banner, then wires the list's exit buttons to Discard
 * and its context button to Repair. Each card toggle reaches OnCardSelected, which keeps
 * itemsToRepair and a running gem total in step and refreshes the button label. Confirming either
 * the repair popup or the discard popup calls RepairAndUnequip, which sends RepairItems and then
 * UnequipHeroes, and then closes the view. The HUD's shortMenu counter and gem display are changed
 * in Start and restored in OnDestroy, so those two must stay paired.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	public class RepairControl : Control 
	{
        public CardsListHalfControl cardsListPrefab;
        private CardsListHalfControl cardsList;

        public RepairCardsControl cardsPrefab;
        private RepairCardsControl cardsControl;

        public RepairBannerControl bannerPrefab;
        private RepairBannerControl bannerControl;

        public Quest quest {get; set;}

        /// <summary>
        /// Cards the player has marked for repair; every add or remove here is matched by the same
        /// change to _gemsCost.
        /// </summary>
        private List<InventoryItemCardControl.CardInfo> itemsToRepair = new List<InventoryItemCardControl.CardInfo>();
        /// <summary>
        /// Running sum of RepairGemCost over itemsToRepair, used only for the context button label.
        /// </summary>
        private long _gemsCost;

        /// <summary>
        /// Gem display state of the HUD before this control opened, put back in OnDestroy.
        /// </summary>
        private bool _wasShowingGems;

        

        /// <summary>
        /// Returning false reports that back navigation isn't available, so the player leaves
        /// through the discard or repair prompts.
        /// </summary>
        public override bool CanGoBack()
        {
            return false;
        }
        
        protected override void Start()
		{
			base.Start();

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen, null);

            cardsList = Control.Clone<CardsListHalfControl>(this.cardsListPrefab, false);
            cardsList.SetParent(this);
            cardsList.backgroundExitButton.onClick.AddListener(this.Discard);
            cardsList.exitButton.onClick.AddListener(this.Discard);

            cardsList.contextButton.gameObject.SetActive(true);
            cardsList.contextButton.onClick.AddListener(this.Repair);
            cardsList.contextButton.title = Game.instance.text.GetText("repair");
            // Starts at zero and disabled until OnCardSelected sees at least one card marked for
            // repair.
            cardsList.contextButton.text = "0";
            cardsList.contextButton.interactable = false;


            cardsControl = Control.Clone<RepairCardsControl>(this.cardsPrefab, false);
            cardsControl.SetParent(cardsList.cardsPanel);
            // The grid gets the same quest whose party RepairAndUnequip later walks.
            cardsControl.quest = this.quest;
            
            bannerControl = Control.Clone<RepairBannerControl>(this.bannerPrefab, false);
            bannerControl.SetParent(cardsList);

            // shortMenu is incremented here and decremented in OnDestroy, so it behaves as a
            // counter.
            Game.instance.playerHud.shortMenu++;
            _wasShowingGems = Game.instance.playerHud.isShowingGems;
            Game.instance.playerHud.showGems = true;
            

            // Subscribed after the grid exists; OnDestroy removes it together with the button
            // listeners.
            cardsControl.onCardSelected += OnCardSelected;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            cardsList.backgroundExitButton.onClick.RemoveListener(Discard);
            cardsList.exitButton.onClick.RemoveListener(Discard);
            cardsList.contextButton.onClick.RemoveListener(this.Repair);
            cardsControl.onCardSelected -= OnCardSelected;

            Game.instance.playerHud.shortMenu--;
            Game.instance.playerHud.showGems = _wasShowingGems;
        }

        /// <summary>
        /// The card's repair flag has already been toggled when this runs: true adds the card and
        /// its cost, false removes both. For example, selecting cards costing 30 and 45 gives 75,
        /// and deselecting the 30 one leaves 45, shown as "45". The button stays interactable only
        /// while at least one card is selected.
        /// </summary>
        void OnCardSelected(object data)
        {
            InventoryItemCardControl.CardInfo cardInfo = data as InventoryItemCardControl.CardInfo;
            if (cardInfo.repair == true)
            {
                itemsToRepair.Add(cardInfo);
                _gemsCost += (cardInfo.data as InventoryItemProxy).RepairGemCost;
            }
            else
            {
                itemsToRepair.Remove(cardInfo);
                _gemsCost -= (cardInfo.data as InventoryItemProxy).RepairGemCost;
            }

            cardsList.contextButton.text = Utils.FormatNumber(_gemsCost, ',');
            cardsList.contextButton.interactable = itemsToRepair.Count > 0;
        }

        /// <summary>
        /// With cards selected, this opens a confirmation whose gem button carries the summed cost
        /// and, when pressed, repairs and exits. With none selected, it falls through to the
        /// discard confirmation instead.
        /// </summary>
        void Repair()
        {
            if (itemsToRepair.Count > 0)
            {
                AlertPopupControl.Config config = new AlertPopupControl.Config();
                config.isFullscreen = false;
                config.ignoreBlur = true;
                config.title = Game.instance.text.GetText("repair");
                config.body = Game.instance.text.GetText("repair_selected");
                config.topImage = "icon_crafting";
                config.button1 = new AlertPopupControl.Button();
                config.button1.mode = AlertPopupControl.Button.Mode.Negative;
                config.button1.text = Game.instance.text.GetText("cancel");

                config.button2 = new AlertPopupControl.Button();
                config.button2.mode = AlertPopupControl.Button.Mode.Gems;

                // The total is rebuilt from the list here rather than read from _gemsCost, so the
                // popup price is derived directly from the selected items.
                long gemsCost = 0;
                foreach (InventoryItemCardControl.CardInfo cardInfo in itemsToRepair)
                {
                    gemsCost += (cardInfo.data as InventoryItemProxy).RepairGemCost;
                }
                config.button2.gemsCost = gemsCost;
                config.button2.text = Utils.FormatNumber(gemsCost, ',');
                config.button2.action = () => {
                    RepairAndUnequip(false);
                    this.Exit();
                };

                AlertPopupControl.Show(config);
            }
            else
            {
                Discard();
            }
        }

        /// <summary>
        /// Confirming runs RepairAndUnequip with discard true, so no item is repaired and every
        /// broken piece goes to the unequip list, and then the view closes. Cancelling passes no
        /// action and leaves the screen open.
        /// </summary>
        void Discard()
        {
            PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("discard"),
                                        Game.instance.text.GetText("repair_none"),
                                        Game.instance.text.GetText("confirm"),
                                        Game.instance.text.GetText("cancel"),
                                        () => {
                                            RepairAndUnequip(true);
                                            Exit();
                                        },
                                        null,
                                        false, // topClose
                                        true, // bottomClose
                                        false, // botCloseBg
                                        "icon_crafting"
                         );
        }

        /// <summary>
        /// Walks each party member's equipment slots and puts every broken piece into one of two
        /// request lists. A piece is repaired when not discarding and exactly one selected card
        /// matches it; otherwise it is unequipped. Both requests are sent even when their lists are
        /// empty.
        /// </summary>
        void RepairAndUnequip(bool discard)
        {
            List<Dictionary<string, object>> repairItems = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> unequipHeroes = new List<Dictionary<string, object>>();

            foreach (string uid in quest.Party)
            {
                Customer customer = Game.instance.user.FindCustomerByUid(uid);
                foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> kvp in customer.equipments)
                {
                    if (kvp.Value != null && kvp.Value.broken)
                    {
                        // don't repair broken artifacts set to discard
                        long cost = itemsToRepair.Count(x => x.hero == customer && (x.data as InventoryItemProxy).Uid == (string)kvp.Value.uid && (x.data as InventoryItemProxy).Quality == (long)kvp.Value.quality);
                        if (cost == 1 && discard == false)
                        {
                            InventoryItemProxy item = Game.instance.user.FindInventoryItemProxyByUid((string)kvp.Value.uid, (long)kvp.Value.quality);
                            // A repair request carries the hero uid, the slot's equipment type and
                            // the item's current RepairGemCost as gemsPrediction.
                            Dictionary<string, object> param = new Dictionary<string, object>
                            {
                                { "hero", customer.Uid },
                                { "equip", customer.GetEquipmentType(kvp.Key) },
                                { "gemsPrediction", item.RepairGemCost}
                            };
                            repairItems.Add(param);
                        }
                        else
                        {
                            // An unequip request carries only the hero uid and the slot's
                            // equipment type.
                            Dictionary<string, object> param = new Dictionary<string, object>
                            {
                                { "hero", customer.Uid },
                                { "equip", customer.GetEquipmentType(kvp.Key) }
                            };
                            unequipHeroes.Add(param);
                        }
                    }
                }

            }

            // repair all the items first
            Game.instance.ServerSend(
                "command", "RepairItems",
                "items", repairItems
                );

            // then send them to manage the queue
            Game.instance.ServerSend(
                "command", "UnequipHeroes",
                "heroes", unequipHeroes
                );
        }

	    /// <summary>
	    /// Closes the ViewRepair view if one is found; otherwise nothing happens.
	    /// </summary>
	    void Exit()
        {
            var view = Game.instance.views.GetView<ViewRepair>();
            if (view != null)
                view.ViewClose();
        }
	}
}
