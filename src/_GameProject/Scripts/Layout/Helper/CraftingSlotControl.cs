/*
 * Shows one crafting or fusion slot and turns taps on it into the matching action. Assigning data
 * moves the change subscription to the new slot, and each slot change runs OnUpdateUI, which
 * rebuilds sprites, icons and effects and then calls Update. Update is also a per-frame Unity
 * message, and it refreshes the timer text and progress bar from the slot's times. A tap goes
 * through TriggerCraftingSlotSelection to one unlock, start, collect or speed-up handler. Those
 * handlers send server commands, several through the shared _command, and apply predicted local
 * changes. While visiting, no tap listeners or slot subscriptions are set up, and module slots are
 * drawn empty.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Opencoding.Console;
using Bellanor;
using UnityEngine.Events;
using TMPro;


namespace Bellanor
{
    public class CraftingSlotControl : ObjectControl
    {

        public RectTransform itemContent;
        public ImageLoader moduleImage;
        public ItemControl itemPrefab;
        /// <summary>
        /// Created from itemPrefab on the first OnUpdateUI and reused after that; it is made
        /// visible only for "item" slots.
        /// </summary>
        private ItemControl itemControl;

        /// <summary>
        /// Shows the countdown, the paused label or the collect/deploy label, with the purple
        /// material for premium slots and the blue one otherwise.
        /// </summary>
        public TextMeshPro craftingTimer;
        public Material craftingTimerBlue;
        public Material craftingTimerPurple;

        public TextMeshProUGUI idleText;
        public Image idleImage;
        public Sprite idleSprite;
        public Sprite idleSprite2;
        public Image lockImage;
        public Image bgLockImage;

        public Sprite backgroundEmpty;
        public Sprite backgroundCrafting;
        public Sprite backgroundCompleted;

        public Sprite backgroundEmptyAuto;
        public Sprite backgroundCraftingAuto;
        public Sprite backgroundCompletedAuto;
        public Material normalTextMat;
        public Material autoTextMat;

        public Image premiumDecoration;

        /// <summary>
        /// Picks the fuse or craft idle text in Start, and the fusion or crafting handler when an
        /// unlocked or empty slot is tapped.
        /// </summary>
        public bool isFusion { get; set; }
        public ButtonController button;
        public ButtonController lockedButton;

        public UnityEngine.UI.Slider progressSlider;
        public UnityEngine.UI.Image progressSliderImage;

        public Sprite sliderImage;
        public Sprite sliderImageAuto;

        /// <summary>
        /// Played at the slot when an item is stored, and hidden again at the start of each tap.
        /// </summary>
        ParticleSystem _storeItemFx;
        /// <summary>
        /// The slot a StoreItem command was sent for, so the response handler reads that slot even
        /// if data has been reassigned by then.
        /// </summary>
        Slot _storeItemSlot;

        /// <summary>
        /// Glow that follows the slot's Done flag in OnUpdateUI.
        /// </summary>
        GameObject _slotDoneFx;

        /// <summary>
        /// Pressed sprite states: the locked one uses the invisible texture so a locked slot shows
        /// no pressed background, and the other two use the premium or normal crafting background.
        /// </summary>
        UnityEngine.UI.SpriteState _lockedSprSt;
        UnityEngine.UI.SpriteState _autoSprSt;
        UnityEngine.UI.SpriteState _craftSprSt;

        /// <summary>
        /// Full duration of the module's next level, set in OnUpdateUI for module slots when not
        /// visiting. Update divides by it to get module progress.
        /// </summary>
        TimeSpan _timeToCraft;

        /// <summary>
        /// Null whenever data is not a Slot, and every user of slot checks for that.
        /// </summary>
        private Slot slot
        {
            get { return data as Slot; }
        }

        public override object data
        {
            get { return base.data; }
            // The old slot is unregistered before the value is replaced, so its onChanges no
            // longer calls onSlotChange. The new slot is then registered. Setting null, as
            // OnDestroy does, only unsubscribes.
            set
            {
                Unregister();
                base.data = value;
                Register();
            }
        }

        /// <summary>
        /// Clones the glow and particle effects under this transform; SetParent with false keeps
        /// their local layout. It also creates the shared command and builds the pressed sprite
        /// states from the inspector sprites.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            _slotDoneFx = Game.instance.assets.CloneGameObject("craftingSlotGlow");
            _slotDoneFx.transform.SetParent(this.transform, false);

            _storeItemFx = Game.instance.assets.CloneGameObject<ParticleSystem>("storeItemCraftSlotFx");
            _storeItemFx.transform.SetParent(this.transform, false);

            _command = new ServerCommand();

            idleImage.gameObject.SetActive(true);

            _lockedSprSt = new UnityEngine.UI.SpriteState();
            _lockedSprSt.pressedSprite = Game.instance.assets.GetInvisibleTexture();

            _craftSprSt = new UnityEngine.UI.SpriteState();
            _craftSprSt.pressedSprite = backgroundCrafting;
            _autoSprSt = new UnityEngine.UI.SpriteState();
            _autoSprSt.pressedSprite = backgroundCraftingAuto;
        }

        /// <summary>
        /// Both buttons get listeners only when not visiting, so taps do nothing in a visited game.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            if (!Game.instance.visiting)
            {
                button.onClick.AddListener(TriggerCraftingSlotSelection);
                lockedButton.onClick.AddListener(TriggerCraftingSlotSelection);
            }


            idleText.text = isFusion ? Game.instance.text.GetText("call_to_action_fuse", true, true, false)
                : Game.instance.text.GetText("call_to_action_craft", true, true, false);
        }

        /// <summary>
        /// Register is guarded by _registered, so re-enabling does not subscribe twice. The refresh
        /// catches changes missed while disabled, since OnDisable unsubscribes.
        /// </summary>
        protected override void OnEnable()
        {
            Register();
            UpdateUI();
        }

        protected override void OnDisable()
        {
            Unregister();
        }

        protected override void OnDestroy()
        {
            // Listeners are removed first. Then data is set to null, which runs the setter and
            // drops the slot subscription before the base teardown.
            button.onClick.RemoveListener(TriggerCraftingSlotSelection);
            lockedButton.onClick.RemoveListener(TriggerCraftingSlotSelection);
            data = null;
            base.OnDestroy();
        }

        /// <summary>
        /// True while onSlotChange is attached to the current slot's onChanges. It keeps += and -=
        /// paired so the handler is never added twice or removed when absent.
        /// </summary>
        bool _registered;
        void Register()
        {
            // When visiting this never subscribes, so the visited slot's changes do not rerun
            // OnUpdateUI and the view relies on Update.
            if (!_registered && slot != null && !Game.instance.visiting)
            {
                _registered = true;
                slot.callbackContext.onChanges += onSlotChange;
            }
        }

        void Unregister()
        {
            // The visiting flag is not checked here because Register never set _registered while
            // visiting.
            if (_registered && slot != null)
            {
                _registered = false;
                slot.callbackContext.onChanges -= onSlotChange;
            }
        }

        void onSlotChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// Shared parts (text material, premium decoration, pressed state, slider sprite) are set
        /// first, and both icons are hidden. The branch is then chosen by Locked, Uid and Type, and
        /// the method ends by calling Update so the timer matches the same state at once.
        /// </summary>
        protected override void OnUpdateUI()
        {
            if (itemControl == null)
            {
                itemControl = Clone<ItemControl>(itemPrefab);
                itemControl.SetParent(itemContent);
            }

            if (slot != null)
            {
                idleText.fontSharedMaterial = slot.Premium ? autoTextMat : normalTextMat;
                button.textNormal = idleText.fontSharedMaterial;

                if (premiumDecoration != null)
                {
                    premiumDecoration.gameObject.SetActive(slot.Premium);
                }

                // Content shows when an item or module is present or the slot is locked. The
                // fusion branch switches it on again because a fusion slot has no Uid.
                itemContent.gameObject.SetActive(slot.Uid.value != null || slot.Locked);
                // Both icons start hidden and only the matching case re-shows one, so a slot that
                // switches from item to module keeps no stale icon.
                itemControl.gameObject.SetActive(false);

                button.spriteState = slot.Premium ? _autoSprSt : _craftSprSt;
                progressSliderImage.sprite = slot.Premium ? sliderImageAuto : sliderImage;

                moduleImage.gameObject.SetActive(false);
              
                if (!slot.Locked)
                {
                    lockImage.gameObject.SetActive(false);
                    bgLockImage.gameObject.SetActive(false);

                    bool isDone = slot.Done;

                    _slotDoneFx.SetActive(isDone);

                    if (slot.Uid.value != null)
                    {
                        itemContent.gameObject.SetActive(true);

                        // Types other than "module" and "item" leave both icons hidden but still
                        // get the crafting or completed background below.
                        switch((string) slot.Type)
                        {
                            case "module":
                                if (!Game.instance.visiting)
                                {
                                    moduleImage.gameObject.SetActive(true);

                                    // SET CRAFT TIME
                                    Module currModule = Game.instance.user.FindModuleById(slot.Uid.value);
                                    // The next level's time is in seconds and is turned into
                                    // milliseconds: a time of 2.5 gives 2500 ms, which is a 2.5 s
                                    // TimeSpan.
                                    ModuleData nextModuleData = Game.instance.data.FindModule(currModule.Data.family,currModule.Level + 1);
                                    long milliseconds = Convert.ToInt64(nextModuleData.time * 1000);
                                    _timeToCraft = TimeSpan.FromMilliseconds(milliseconds);
                                
                                    LayoutWorkshop _layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
                                    // Icon and upgrade effect are set up only when the workshop
                                    // layout and its shop view exist.
                                    if (currModule != null && _layoutWorkshop != null)
                                    {
                                        ViewShop c = _layoutWorkshop.ViewShop;
                                        if (c != null)
                                        {
                                            GameModule gm = c.FindGameModule(currModule.Id);
                                            moduleImage.LoadAsync(currModule.GetAssetName());

                                            // The upgrade effect starts only while the craft is
                                            // still running.
                                            if (!isDone)
                                            {
                                                if (gm != null)
                                                {
                                                    Game.instance.fxManager.ModuleStartUpgrade(gm);
                                                }
                                            }
                                        }

                                    }
                                } else
                                {
                                    // In a visited game the crafting background is forced, and
                                    // Update then replaces it with the empty background for module
                                    // slots.
                                    isDone = false;
                
                                }

                                break;

                            case "item":
                                itemControl.gameObject.SetActive(true);
                                itemControl.size = ItemControl.Size.Small;
                                // The Uid is cast to string to look up the item's static data.
                                itemControl.data = Game.instance.data.FindItem((string) slot.Uid);
                                
                                break;
                        }

                        // Background chosen by done and premium: completed or crafting, each with
                        // an auto variant for premium slots.
                        button.sprite = isDone ? (slot.Premium ? backgroundCompletedAuto : backgroundCompleted) : (slot.Premium ? backgroundCraftingAuto : backgroundCrafting);
                    }
                    else if ((string) slot.Type == "fusion")
                    {
                        itemContent.gameObject.SetActive(true);
                        moduleImage.gameObject.SetActive(true);
                        moduleImage.LoadAsync("icon_fusion");
                        button.sprite = isDone ? (slot.Premium ? backgroundCompletedAuto : backgroundCompleted) : (slot.Premium ? backgroundCraftingAuto : backgroundCrafting);
                        if (!Game.instance.visiting)
                        {
                            // Expects at most one module with fusion slots; SingleOrDefault throws
                            // when more than one matches.
                            Module fusingModule = Game.instance.user.Modules.SingleOrDefault((x) => x.Data.fusionSlots > 0);
                            LayoutWorkshop _layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();
                            if (fusingModule != null && _layoutWorkshop != null)
                            {
                                ViewShop c = _layoutWorkshop.ViewShop;
                                if (c != null)
                                {
                                    GameModule gm = c.FindGameModule(fusingModule.Id);
                                    if (!isDone)
                                    {
                                        if (gm != null)
                                        {
                                            Game.instance.fxManager.ModuleStartFusion(gm);
                                        }
                                    }
                                }

                            }
                        }
                    } else
                    {
                        // An unlocked slot with no Uid that is not a fusion slot is empty.
                        button.sprite = slot.Premium ? backgroundEmptyAuto : backgroundEmpty;
                    }
                    
                } else
                {
                    lockImage.gameObject.SetActive(true);
                    bgLockImage.gameObject.SetActive(true);
                    
                    // A locked slot gets an invisible background and pressed sprite, so only the
                    // lock images show.
                    button.sprite = Game.instance.assets.GetInvisibleTexture();
                    button.spriteState = _lockedSprSt;
                }
            }

            Update();
        }

        /// <summary>
        /// Branch order: a visited module slot, then done, then paused, then running, then idle.
        /// The first match decides the text and slider.
        /// </summary>
        void Update()
        {
            if (slot != null)
            {
                // The early return keeps the code below from overwriting the empty look of a
                // visited module slot.
                if (Game.instance.visiting && (string)slot.Type == "module")
                {
                    button.sprite = slot.Premium ? backgroundEmptyAuto : backgroundEmpty;
                    craftingTimer.gameObject.SetActive(false);

                    return;
                }
                
                craftingTimer.fontSharedMaterial = slot.Premium ? craftingTimerPurple : craftingTimerBlue;

                // The timer shows once the craft is done or has an end time. The idle text shows
                // only for an unlocked slot that has not started, and the idle image follows it.
                craftingTimer.gameObject.SetActive(slot.Done || slot.End.value > 0);
                idleText.gameObject.SetActive(!slot.Done && slot.End.value <= 0 && !slot.Locked);
                idleImage.gameObject.SetActive(idleText.gameObject.activeInHierarchy);
                idleImage.sprite = !slot.Premium ? idleSprite : idleSprite2;

                // In a visited game the slot also counts as finished once LocalCompleteAt has
                // passed.
                if (slot.Done || (Game.instance.visiting && slot.LocalCompleteAt <= DateTime.Now))
                {
                    progressSlider.gameObject.SetActive(false);
                    
                    // Modules are "deployed" and everything else is "collected".
                    if ((string) slot.Type != "module")
                    {
                        craftingTimer.text = Game.instance.text.GetText("call_to_action_collect", true, true, false);
                    }
                    else
                    {
                        craftingTimer.text = Game.instance.text.GetText("call_to_action_deploy", true, true, false);
                    }
                    
                    button.sprite = slot.Premium ? backgroundCompletedAuto : backgroundCompleted;
                }
                else if (slot.PausedAt > 0)
                {
                    progressSlider.gameObject.SetActive(true);
                    
                    craftingTimer.text = Game.instance.text.GetText("paused", true, true, false);

                    
                    // Remaining time is frozen at End minus PausedAt. For a non-module slot with
                    // Begin 0, End 60000 and PausedAt 15000, the remaining time is 45000 and
                    // progress is 1 - 45000/60000 = 0.25.
                    TimeSpan endTime = TimeSpan.FromMilliseconds(slot.End - slot.PausedAt);
                    
                    double milliseconds = endTime.TotalMilliseconds;

                    if ((string) slot.Type == "module")
                    {
                        // Module progress is measured against the next level's full time: with
                        // _timeToCraft 100000 ms and 25000 ms left, progress is 0.75.
                        progressSlider.value = (float)((_timeToCraft.TotalMilliseconds - milliseconds) / _timeToCraft.TotalMilliseconds);
                    }
                    else
                    {
                        progressSlider.value = (float)(1 - (milliseconds / (slot.End.value-slot.Begin.value)));
                    }
                }
                else if (slot.End.value > 0)
                {
                    // While the slot waits for the server, the timer shows the whole End minus
                    // Begin duration and the bar is hidden.
                    if (!slot.isWaitingForServer)
                    {
                        progressSlider.gameObject.SetActive(true);

                        // Remaining time is counted against the local completion time, so the
                        // countdown runs between server updates.
                        TimeSpan endTime = slot.LocalCompleteAt.Get().Subtract( DateTime.Now);
                        double milliseconds = endTime.TotalMilliseconds;
                        
                        
                        if ((string) slot.Type == "module")
                        {
                            progressSlider.value = (float)((_timeToCraft.TotalMilliseconds - milliseconds) / _timeToCraft.TotalMilliseconds);
                        }
                        else
                        {
                            progressSlider.value = (float)(1 - (milliseconds / (slot.End.value-slot.Begin.value)));
                        }

                        // Below one second the formatter is skipped and a fixed one-second label
                        // is shown. For Asian languages it is prefixed with a font tag.
                        if (milliseconds >= 1000)
                        {
                            craftingTimer.text = Utils.FormatTimeSpan(endTime);
                        } else
                        {
                            craftingTimer.text = String.Format(
                                                     "{0}{1}{2}",
                                (Game.instance.IsAsianLanguage() ? "<font=\"Trans800 SDF\" material=\"Trans800_DFM\">" : String.Empty),
                                                     (int)1,Game.instance.text.GetText("second_abv", true, true, false));
                        }
                    } else
                    {
                        TimeSpan endTime = TimeSpan.FromMilliseconds(slot.End - slot.Begin);
                        craftingTimer.text = Utils.FormatTimeSpan(endTime);
                        
                        progressSlider.gameObject.SetActive(false);
                    }
                }
                else
                {
                    progressSlider.gameObject.SetActive(false);
                    
                }
            } else
            {
                progressSlider.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Precedence: locked first, then empty non-fusion, then done, and anything else counts as
        /// running and may be sped up. A fusion slot that is not done therefore falls through to
        /// speed-up.
        /// </summary>
        void TriggerCraftingSlotSelection()
        {
            if (slot == null)
                return;

            // Hiding the store effect on every tap lets OnCollectItem restart it cleanly.
            _storeItemFx.gameObject.SetActive(false);

            if (slot.Locked.value)
            {
                // Unlock popups open only if the user can pay with gems. Otherwise the tap is
                // ignored.
                if (Game.instance.user.CanPayWithGems())
                {
                    if (!isFusion)
                    {
                        OnCraftingSlotLocked();
                    } else
                    {
                        OnFusionSlotLocked();
                    }
                }
            }
            else if (slot.Uid.value == null && !slot.Done && (string)slot.Type != "fusion")
            {
                if (!isFusion)
                {
                    OnWantToCraft();
                } else
                {
                    OnWantToFusion();
                }
               
            }
            else if (slot.Done)
            {
                if ((string) slot.Type == "item")
                {
                    OnCollectItem();
                }
                else if ((string) slot.Type == "module")
                {
                    OnCollectModule();
                } else if ((string)slot.Type == "fusion")
                {
                    OnCollectFusion();
                }
            }
            else if (Game.instance.user.CanSpeedUpCraft())
            {
                OnSpeedCraft();
            }
        }

        void OnCraftingSlotLocked()
        {

            PopupUtils.UnlockCraftingSlotPopupShow(null);
        }

        void OnFusionSlotLocked()
        {
            // The number of unlocked fusion slots is used as the lookup index for the next slot's
            // data, and the title shows that number plus one. With 2 unlocked, FindFusionSlot(2)
            // gives the cost and the title shows 3.
            int unlockedSlots = Game.instance.user.Fusions.Count(x => !x.Locked);
            SlotData unlockNextFusionSlot = Game.instance.data.FindFusionSlot(unlockedSlots);
            AlertPopupControl.Config popupConfig = new AlertPopupControl.Config();

            popupConfig.isFullscreen = false;
            popupConfig.topImage = "icon_fusion";
            popupConfig.topImageShadow = true;
            popupConfig.title = string.Format(Game.instance.text.GetText("slot_add_fusion"), Utils.FormatNumber(unlockedSlots + 1, ','));
            popupConfig.body = Game.instance.text.GetText("slot_add_fusion_description");
            popupConfig.ignoreUnselect = true;
            popupConfig.button1 = new AlertPopupControl.Button();
            popupConfig.button1.mode = AlertPopupControl.Button.Mode.GemsAdvanced;
            popupConfig.button1.gemsCost = unlockNextFusionSlot.gems;
            popupConfig.button1.text = Utils.FormatNumber(unlockNextFusionSlot.gems, ',');
            popupConfig.button1.title = Game.instance.text.GetText("slot_add");
            popupConfig.button1.action = delegate ()
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);

                // The popup's gem cost is sent as gemsPrediction. No response handler is attached
                // here.
                _command.Send("command", "UnlockNextFusionSlot", "gemsPrediction", unlockNextFusionSlot.gems);

            };

            AlertPopupControl.Show(popupConfig);
        }

        void OnWantToCraft()
        {
            if (Game.instance.user.CanCraft())
            {
                // An existing inventory view is reused, and one is created only when none exists.
                // contextObject tells it which slot to craft into, and it is shown only if hidden.
                ViewInventory inventory = Game.instance.views.GetView<ViewInventory>();
                if (inventory == null)
                {
                    inventory = Game.instance.views.ViewCreate<ViewInventory>();
                }

                inventory.contextObject = slot;
                if (!inventory.visible)
                {
                    inventory.ViewShow();
                }

                Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
            }
        }

        void OnWantToFusion()
        {
            // A new fusion view is created on each call and handed this slot.
            ViewFusion viewFusion = Game.instance.views.ViewCreate<ViewFusion>();
            viewFusion.fusionSlot = slot;
            viewFusion.ViewShow();
        }

        void OnCollectItem()
        {
            // The capacity check comes before anything is sent, so a full inventory only gives a
            // warning and the slot stays done.
            if (Game.instance.user.InventoryCount >= (long)Game.instance.user.Modifier.value["storage_capacity"])
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
            }
            else
            {
                if (slot == null)
                    return;

                long qts = slot.Quality;
                // The handler is attached before Send so the reply is not missed. It removes
                // itself when it runs.
                _command.onServerResponseEvent += OnStoreItemServerResponseEvent;
                _command.Send("command", "StoreItem", "qts", qts, "slot", slot.Index);
                _storeItemSlot = slot;

                // The predicted inventory count is raised locally before the server confirms the
                // store.
                Game.instance.user.PredictedCount.Set(Game.instance.user.PredictedCount + 1);

                // The fly-out uses the item icon's sprite; itemControl was made visible for item
                // slots in OnUpdateUI.
                Game.instance.fxManager.StoreItem(transform as RectTransform, itemControl.spriteItemImage.GetComponent<SpriteRenderer>().sprite);
                _storeItemFx.gameObject.SetActive(true);
                _storeItemFx.Play();

                InventoryItem refItem = Game.instance.user.FindInventoryItemByUid(slot.Uid);

                // The high-quality event fires only above the item's minimum: with MinQuality 1, a
                // quality of 3 queues it and a quality of 1 does not.
                if (refItem != null && qts > refItem.MinQuality)
                {
                    CraftHighQualityEvent chqEvent = new CraftHighQualityEvent();

                    chqEvent.data = new Dictionary<string, object> {
                        {
                            "uid", refItem.Uid
                        },
                        {
                            "qual", qts
                        },
                        {
                            "slot", slot.Index
                        }
                    };

                    Game.instance.EnqueueFakeSequentialNetworkEvent(chqEvent);
                }

                // Quality and Uid are read above, before EndCrafting is called.
                slot.EndCrafting();
            }
        }

        void OnCollectModule()
        {
            if (slot == null)
                return;

            string uid = slot.Uid;

            LayoutWorkshop _layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();

            ViewShop viewShop = _layoutWorkshop != null ? _layoutWorkshop.ViewShop : null;
            GameModule gm = viewShop != null ? viewShop.FindGameModule(uid) : null;

            // If the module exists in the shop view, the upgrade runs on it locally. If it does
            // not fit, its footprint and a warning are shown and the slot stays done.
            if (gm != null)
            {
                if (!gm.CanUpgrade())
                {
                    gm.ShowUpgradeFootPrint();
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_upgrade_no_space"), InfoPanel.MessageType.Error);
                }
                else
                {
                    slot.EndCrafting();

                    gm.ExecuteUpgrade(slot.Index);
                    Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete);

                    // The module is looked up again by uid after the upgrade, and that lookup is
                    // what is marked selected.
                    if (GameModule.hasCurrentSelected)
                    {
                        gm = viewShop.FindGameModule(uid);
                        if (gm != null)
                        {
                            gm.selectionMode = GameModule.SelectionMode.Selected;
                        }
                    }
                }
            }
            else
            {
                // Without a shop object, UpgradeModule is sent with position and orientation 0.
                // The slot index is added only when it is not negative.
                List<object> commandData = new List<object>();
                commandData.Add("command");
                commandData.Add("UpgradeModule");
                commandData.Add("x");
                commandData.Add(0);
                commandData.Add("y");
                commandData.Add(0);
                commandData.Add("o");
                commandData.Add(0);

                if (slot.Index >= 0)
                {
                    commandData.Add("slot");
                    commandData.Add(slot.Index);
                }

                _command.Send(commandData.ToArray());

                Module m = Game.instance.user.FindModuleById(slot.Uid);
                if (m != null)
                {
                    // The local level is raised by one as a prediction of the server's result.
                    m.Level.Set(m.Level + 1);
                }

                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete);
                slot.EndCrafting();
            }
        }

        void OnCollectFusion()
        {
            if (Game.instance == null || Game.instance.user == null)
            {
                return;
            }
            // This capacity check uses StorageCapacity, while OnCollectItem reads the
            // storage_capacity modifier.
            if (Game.instance.user.InventoryCount >= Game.instance.user.StorageCapacity)
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_inventory_full"), InfoPanel.MessageType.Error);
            }
            else
            {

                // Collecting a fusion opens the fusion view for this slot and sends no command
                // from here.
                ViewFusion viewFusion = Game.instance.views.ViewCreate<ViewFusion>();
                viewFusion.fusionSlot = slot;
                viewFusion.ViewShow();
}
        }

        void OnSpeedCraft()
        {
            if (slot == null)
                return;

            // The first callback confirms the gem payment and the second cancels the craft. The
            // kind sent is "fusion" or "module" by type, and any other type is sent as "item".
            PopupUtils.PaySpeedupPopupShow(slot, null, () =>
            {
                // The price is read when the player confirms, not when the popup opens.
                long price = slot.instantGemCost;
                if ((string)slot.Type == "fusion")
                {
                    Game.instance.ServerSend("command", "FinishSlotCraft", "slot", slot.Index, "kind", "fusion", "gemsPrediction", price);
                }
                else if ((string)slot.Type == "module")
                {
                    Game.instance.ServerSend("command", "FinishSlotCraft", "slot", slot.Index, "kind", "module", "gemsPrediction", price);
                }
                else
                {
                    Game.instance.ServerSend("command", "FinishSlotCraft", "slot", slot.Index, "kind", "item", "gemsPrediction", price);
                }
                // Gems are deducted locally by the same price that was sent as gemsPrediction.
                Game.instance.user.Gems.Set(Game.instance.user.Gems - price);
                slot.FinishCrafting();

            }, () =>
            {
                if ((string)slot.Type == "fusion")
                {
                    Game.instance.ServerSend("command", "CancelSlotCraft", "slot", slot.Index, "kind", "fusion");
                    // Cancelling a fusion stops the fusion effect on the single module that has
                    // fusion slots.
                    Module fusingModule = Game.instance.user.Modules.SingleOrDefault((x) => x.Data.fusionSlots > 0);
                    ViewShop viewShop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
                    GameModule gm = viewShop != null ? viewShop.FindGameModule(fusingModule.Id) : null;

                    if (gm != null)
                    {
                        Game.instance.fxManager.ModuleStopFusion(gm, true);
                    }
                }
                else if ((string)slot.Type == "module")
                {
                    Game.instance.ServerSend("command", "CancelSlotCraft", "slot", slot.Index, "kind", "module");

                    Module currModule = Game.instance.user.FindModuleById(slot.Uid.value);
                    ViewShop viewShop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
                    GameModule gm = viewShop != null ? viewShop.FindGameModule(currModule.Id) : null;

                    if (gm != null)
                    {
                        Game.instance.fxManager.ModuleStopUpgrade(gm,true);
                    }
                }
                else
                {
                    Game.instance.ServerSend("command", "CancelSlotCraft", "slot", slot.Index, "kind", "item");
                }
                slot.CancelCrafting();
            }, true);

        }

        /// <summary>
        /// Shared by the fusion unlock, item store and module upgrade commands. Its respondEvents
        /// are read by the store response handler.
        /// </summary>
        ServerCommand _command;
        
        void OnStoreItemServerResponseEvent()
        {
            // Unsubscribing first makes the handler run once for each StoreItem send.
            _command.onServerResponseEvent -= OnStoreItemServerResponseEvent;

            LayoutWorkshop _layoutWorkshop = Game.instance.views.GetLayout<LayoutWorkshop>();

            // Worker XP effects play only if the stored slot has no Uid by the time the reply
            // arrives and the shop view exists.
            if (_storeItemSlot.Uid.value == null && _layoutWorkshop != null)
            {
                ViewShop c = _layoutWorkshop.ViewShop;
                if (c != null)
                {
                    foreach (INetworkEvent ev in _command.respondEvents)
                    {
                        var gainedEvent = ev as WorkerGainXpEvent;

                        if (gainedEvent != null)
                        {
                            string uid = gainedEvent.worker["uid"] as string;
                            WorkerAI ai = c.FindWorkerAi(uid);
                            Worker worker = Game.instance.user.FindWorkerByUid(uid);

                            long gain = gainedEvent.gained;
                            // Worker XP already includes the gain, so the starting value is found
                            // by subtracting it: Xp 500 with 40 gained gives 460, and the effect
                            // animates from 460 by 40.
                            long newXp = worker.Xp.value - gain;

                            if (ai != null)
                            {
                                Game.instance.fxManager.AiGainXpFromBaseUiCam(transform, ai, newXp, gain);
                            }
                        }
                    }
                }
            }
        }
    }

}
