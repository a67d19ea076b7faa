/*
 * Drives one equipment slot on a hero detail screen, either for the regular (PvE) set or for the
 * PvP set. Start subscribes to server responses and to change events on both the hero's regular
 * and PvP equipment, and each of these events re-runs UpdateUI. UpdateUI shows either an empty
 * slot with the hero's matching proficiency icons, or the displayed item with its power and break
 * chance. A tap goes through OnEquipmentTrigger to repair, unequip or open the inventory, and a
 * long press opens the inventory in trade mode. A PvP slot reads its equip-availability count from
 * twinSlot, so twinSlot must be set before that count is read.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Bellanor;

namespace Bellanor
{
    public class DetailHeroEquipmentControl : Control
    {
        /// <summary>
        /// A PvE slot shows the regular equipment. A PvP slot shows its PvP equipment unless that
        /// is flagged as a copy, in which case the regular item is shown instead.
        /// </summary>
        public enum SetType { PvE = 0, PvP }
        public ButtonController selectionButton;
        public LongPress equipmentLongPress;
        public Sprite selectionEmpty;
        public Sprite selectionNormal;
        /// <summary>
        /// Used when the displayed item is broken and the slot is not a PvP copy.
        /// </summary>
        public Sprite selectionBroken;
        /// <summary>
        /// Used by a PvP slot whose equipment is flagged as a copy, whether or not it is empty.
        /// </summary>
        public Sprite selectionCopied;
        public Image background;

        // normal mode
        public RectTransform content;
        public ItemControl itemPrefab;
        /// <summary>
        /// Created from itemPrefab the first time UpdateUI runs and then reused on every refresh.
        /// </summary>
        private ItemControl itemControl;

        public RectTransform bottomContent;
        public TextMeshProUGUI itemBreakChanceText;
        public Image itemBreakChanceImage;
        public Image liveOpsUnbreakableImage;
        /// <summary>
        /// Indices 0 to 4 are break-chance bands from lowest to highest and index 5 marks a broken
        /// item, so at least six sprites are needed.
        /// </summary>
        public Sprite[] itemBreakSprites;
        /// <summary>
        /// Indexed 0 to 3 by the same break-chance bands as the sprites, so at least four materials
        /// are needed.
        /// </summary>
        public Material[] itemBreakMaterials;
        public Material powerNormalMat;
        public Material powerBrokenMat;

        public Image adequateImage;
        public TextMeshProUGUI powerTxt;
        public Button copyButton;
        public SpriteRenderer copyImage;
        // pvp mode
        public RectTransform proficienciesContent;
        public GridLayoutGroup proficiencyGrid;
        public DetailHeroItemTypeControl proficiencyPrefab;
        public CustomConfirmationControl customConfirmationPrefab;
        public HeroCopyEquipmentControl pvpCopyPrefab;
        /// <summary>
        /// Created in Start. Every server response to a command sent through it triggers UpdateUI.
        /// </summary>
        private ServerCommand _command;

        private Customer _hero;
        /// <summary>
        /// Raised by UpdateCanEquip and by a confirmed repair, and never lowered here. Callers only
        /// check it against 1 and 2, so any value of 2 or more just means "at least two".
        /// </summary>
        private int _hasAnyToEquip;

        public Customer.EquipmentType type { get; set; }
        public SetType setType { get; set; }
        /// <summary>
        /// A PvP slot returns this slot's hasAnyToEquip instead of its own, so it must not be null
        /// there.
        /// </summary>
        public DetailHeroEquipmentControl twinSlot { get; set; }

        public Customer hero
        {
            get { return _hero; }
            // Only a change of hero does anything. A PvE slot then adds to its equip count through
            // UpdateCanEquip, which does not reset the count first.
            set
            {
                if (_hero != value)
                {
                    _hero = value;

                    if (setType == SetType.PvE)
                    {
                        UpdateCanEquip();
                    }
                }
            }
        }

        public int hasAnyToEquip
        {
            get
            {
                if (setType == SetType.PvP)
                {
                    return twinSlot.hasAnyToEquip;
                }

                return _hasAnyToEquip;
            }
            set
            {
                if (_hasAnyToEquip != value)
                {
                    _hasAnyToEquip = value;
                }
            }
        }

        /// <summary>
        /// These three properties dereference hero, so hero must be set before Start and must still
        /// be set at OnDestroy.
        /// </summary>
        CustomerEquipment equipment { get { return hero.GetEquipment(type); } }
        CustomerEquipment pvpEquipment { get { return hero.GetPvpEquipment(type); } }
        string unequip { get { return hero.GetEquipmentType(type); } }

        protected override void Start()
        {
            base.Start();

            _command = new ServerCommand();
            _command.onServerResponseEvent += OnServerResponseEvent;

            equipmentLongPress.onLongPressStart += OnHoldEquipment;
            // The long-press timer is offered only while the user may use the trade house, which
            // matches the check in OnHoldEquipment.
            equipmentLongPress.canShowTimer += Game.instance.user.CanGoInTradeHouse;
            selectionButton.onClick.AddListener(OnEquipmentTrigger);
            selectionButton.name = "EquipButton" + unequip;

            copyButton.onClick.AddListener(OnCopy);

            // Both sets are watched whatever setType is, because a PvP slot can display the
            // regular item when it is a copy.
            equipment.callbackContext.onChanges += OnEquipmentChange;
            pvpEquipment.callbackContext.onChanges += OnEquipmentChange;

            UpdateUI();

            if (setType == SetType.PvE)
            {
                UpdateCanEquip();
            }
        }

        /// <summary>
        /// Mirrors every subscription made in Start. _command is null-checked because Start may
        /// never have run.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            equipment.callbackContext.onChanges -= OnEquipmentChange;
            pvpEquipment.callbackContext.onChanges -= OnEquipmentChange;
            if (_command != null)
            {
                _command.onServerResponseEvent -= OnServerResponseEvent;
            }

            equipmentLongPress.onLongPressStart -= OnHoldEquipment;
            equipmentLongPress.canShowTimer -= Game.instance.user.CanGoInTradeHouse;
            selectionButton.onClick.RemoveListener(OnEquipmentTrigger);
            copyButton.onClick.RemoveListener(OnCopy);
        }

        private void OnEquipmentChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        private void UpdateUI()
        {
            if (itemControl == null)
            {
                itemControl = Control.Clone<ItemControl>(itemPrefab, true);
                itemControl.SetParent(content);
            }

            // Reset on every refresh before either branch runs. With no hero, these resets are all
            // that happens.
            itemControl.gameObject.SetActive(false);
            adequateImage.gameObject.SetActive(false);
            powerTxt.text = string.Empty;

            if (hero != null)
            {
                // The icons are destroyed and rebuilt on each refresh, so stale icons never pile
                // up.
                Utils.DestroyChildren(proficienciesContent, false);

                // Picks the uid that is actually shown: the regular uid for PvE or for a PvP copy,
                // otherwise the PvP uid. An empty uid renders the slot as empty.
                if (string.IsNullOrEmpty(setType == SetType.PvE || pvpEquipment.copy ? equipment.uid : pvpEquipment.uid))
                {
                    // Offers to copy the regular item only in a PvP slot that is not already a
                    // copy.
                    copyButton.gameObject.SetActive(setType == SetType.PvP && pvpEquipment.copy.Bool == false);
                    bottomContent.gameObject.SetActive(false);
                    copyImage.gameObject.SetActive(setType == SetType.PvP && pvpEquipment.copy);
                    background.gameObject.SetActive(false);

                    // A busy hero blocks the long press on PvE slots only. Otherwise a PvP copy
                    // slot has no long press.
                    if (hero.IsBusy == true)
                    {
                        equipmentLongPress.enabled = setType == SetType.PvP;
                    }
                    else
                    {
                        equipmentLongPress.enabled = setType == SetType.PvE || pvpEquipment.copy.Bool == false;
                    }

                    selectionButton.text = setType == SetType.PvE || pvpEquipment.copy.Bool == false ? Game.instance.text.GetText("equip") : string.Empty;
                    selectionButton.sprite = setType == SetType.PvE || pvpEquipment.copy.Bool == false ? selectionEmpty : selectionCopied;

                    if (setType == SetType.PvE || pvpEquipment.copy.Bool == false)
                    {
                        // j counts the icons added. For example, 4 icons give a two-column grid
                        // and 3 give one column.
                        int j = 0;
                        foreach (string i in Customer.PROFICIENCIES)
                        {
                            string[] heroProficiencies = hero.GetWeaponsProficiencies(i).ToArray();

                            foreach (string j2 in heroProficiencies)
                            {
                                // Only proficiencies whose item type belongs to this slot's
                                // equipment type get an icon.
                                if (InventoryItem.ITEM_TYPES[type].Contains(j2))
                                {
                                    DetailHeroItemTypeControl control = Control.Clone<DetailHeroItemTypeControl>(proficiencyPrefab, false);
                                    control.SetParent(proficienciesContent);
                                    control.proficiency = hero.GetProficiencyForType(j2);

                                    control.image.LoadAsync("itemtype_" + j2);
                                    j++;
                                }
                            }
                        }
                        proficiencyGrid.constraintCount = j > 3 ? 2 : 1;
                    }
                }
                else
                {
                    bottomContent.gameObject.SetActive(true);
                    background.gameObject.SetActive(true);
                    equipmentLongPress.enabled = false;
                    copyButton.gameObject.SetActive(false);
                    copyImage.gameObject.SetActive(setType == SetType.PvP && pvpEquipment.copy);

                    selectionButton.text = string.Empty;
                    selectionButton.sprite = setType == SetType.PvE || pvpEquipment.copy.Bool == false ? selectionNormal : selectionCopied;

                    itemControl.gameObject.SetActive(true);

                    // Same choice as the uid test above, so the item shown always matches the uid
                    // that decided the branch.
                    CustomerEquipment invEquipment = setType == SetType.PvE || pvpEquipment.copy ? equipment : pvpEquipment;
                    ItemData itemData = Game.instance.data.FindItem(invEquipment.uid);

                    // The quality value is read as a long and then narrowed to int.
                    itemControl.quality = System.Convert.ToInt32((long)invEquipment.quality);
                    itemControl.data = Game.instance.data.FindItem(invEquipment.uid);
                    itemControl.size = ItemControl.Size.Small;

                    // A PvP copy never shows as broken here, even if the copied regular item is
                    // broken.
                    if (invEquipment.broken.Bool == true && (setType != SetType.PvP || invEquipment.copy.Bool != true))
                    {
                        itemControl.hasEffects = false;
                        powerTxt.fontSharedMaterial = powerBrokenMat;
                        itemBreakChanceImage.sprite = itemBreakSprites[5];
                        itemBreakChanceText.text = string.Empty;

                        // This is overridden by the interactable assignment at the end of
                        // UpdateUI.
                        selectionButton.interactable = true;
                        selectionButton.sprite = selectionBroken;
                    }
                    else
                    {
                        itemControl.hasEffects = true;
                        powerTxt.fontSharedMaterial = powerNormalMat;

                        if (itemData != null)
                        {
                            float adequacy = hero.GetItemAdequacy(itemData.level, itemData.type);
                            // The adequacy mark appears once adequacy reaches the configured
                            // threshold.
                            adequateImage.gameObject.SetActive((adequacy >= Game.instance.data.Constants.equipmentAdequacyThreshold));

                            // Break Chance
                            float breakChance = hero.GetItemBreakChance(adequacy, (int)(long)invEquipment.quality);
                            // This is the break chance as a whole percentage, floored at 1. For
                            // example, 0.126 gives 13 and 0.0004 gives 1.
                            int breakChanceRounded = Mathf.Max(1, Mathf.RoundToInt(breakChance * 100f));

                            // A multiplier value of -1 means no unbreakable bonus is active. Any
                            // other value hides the percentage on PvE slots and shows the
                            // unbreakable icon instead.
                            bool hasLiveOpsUnbreakable = Game.instance.user.LiveOps.bonuses.questBreakChanceMultiplier.value != -1;
                            itemBreakChanceText.gameObject.SetActive(!hasLiveOpsUnbreakable || setType == SetType.PvP);
                            liveOpsUnbreakableImage.gameObject.SetActive(hasLiveOpsUnbreakable && setType != SetType.PvP);

                            if (!hasLiveOpsUnbreakable || setType == SetType.PvP)
                            {
                                // Below the configured zero threshold the text is "0%", and below
                                // 0.005 it is "~0%". Above 10 the rounded value is shown, so 0.126
                                // gives "13%", while 0.084 keeps one decimal and gives "8.4%".
                                if (breakChance < Game.instance.data.Constants.zeroBreakChanceThreshold)
                                    itemBreakChanceText.text = "0%";
                                else if (breakChance < 0.005f)
                                    itemBreakChanceText.text = "~0%";
                                else
                                    itemBreakChanceText.text = breakChanceRounded > 10 ? string.Format("{0}%", breakChanceRounded) : string.Format("{0:0.0}%", breakChance * 100f);
                            }

                            // The bands are: up to 0.03 uses sprite 0 or 1, up to 0.1 uses 2, up
                            // to 0.2 uses 3, and above that uses 4. The text material changes only
                            // when no unbreakable bonus is active.
                            if (breakChance <= 0.03f)
                            {
                                if (!hasLiveOpsUnbreakable)
                                    itemBreakChanceText.fontSharedMaterial = itemBreakMaterials[0];
                                
                                itemBreakChanceImage.sprite = itemBreakSprites[breakChance < Game.instance.data.Constants.zeroBreakChanceThreshold ? 0 : 1];
                            }
                            else if (breakChance <= 0.1f)
                            {
                                if (!hasLiveOpsUnbreakable)
                                    itemBreakChanceText.fontSharedMaterial = itemBreakMaterials[1];

                                itemBreakChanceImage.sprite = itemBreakSprites[2];
                            }
                            else if (breakChance <= 0.2f)
                            {
                                if (!hasLiveOpsUnbreakable)
                                    itemBreakChanceText.fontSharedMaterial = itemBreakMaterials[2];

                                itemBreakChanceImage.sprite = itemBreakSprites[3];
                            }
                            else
                            {
                                if (!hasLiveOpsUnbreakable)
                                    itemBreakChanceText.fontSharedMaterial = itemBreakMaterials[3];

                                itemBreakChanceImage.sprite = itemBreakSprites[4];
                            }
                        }
                    }

                    // Power is shown for broken items too. itemData may be null here if the uid is
                    // not found.
                    powerTxt.text = string.Format("+{0}", Utils.FormatNumber(InventoryItem.GetItemPower(itemData, (long)invEquipment.quality), ','));

                    // Renames the button after the shown item's uid, replacing the name given in
                    // Start.
                    selectionButton.name = "Equip" + invEquipment.uid;
                }

                // Runs for both branches. A busy hero disables a PvE slot, while a PvP slot stays
                // tappable.
                selectionButton.interactable = setType == SetType.PvE ? !hero.IsBusy : true;
            }
        }

        /// <summary>
        /// The checks run in priority order: first the quest-return block, then actions on an
        /// occupied slot, then opening the inventory, and last an "unavailable" message.
        /// </summary>
        private void OnEquipmentTrigger()
        {
            ViewQuest viewQuest = Game.instance.views.GetView<ViewQuest>();

            if (viewQuest != null && viewQuest.isQuestReturn)
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("in_quest_equipment_warning"), InfoPanel.MessageType.Error);
            }
            else if ((setType == SetType.PvE && !string.IsNullOrEmpty(equipment.uid)) || (setType == SetType.PvP && (!string.IsNullOrEmpty(pvpEquipment.uid) || pvpEquipment.copy)))
            {
                // A PvE slot or a PvP copy checks the regular item's broken flag: if broken, the
                // repair popup opens, otherwise the item is unequipped. A PvP slot with its own
                // item always unequips.
                if (setType == SetType.PvE || pvpEquipment.copy)
                {
                    if (equipment.broken == true)
                    {
                        Repair();
                    }
                    else
                    {
                        Unequip();
                    }
                }
                else
                {
                    Unequip();
                }
            }
            else if (hasAnyToEquip >= 1)
            {
                // Reached only when the slot is empty. For a PvP slot the count comes from
                // twinSlot.
                ShowViewInventory();
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("info_equip_unavailable"), InfoPanel.MessageType.Info);
            }
        }

        private void OnHoldEquipment()
        {
            if (Game.instance.user.CanGoInTradeHouse())
            {
                ShowViewInventory(true);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
            }

            // Releases the press whether or not the inventory opened.
            equipmentLongPress.OnPointerUp(null);
        }

        private void ShowViewInventory(bool isTrade = false)
        {
            ViewInventory viewInventory = Game.instance.views.ViewCreate<ViewInventory>();
            viewInventory.contextObject = hero;
            // Lists, joined by commas, this slot's item types for which the hero's rank is S, A,
            // B, C or D. For example, "sword" ranked A and "axe" with any other rank give "sword".
            viewInventory.itemRestriction = string.Join(",", InventoryItem.ITEM_TYPES[type].Where(x => hero.GetWeaponProficiency(x).rank == "S" || hero.GetWeaponProficiency(x).rank == "A" || hero.GetWeaponProficiency(x).rank == "B" || hero.GetWeaponProficiency(x).rank == "C" || hero.GetWeaponProficiency(x).rank == "D").ToArray());

            if (isTrade)
            {
                // Each selection handler unsubscribes itself when it fires. Trade mode only
                // listens for trade selections.
                viewInventory.useTrade = true;
                viewInventory.onTradeItemDataSelected += EquipWithTrade;
            }
            else
            {
                viewInventory.onInventoryItemProxySelected += Equip;
                viewInventory.onExchange += ExchangeEquipment;
            }

            viewInventory.ViewShow();
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
        }

        void OnServerResponseEvent()
        {
            UpdateUI();
        }

        private void Equip(InventoryItemProxy iip)
        {
            // Sent through _command, so the server response refreshes this slot.
            var viewInventory = Game.instance.views.GetView<ViewInventory>();
            viewInventory.onInventoryItemProxySelected -= Equip;
            WindowManager.instance.RemoveCurrentFullScreenWindow();
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);

            if (setType == SetType.PvE)
            {
                _command.Send("command", "EquipHero", "hero", hero.Uid, "item", iip.Uid, "quality", iip.Quality);
            }
            else
            {
                _command.Send("command", "EquipPvpHero", "hero", hero.Uid, "item", iip.Uid, "quality", iip.Quality);
            }
        }

        private void EquipWithTrade(TradeItemData tData)
        {
            // The confirmation closes the popup and the inventory. If the hero already has an item
            // of that type, it is unequipped quietly before the equip command is sent. PvE equips
            // go through the global sender, and PvP equips go through _command.
            var tradeConfirmation = Control.Clone<TradeConfirmation>(WindowManager.instance.PopupsControls.tradeConfirmationPrefab, false);
            tradeConfirmation.tradeMode = TradeControl.Mode.Offer;
            tradeConfirmation.data = tData;
            tradeConfirmation.onAction += () =>
            {
                WindowManager.instance.RemovePopupWindow();
                WindowManager.instance.RemoveCurrentFullScreenWindow();

                var viewInventory = Game.instance.views.GetView<ViewInventory>();
                viewInventory.onTradeItemDataSelected -= EquipWithTrade;
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);

                if (hero.HasEquipedType(tData.ItemData.type))
                {
                    Unequip(true);
                }

                if (setType == SetType.PvE)
                {
                    Game.instance.ServerSend("command", "EquipHero", "hero", hero.Uid, "item", tData.ItemUid, "quality", tData.Quality);
                }
                else
                {
                    _command.Send("command", "EquipPvpHero", "hero", hero.Uid, "item", tData.ItemUid, "quality", tData.Quality);
                }
            };
            WindowManager.instance.SetPopupWindow(tradeConfirmation);
        }

        private void OnCopy()
        {
            var hcec = Control.Clone<HeroCopyEquipmentControl>(pvpCopyPrefab, false);
            // The popup shows the regular item. Confirming asks the server to mark this PvP slot
            // as a copy of it.
            hcec.data = hero.GetEquipment(type);
            hcec.onConfirm = () =>
            {
                _command.Send("command", "EquipPvpHeroCopySlot", "hero", hero.Uid, "equip", hero.GetEquipmentType(type));
            };
            WindowManager.instance.SetPopupWindow(hcec);
        }

        private void Unequip(bool isInTradeHouse = false)
        {
            if (setType == SetType.PvE)
            {
                // The CanUnequip gate applies only to the regular set.
                if (Game.instance.user.CanUnequip() == false) { return; }

                _command.Send("command", "UnequipHero", "hero", hero.Uid, "equip", unequip);
            }
            else
            {
                _command.Send("command", "UnequipPvpHero", "hero", hero.Uid, "equip", unequip);
            }

            if (isInTradeHouse == false)
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
            }
        }

        /// <summary>
        /// Moves an item from another hero. The item is first removed from that hero's regular or
        /// PvP set, using this slot's equipment type, and then equipped on this hero in this slot's
        /// set. Both commands use the global sender, not _command.
        /// </summary>
        private void ExchangeEquipment(ItemExchangeData eData)
        {
            if (Game.instance.user.CanUnequip() == false) { return; }

            var viewInventory = Game.instance.views.GetView<ViewInventory>();
            viewInventory.onExchange -= ExchangeEquipment;

            WindowManager.instance.RemoveCurrentFullScreenWindow();
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CharacterEquip);

            if (eData.isFromPvpSet)
            {
                Game.instance.ServerSend("command", "UnequipPvpHero", "hero", eData.fromHero.Uid, "equip", unequip);
            }
            else
            {
                Game.instance.ServerSend("command", "UnequipHero", "hero", eData.fromHero.Uid, "equip", unequip);
            }

            if (setType == SetType.PvE)
            {
                Game.instance.ServerSend("command", "EquipHero", "hero", hero.Uid, "item", eData.iip.Uid, "quality", eData.iip.Quality);
            }
            else
            {
                Game.instance.ServerSend("command", "EquipPvpHero", "hero", hero.Uid, "item", eData.iip.Uid, "quality", eData.iip.Quality);
            }
        }

        /// <summary>
        /// The popup offers two buttons. Discard unequips the item and clears the uid locally.
        /// Repair sends the predicted gem cost, clears the broken flag locally and raises the equip
        /// count, so the slot updates before the server answers.
        /// </summary>
        private void Repair()
        {
            AlertPopupControl.Config config = new AlertPopupControl.Config();
            config.title = Game.instance.text.GetText("broken_items_top");
            config.isFullscreen = false;
            config.ignoreBlur = true;

            ItemData itemData = Game.instance.data.FindItem(equipment.uid);
            // A quality above zero adds its quality name in front of the item name.
            string title = equipment.quality > 0 ? Game.instance.data.GetText("item_quality_" + equipment.quality) + " " : string.Empty;
            title += itemData.name;

            config.body = string.Format(Game.instance.text.GetText("repair_confirm"), Utils.FormatTitle(title));
            config.button1 = new AlertPopupControl.Button();
            config.button1.mode = AlertPopupControl.Button.Mode.Negative;
            config.button1.text = Game.instance.text.GetText("discard");
            config.button1.action = () =>
            {
                Game.instance.ServerSend("command", "UnequipHero", "hero", hero.Uid, "equip", unequip);
                equipment.uid.Set(string.Empty);
            };

            config.button2 = new AlertPopupControl.Button();
            config.button2.mode = AlertPopupControl.Button.Mode.Gems;
            long gemsCost = InventoryItem.CalculateRepairCost(equipment.uid, equipment.quality.Int);
            config.button2.gemsCost = gemsCost;
            // A cost of zero shows the "Free" label instead of a number.
            config.button2.text = gemsCost == 0 ? Game.instance.text.GetText("Free") : Utils.FormatNumber(gemsCost, ',');
            config.name = "RepairButton";
            config.button2.action = () =>
            {
                Game.instance.ServerSend("command", "RepairItem", "hero", hero.Uid, "equip", unequip, "gemsPrediction", gemsCost);
                equipment.broken.Set(false);
                hasAnyToEquip++;
            };

            AlertPopupControl.Show(config);
        }

        /// <summary>
        /// Counts equip options until the count passes 1. A usable regular item adds one and a PvP
        /// item adds one. Then, for each related item type for which the hero has a rank, every
        /// inventory item with stock and every item from the hero-items list adds one. For example,
        /// two stocked matching items give a count of 2.
        /// </summary>
        private void UpdateCanEquip()
        {
            if (!string.IsNullOrEmpty(equipment.uid) && equipment.broken.Bool == false)
            {
                hasAnyToEquip++;
            }

            if (!string.IsNullOrEmpty(pvpEquipment.uid))
            {
                hasAnyToEquip++;
            }

            foreach (string otherType in InventoryItem.GetRelatedItemTypes(type))
            {
                string rank = hero.GetWeaponProficiency(otherType).rank;

                // Once two options are found, the remaining types are skipped.
                if (hasAnyToEquip > 1)
                {
                    break;
                }

                if (hasAnyToEquip < 2 && !string.IsNullOrEmpty(rank))
                {
                    foreach (InventoryItemProxy iip in Game.instance.user.InventoryProxy.Where(x => x.InventoryItem.itemData.type == otherType))
                    {
                        if (iip.Quantity > 0)
                        {
                            hasAnyToEquip++;
                            if (hasAnyToEquip > 1)
                            {
                                break;
                            }
                        }
                    }

                    foreach (CustomerItem heroItem in Game.instance.user.GenerateHeroItemsList(otherType))
                    {
                        hasAnyToEquip++;
                        if (hasAnyToEquip > 1)
                        {
                            break;
                        }
                    }
                }
            }
        }
    }
}
