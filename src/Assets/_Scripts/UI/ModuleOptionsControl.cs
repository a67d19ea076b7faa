/*
 * Drives the options panel shown for the selected game module: it fills in the level, name, icon
 * and stat text, and decides which action buttons are visible for the module's speciality and
 * state. Assigning data hooks the panel to the module. For resource modules it also subscribes to
 * the matching resource and bin, so that their changes, along with modifier and module-upgrade
 * changes, trigger UpdateUI. OnUpdateUI first sets a default visibility for every widget, then
 * lets the speciality switch and the state checks override it. Update animates the resource
 * collect bar each frame. The click handlers open views or confirm popups, or send commands
 * through Game.instance.ServerSend.
 */
using System;
using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

using TMPro;

using Bellanor;

namespace Bellanor
{
    public class ModuleOptionsControl : ObjectControl
    {
        public TextMeshProUGUI      levelTxt;
        public TextMeshProUGUI      nameTxt;
        public TextMeshProUGUI      disciplineTxt;
        public TextMeshProUGUI      refillGemsTxt;
        public Image                iconImg;
        public Image                shieldImage;
        public ButtonController     moveBtn;
        public ButtonController     flipBtn;
        public ButtonController     refillBtn;
        public ButtonControllerCurrencyConfirm refillConfirm;
        public ButtonController     storeBtn;
        public ButtonController     exitBtn;
        public ButtonController     upgradeBtn;
        public CraftingSlotControl  upgradeSlot;
        public CraftingSlotControl[]  fusionSlots;
        public ButtonController     collectBtn;
        public ImageLoader collectImg;
        public Slider collectProgress;

        public Material boostedFont;
        public Material unboostedFont;
        public Material collectUnboostedFont;
        public Material redFont;

        /// <summary>
        /// Resource and bin whose onChanges events this panel is subscribed to; both are set only
        /// while the displayed module has the Resource speciality and are cleared when data
        /// changes.
        /// </summary>
        private Resource _resource;
        private Bin _bin;
        
        
        /// <summary>
        /// Null when data is null or is not a GameModule; OnUpdateUI checks for null before using
        /// it.
        /// </summary>
        public GameModule gameModule { get { return data as GameModule; } }
        
        public override System.Object data
        {
            get
            {
                return base.data;
            }
            set
            {
                // Unsubscribing must happen before base.data is replaced, because gameModule still
                // reads the old module here; otherwise the old resource and bin would keep calling
                // OnResourceChange.
                if (base.data != null)
                {
                    if (gameModule.module.speciality.speciality == ModuleSpecialityData.Speciality.Resource)
                    {
                        if (_bin != null)
                        {
                            _bin.callbackContext.onChanges -= OnResourceChange;
                            _bin = null;
                        }

                        if (_resource != null)
                        {
                            _resource.callbackContext.onChanges -= OnResourceChange;
                            _resource = null;
                        }
                    }
                }

                if (value!=null)
                {
                    var newGameModule = value as GameModule;
					if (newGameModule.module.speciality.speciality == ModuleSpecialityData.Speciality.Resource)
                    {
					    _resource = Game.instance.user.FindResourceByUid (newGameModule.module.speciality.specialityUid);
					    if (_resource != null) {
						    _resource.callbackContext.onChanges += OnResourceChange;
					    }

					    // The bin is the resource bin whose Id equals this module's Id;
					    // SingleOrDefault yields null when none matches.
					    _bin = _resource != null ? _resource.Bins.SingleOrDefault (x => x.Id == newGameModule.module.Id) : null;
					    if (_bin != null) {
						    _bin.callbackContext.onChanges += OnResourceChange;
					    }
				    }
                }

                // Slots are cleared when data is null and otherwise bound to the user's current
                // module upgrade and fusion slots, so OnDestroy's data = null also releases them.
                upgradeSlot.data = value==null ? value : Game.instance.user.ModuleUpgrade;

                // Fusion slots are paired with fusionSlots by index, one per entry in the user's
                // Fusions list.
                for (int i = 0; i < Game.instance.user.Fusions.Count; ++i)
                {
                    fusionSlots[i].data = value == null ? value : Game.instance.user.Fusions[i];
                }

                // Setting base.data last means subscriptions and slot data are already in place
                // when the base class reacts to the new value.
                base.data = value;
            }
        }

        protected override void Start()
        {
            base.Start();
            
            // Prepare buttons
            moveBtn.text = Game.instance.text.GetText("move", true, true);
            moveBtn.onClick.AddListener(OnMove);

            flipBtn.text = Game.instance.text.GetText("flip", true, true);
            flipBtn.onClick.AddListener(OnFlip);

            upgradeBtn.text = Game.instance.text.GetText("upgrade", true, true);
            upgradeBtn.onClick.AddListener(OnUpgrade);

            storeBtn.text = Game.instance.text.GetText("store", true, true);
            storeBtn.onClick.AddListener(OnStore);
                    
            exitBtn.text = Game.instance.text.GetText("cancel", true, true);
            exitBtn.onClick.AddListener(OnExit);

            refillBtn.text = Game.instance.text.GetText("refill", true, true);
            refillBtn.onClick.AddListener(OnRefill);
            
            collectBtn.onClick.AddListener(OnCollect);

            // These two subscriptions last for the control's lifetime and are removed in
            // OnDestroy, unlike the per-module resource and bin subscriptions handled in the data
            // setter.
            Game.instance.user.Modifier.onChange += onModifierChange;
            Game.instance.user.ModuleUpgrade.callbackContext.onChanges += OnModuleUpdateChange;
        }

        protected override void OnDestroy ()
        {
	        base.OnDestroy ();
			
	        moveBtn.onClick.RemoveListener(OnMove);
	        flipBtn.onClick.RemoveListener(OnFlip);
	        upgradeBtn.onClick.RemoveListener(OnUpgrade);
	        storeBtn.onClick.RemoveListener(OnStore);
	        exitBtn.onClick.RemoveListener(OnExit);
	        refillBtn.onClick.RemoveListener(OnRefill);
	        
	        collectBtn.onClick.RemoveListener(OnCollect);
	        
	        // Goes through the data setter, so the resource and bin handlers are unsubscribed and
	        // the upgrade and fusion slots are cleared.
	        data = null;

	        Game.instance.user.Modifier.onChange -= onModifierChange;
	        Game.instance.user.ModuleUpgrade.callbackContext.onChanges -= OnModuleUpdateChange;
        }

        void OnModuleUpdateChange (object sender, CallbackArgs e)
        {
	        UpdateUI();
        }

        // Update
        protected override void OnUpdateUI()
        {
	        // Every branch below starts from the defaults set here; each speciality case only
	        // hides widgets or overrides text, sprite and font.
	        if (gameModule != null)
	        {
		        levelTxt.text = gameModule.module.Level.ToString();
		        nameTxt.text = gameModule.module.Data.name;
		        
		        // The non-empty check stops a module with an empty Id from matching an empty
		        // upgrade Uid when nothing is being upgraded.
		        bool isUpgrading = Game.instance.user.ModuleUpgrade.Uid == gameModule.module.Id && !string.IsNullOrEmpty(gameModule.module.Id);
                // Upgrading is offered only while this module is not the one already in the
                // upgrade slot; the same rule gates storing below.
                bool isUpgrade = Game.instance.user.CanUpgradeModule() && Game.instance.user.ModuleUpgrade.Uid != gameModule.module.Id;

		        bool isStorable = Game.instance.user.CanPutModuleInLimbo() && Game.instance.user.ModuleUpgrade.Uid!=gameModule.module.Id;
		        
		        levelTxt.gameObject.SetActive(true);
		        shieldImage.gameObject.SetActive(true);
		        
		        flipBtn.gameObject.SetActive(true);

		        upgradeSlot.gameObject.SetActive(isUpgrading);

		        upgradeBtn.gameObject.SetActive(isUpgrade);

		        storeBtn.gameObject.SetActive(isStorable);
		        
		        iconImg.gameObject.SetActive(true);
		        
		        collectBtn.gameObject.SetActive(false);
		        disciplineTxt.gameObject.SetActive(true);
		        // Fonts are reset every refresh so that a red or boosted material from an earlier
		        // state does not stay after the value changes.
		        disciplineTxt.fontSharedMaterial = this.unboostedFont;
		        collectBtn.textMaterial = this.collectUnboostedFont;
		        collectProgress.gameObject.SetActive(false);
		        refillBtn.gameObject.SetActive(false);

		        foreach (var slot in fusionSlots) {
			        slot.gameObject.SetActive (false);
		        }

		        switch(gameModule.module.speciality.speciality)
		        {
		        case ModuleSpecialityData.Speciality.Discipline:
			        iconImg.sprite = Game.instance.assets.GetTexture(gameModule.module.speciality.specialityUid);
			        // Nothing is written to disciplineTxt unless the modifier dictionary has an
			        // entry for this speciality uid.
			        if (Game.instance.user.Modifier.value.ContainsKey(gameModule.module.speciality.specialityUid))
			        {
				        long value = (long)Game.instance.user.Modifier.value[gameModule.module.speciality.specialityUid];
				        // The capacity is read from a companion key, the speciality uid plus
				        // "_capacity".
				        long capacity = (long)Game.instance.user.Modifier.value[gameModule.module.speciality.specialityUid + "_capacity"];
				        
				        disciplineTxt.text = value.ToString();
				        // Mastery shows only its value; every other discipline shows "value /
				        // capacity", e.g. "12 / 20".
				        if (gameModule.module.speciality.specialityUid != "mastery")
				        {
					        disciplineTxt.text = string.Format("{0} / {1}", disciplineTxt.text, capacity);
				        }
				        
                        disciplineTxt.fontSharedMaterial = gameModule.module.IsBoosted ? boostedFont : unboostedFont;

				        // Being over capacity overrides the boosted or unboosted font chosen just
				        // above, so the red font wins.
				        if (value > capacity)
				        {
					        disciplineTxt.fontSharedMaterial = redFont;
				        }
			        }
			        break;
		        case ModuleSpecialityData.Speciality.EnergyBonus:
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_energy");
			        disciplineTxt.text = string.Format("+{0}", gameModule.module.Data.energyBonus);
			        break;
		        case ModuleSpecialityData.Speciality.Appeal:
			        levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			        iconImg.gameObject.SetActive(false);
			        disciplineTxt.gameObject.SetActive(false);
			        break;
		        case ModuleSpecialityData.Speciality.Resource:
			        iconImg.gameObject.SetActive(false);
			        collectImg.LoadAsync(gameModule.module.speciality.specialityUid);
			        
			        collectProgress.gameObject.SetActive(true);
			        
			        // Without both the resource and this module's bin, the collect button and
			        // refill button stay hidden and only the progress bar is shown.
			        if (_resource != null && _bin != null) {
				        // The refill amount is the free room in the resource's storage, e.g.
				        // Storage 500 and Stored 320 give 180.
				        long amount = _resource.Storage - _resource.Stored;
				        refillGemsTxt.text = Utils.FormatNumber (_resource.GemCost (amount), ',');
				        // Refill is offered only when there is room left and the user is at least
				        // level 3.
				        refillBtn.gameObject.SetActive(amount > 0 && Game.instance.user.Level >= 3);
				        disciplineTxt.text = string.Empty;
				        collectBtn.gameObject.SetActive(true);
				        
				        // The collect label reads "quantity / capacity", turning red below when
				        // the bin holds more than the module's capacity.
				        collectBtn.text = string.Format("{0} / {1}", _bin.Quantity, gameModule.module.Data.capacity);
				        
				        if (_bin.Quantity > gameModule.module.Data.capacity) {
					        collectBtn.textMaterial = redFont;
				        }
			        }
			        
			        break;
		        case ModuleSpecialityData.Speciality.Storage:
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_chest");
			        disciplineTxt.text = gameModule.module.Data.storage.ToString();
			        break;
		        case ModuleSpecialityData.Speciality.EnergyCapacity:
			        storeBtn.gameObject.SetActive(false);
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_energy");
			        disciplineTxt.text = gameModule.module.Data.energyCapacity.ToString();
			        break;
		        case ModuleSpecialityData.Speciality.Fusion:
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_fusion");
			        disciplineTxt.text = gameModule.module.Data.fusionMax.ToString();
			        
			        // Slot visibility: walking fusionSlots in order, occupied slots (non-null
			        // Type) are always shown and counted. Empty unlocked slots are shown and
			        // counted until the first locked one, which is shown only if extraSlots is at
			        // least the count so far. After that, empty slots stay hidden. Example:
			        // occupied, empty, locked, empty with extraSlots 2 shows the first three. When
			        // this module is in the upgrade slot, the loop is skipped and all stay hidden.
			        bool isFusing = false;
			        bool hasSeenLocked = false;
			        int fusionCount = 0;
			        if (Game.instance.user.ModuleUpgrade.Uid != gameModule.module.Id) {
				        foreach (CraftingSlotControl slot in fusionSlots) {
					        slot.isFusion = true;
					        // Relies on the data setter having filled every slot's data with a
					        // Slot.
					        Slot slotData = slot.data as Slot;
					        if (slotData.Type.value != null) {
						        slot.gameObject.SetActive (true);
						        isFusing = true;
						        fusionCount++;
					        } else if (!hasSeenLocked) {
						        if (slotData.Locked) {
							        hasSeenLocked = true;
							        slot.gameObject.SetActive (gameModule.module.Data.extraSlots >= fusionCount);
						        }
						        else {
							        fusionCount++;
							        slot.gameObject.SetActive (true);
						        }
					        }
				        }
			        }

			        // While any slot is fusing, storing and upgrading are both hidden.
			        storeBtn.gameObject.SetActive (!isFusing && isStorable);
			        upgradeBtn.gameObject.SetActive (!isFusing && isUpgrade);
			        break;
		        case ModuleSpecialityData.Speciality.CraftMultiplier:
                    levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			        
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_crafting");
			        // The multiplier is a fraction shown as a rounded percent, e.g. 0.15 becomes
			        // "+15%".
			        disciplineTxt.text = string.Format("+{0}%", Mathf.RoundToInt(gameModule.module.Data.craftMultiplier*100.0f));

		            break;
		        case ModuleSpecialityData.Speciality.QuestMultiplier:
			        levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			            
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_adventure");
			        disciplineTxt.text = string.Format("+{0}%", Mathf.RoundToInt(gameModule.module.Data.questMultiplier*100.0f));
			        
			        break;
		        case ModuleSpecialityData.Speciality.FusionMultiplier:
			        levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			            
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_fusion");
			        disciplineTxt.text = string.Format("+{0}%", Mathf.RoundToInt(gameModule.module.Data.fusetimeMultiplier*100.0f));
			        
			        break;
		        case ModuleSpecialityData.Speciality.FusionSuccessMultiplier:
			        levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			            
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_fusion");
			        disciplineTxt.text = string.Format("+{0}%", Mathf.RoundToInt(gameModule.module.Data.fusesuccessMultiplier*100.0f));
			            
			        break;
		        case ModuleSpecialityData.Speciality.HealMultiplier:
			        levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			        
			        iconImg.sprite = Game.instance.assets.GetTexture("icon_heal_all");
			        disciplineTxt.text = string.Format("+{0}%", Mathf.RoundToInt(gameModule.module.Data.healMultiplier*100.0f));
			        
			        break;
		        case ModuleSpecialityData.Speciality.MasteryMultiplier:
			        levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			            
			        iconImg.sprite = Game.instance.assets.GetTexture("mastery");
			        disciplineTxt.text = string.Format("+{0}%", Mathf.RoundToInt(gameModule.module.Data.masteryMultiplier*100.0f));
			            
			        break;
		        }
		        
		        // The state checks run after the switch so they override anything a speciality
		        // case turned back on.
		        if(gameModule.state==GameModule.State.PurchasePreview)
		        {
			        levelTxt.gameObject.SetActive(false);
			        shieldImage.gameObject.SetActive(false);
			        upgradeBtn.gameObject.SetActive(false);
			        storeBtn.gameObject.SetActive(false);
			        collectProgress.gameObject.SetActive(false);
		        }
		        
		        if(gameModule.state==GameModule.State.NewLimbo)
		        {
                    upgradeBtn.gameObject.SetActive(false);
			        storeBtn.gameObject.SetActive(false);
			        collectProgress.gameObject.SetActive(false);
		        }
	        }
        }

        void Update()
        {
	        // The bar is only driven while visible, which OnUpdateUI allows for Resource modules
	        // only and not in preview or new-limbo states.
	        if (collectProgress.gameObject.activeInHierarchy) {
		        if (_bin != null) {
			        TimeSpan t = _bin.LocalNextAt.Get() - DateTime.Now;
			        double ms = t.TotalMilliseconds;
			        // The fill is the elapsed share of the bin's Begin–End span, which the code
			        // treats as milliseconds: with a span of 60000 and 15000 ms left, the bar is
			        // at 0.75.
			        double percent = 1.0 - (ms / (_bin.End.value - _bin.Begin.value));
			        collectProgress.value = (float)percent;
		        }
	        }
        }

		#region Event handlers
		/// <summary>
		/// Move Button hit
		/// </summary>
		public void OnMove()
        {
            // Toggles between Move and Still; isClickMove is set only when entering Move.
            if (gameModule.moveMode == GameModule.MoveMode.Move)
            {
                gameModule.moveMode = GameModule.MoveMode.Still;
            }
            else
            {
                gameModule.moveMode = GameModule.MoveMode.Move;
                gameModule.isClickMove = true;
            }
        }

        /// <summary>
        /// Rotate one angle option.
        /// </summary>
        public void OnFlip()
        {
            gameModule.OnFlipClick();
        }

        /// <summary>
        /// Upgrade.
        /// </summary>
        public void OnUpgrade()
        {
            ViewDetail vDetails = Game.instance.views.ViewCreate<ViewDetail>();
            vDetails.ignoreUnselect = true;
            vDetails.module = gameModule.module;
            vDetails.ViewShow();
        }

        public void OnRefill()
        {
            if (_resource != null) {
                // Amount and cost are computed at click time and captured by the confirm delegate,
                // so the server receives the same gemsPrediction the user confirmed.
                long amount = _resource.Storage - _resource.Stored;
                long gemsCost = _resource.GemCost(amount);
                refillConfirm.Activate (ButtonControllerCurrencyConfirm.Type.Gems, gemsCost, delegate {
                    // Hides the refill button as soon as the command is sent; the next UpdateUI
                    // decides whether it comes back.
                    refillBtn.gameObject.SetActive (false);
                    Game.instance.ServerSend (new object[] {
                        "command", "RefillResource",
                        "resource", _resource.Uid,
                        "amount", amount,
                        "gemsPrediction", gemsCost
                    });
                });
            }
        }

        public void OnCollect()
        {
            if (_resource != null) {
                Game.instance.ServerSend(new object[] {
                    "command", "StoreResource",
                    "resource", _resource.Uid,
                    "moduleId", gameModule.module.Id,
                    "amount", _bin.Quantity.value
                });
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ResourceCollect, _resource.Uid, eSoundId.eSFX_GenericItemSelect);
            }
        }

        public void OnStore()
        {
            // A Storage module may not be stored when the inventory would then exceed capacity,
            // e.g. capacity 100, module storage 20 and 85 items gives 85 > 80, so an error is
            // shown.
            if (
                gameModule.module.speciality.speciality == ModuleSpecialityData.Speciality.Storage &&
                Game.instance.user.InventoryCount > Game.instance.user.StorageCapacity - gameModule.module.Data.storage
            ) {
                Game.instance.infoPanel.PushMessage (Game.instance.text.GetText("error_module_storage"), InfoPanel.MessageType.Error);
            }
            else {
                string message = string.Format(
                    "{0}\n{1}",
                    Game.instance.text.GetText("place_module_in_limbo_confirmation1"),
                    string.Format(Game.instance.text.GetText("place_module_in_limbo_confirmation2"), gameModule.module.Data.name)
                );

                // Captured in a local so the confirm callback acts on the module selected when the
                // popup opened, even if data changes before the user confirms.
                GameModule gm = gameModule;
                PopupUtils.ConfirmPopupShow(
                    Game.instance.text.GetText("place_module_in_limbo_top"),
                    message,
                    Game.instance.text.GetText("place_module_in_limbo"),
                    string.Empty,
                    delegate {
                        gm.OnLimboClick ();
                        Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericItemRelease);
                    }
                );
            }
        }

        /// <summary>
        /// Exit ourselves.
        /// </summary>
        public void OnExit()
        {
            // isNewModule is true only for a module in the Normal state; the modules view is
            // reopened for any other state when the user can buy modules.
            bool isNewModule = gameModule != null && gameModule.state == GameModule.State.Normal;
            GameModule.UnselectCurrent(isNewModule);

            if (Game.instance.user.CanBuyModules() && !isNewModule)
            {
                Game.instance.views.ViewCreate<ViewModules>().ViewShow();
            }
        }
        #endregion
        
        //------------------------------------------------
        // onModifierChange
        //------------------------------------------------
        private void onModifierChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }
        //------------------------------------------------
        // OnResourceChange
        //------------------------------------------------
        private void OnResourceChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }
    }
}
