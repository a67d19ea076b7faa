/*
 * Shows the detail card for one module and lets the player buy it, upgrade it or speed up its
 * upgrade with gold or gems. The inherited data may be a placed Module or a catalog ModuleData
 * entry, and the module and moduleData properties pick the branch. OnUpdateUI fills names, images,
 * level-range art, stats, next-level deltas and upgrade time, and sets up both buttons; a boost
 * change runs it again. The gold button goes to OnModuleGold, which uses the user's single
 * module-upgrade slot or deploys a new module. The gems button goes through OnModuleGems and a
 * confirm step to BuyWithGems, which reads _upgradingSlot; that field is only set by OnUpdateUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace Bellanor
{
	public class DetailModuleControl : ObjectControl
	{
		public TMPro.TextMeshProUGUI moduleNameTxt;
		public TMPro.TextMeshProUGUI moduleClassTxt;
		public TMPro.TextMeshProUGUI moduleLevel;
		public ButtonController exitButton;
		public Image moduleImage;
		public Image moduleBinImage;
		public ImageLoader moduleSpeciality;
		public RectTransform contextPanel;
		public TMPro.TextMeshProUGUI contextTitle;
		public TMPro.TextMeshProUGUI contextText;
		public Image contextArrow;
		public TMPro.TextMeshProUGUI contextNextText;
		public RectTransform contextPanel2;
		public TMPro.TextMeshProUGUI contextTitle2;
		public TMPro.TextMeshProUGUI contextText2;
		public Image contextArrow2;
		public TMPro.TextMeshProUGUI contextNextText2;

		public RectTransform timePanel;
		public TMPro.TextMeshProUGUI timeTitle;
		public TMPro.TextMeshProUGUI timeText;

		public TMPro.TextMeshProUGUI sizeTitleText;
		public TMPro.TextMeshProUGUI currentSizeText;
		public TMPro.TextMeshProUGUI nextLevelSizeText;

		public TilesDisplayControl tilesControl;

		public TMPro.TextMeshProUGUI level1to5Text;
		public Image level1to5Image;
		public TMPro.TextMeshProUGUI level6to10Text;
		public Image level6to10Image;
		public TMPro.TextMeshProUGUI level11to15Text;
		public Image level11to15Image;

		public ButtonController goldButton;
		public ButtonController gemsButton;
		public GameObject gemsIcon;

		public Material boostedMat;
		public Material unboostedMat;

		public Material desaturate;
		/// <summary>
		/// Per-panel copy of the desaturate material, created lazily by OnUpdateUI so every
		/// greyed-out level image shares one instance. OnDestroy drops the reference.
		/// </summary>
		private Material _desaturate = null;

		public ViewDetail view { get; set; }

		/// <summary>
		/// Slot whose Uid equals this module's Id, found in OnUpdateUI. Null means no upgrade of
		/// this module is crafting, which makes BuyWithGems choose an instant upgrade over a
		/// speedup.
		/// </summary>
		private Slot _upgradingSlot = null;
		/// <summary>
		/// Created in Start and used to send the CraftUpgradeModule and FinishSlotCraft commands.
		/// </summary>
		private ServerCommand _command = null;

		public ButtonControllerCurrencyConfirm confirmControl;

		/// <summary>
		/// Non-null only for a placed module. A catalog ModuleData gives null here and routes the
		/// handlers to the purchase paths.
		/// </summary>
		private Module module
		{
			get
			{
				if (data is Module)
				{
					return data as Module;
				}
				return null;
			}
		}

		/// <summary>
		/// Gives the static level data in both cases: the Data of a placed Module, or the
		/// ModuleData itself. When neither applies, OnUpdateUI shows nothing.
		/// </summary>
		private ModuleData moduleData
		{
			get
			{
				if (data is Module)
				{
					return (data as Module).Data;
				}
				if (data is ModuleData)
				{
					return data as ModuleData;
				}
				return null;
			}
		}

		protected override void Start()
		{
			base.Start();
			_command = new ServerCommand();
			goldButton.onClick.AddListener(OnModuleGold);
			gemsButton.onClick.AddListener(OnModuleGems);
			exitButton.onClick.AddListener(OnExit);

			// Refreshes the card when boosts change, since the upgrade cost and button material
			// depend on the boost.upgrade modifier. OnDestroy removes the same handler.
			Game.instance.user.City.boosts.onChange += OnBoostChange;
			
			Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			_desaturate = null;
			goldButton.onClick.RemoveListener(OnModuleGold);
			gemsButton.onClick.RemoveListener(OnModuleGems);
			exitButton.onClick.RemoveListener(OnExit);

			Game.instance.user.City.boosts.onChange -= OnBoostChange;

			// When the panel is destroyed, its view is flagged first and then closed, so
			// destroying the panel also closes its view.
			if (view != null)
			{
				view.hasBeenDestroyed = true;

				view.ViewClose();
			}
		}

		public MissingDisciplinePopupControl missingDisciplinePopupPrefab;

		private void OnBoostChange(object sender, CallbackArg e)
		{
			OnUpdateUI();
		}

		protected override void OnUpdateUI()
		{
			if (_desaturate == null)
			{
				_desaturate = Instantiate(desaturate);
			}

			if (moduleData != null)
			{
				timePanel.gameObject.SetActive(false);
				goldButton.gameObject.SetActive(false);
				gemsButton.gameObject.SetActive(false);

				// The speciality decides the class label, the image kind, which context rows show
				// and how the next-level deltas are written.
				ModuleSpecialityData specialityData = Game.instance.data.FindModuleSpeciality(moduleData);
				// The title comes from the family's level-1 entry, so every level of a family
				// shows the same name.
				moduleNameTxt.text = Utils.FormatTitle(Game.instance.data.FindModule(moduleData.family, 1).name);
				string textString = null;
				// Maps each speciality to a text key for the class label. A speciality missing
				// from this switch leaves the key null.
				switch (specialityData.speciality)
				{
					case ModuleSpecialityData.Speciality.Discipline: textString = "modules"; break;
					case ModuleSpecialityData.Speciality.Storage: textString = "storage"; break;
					case ModuleSpecialityData.Speciality.Appeal: textString = "furnitures"; break;
					case ModuleSpecialityData.Speciality.EnergyBonus: textString = "racks"; break;
					case ModuleSpecialityData.Speciality.EnergyCapacity: textString = "furnitures"; break;
					case ModuleSpecialityData.Speciality.Fusion: textString = "module_special"; break;
					case ModuleSpecialityData.Speciality.Resource: textString = "resources"; break;
				}
				moduleClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText(textString));

				// Resource modules show their art in the bin image slot; every other speciality
				// uses the regular module image.
				if (specialityData.speciality != ModuleSpecialityData.Speciality.Resource)
				{
					moduleImage.gameObject.SetActive(true);
					moduleBinImage.gameObject.SetActive(false);
					moduleImage.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, moduleData.level));
				}
				else
				{
					moduleImage.gameObject.SetActive(false);
					moduleBinImage.gameObject.SetActive(true);
					moduleBinImage.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, moduleData.level));
				}
				moduleLevel.text = moduleData.level.ToString();

				level1to5Text.text = Game.instance.text.GetText("module_card_level1to5");
				level1to5Image.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, 1));
				// Only the range holding the current level keeps its default material. For
				// example, at level 7 the 1–5 and 11–15 images get the desaturated copy and the
				// 6–10 image gets null.
				level1to5Image.material = (moduleData.level >= 1 && moduleData.level <= 5) ? null : _desaturate;
				level6to10Text.text = Game.instance.text.GetText("module_card_level6to10");
				level6to10Image.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, 6));
				level6to10Image.material = (moduleData.level >= 6 && moduleData.level <= 10) ? null : _desaturate;
				level11to15Text.text = Game.instance.text.GetText("module_card_level11to15");
				level11to15Image.GetComponent<ImageLoader>().LoadAsync(Module.GetAssetName(moduleData.family, 11));
				level11to15Image.material = (moduleData.level >= 11 && moduleData.level <= 15) ? null : _desaturate;

				timeTitle.text = Game.instance.text.GetText("module_card_time_to_upgrade");

				currentSizeText.text = Game.instance.text.GetText("module_card_current_size");
				nextLevelSizeText.text = Game.instance.text.GetText("module_card_next_size");
				contextPanel.gameObject.SetActive(true);
				contextPanel2.gameObject.SetActive(false);

				// Hidden for catalog entries. The texts below are still written but stay
				// invisible.
				timePanel.gameObject.SetActive(module != null);

				// The maximum level is the number of entries in the family's list. With 15
				// entries, a level-14 module shows the time for level 15, and a level-15 module
				// falls to the "maxed" branch.
				long maxLevel = Game.instance.data.Modules[moduleData.family].Count;
				if (module != null && (module.Level + 1) <= maxLevel)
				{
					gemsButton.title = Game.instance.text.GetText("speed_up_module");
					goldButton.title = Game.instance.text.GetText("upgrade");

					timePanel.gameObject.SetActive(true);

					ModuleData data = Game.instance.data.FindModule(module.Data.family, module.Level + 1);
					// time is treated as seconds: a value of 90 becomes 90000 ms and a 1:30 span.
					long costTime = Convert.ToInt64(data.time * 1000);
					TimeSpan span = TimeSpan.FromMilliseconds(costTime);
					timeText.text = Utils.FormatTimeSpan(span, true);
				}
				else
				{
					// A catalog entry at level 1 shows purchase titles on both buttons. At or
					// above the maximum level the titles are blank.
					if (moduleData.level == 1)
					{
						gemsButton.title = Game.instance.text.GetText("purchase");
						goldButton.title = Game.instance.text.GetText("purchase");
					}
					else
					{
						gemsButton.title = moduleData.level >= maxLevel ? string.Empty : Game.instance.text.GetText("speed_up_module");
						goldButton.title = moduleData.level >= maxLevel ? string.Empty : Game.instance.text.GetText("upgrade");
					}

					timeText.text = Game.instance.text.GetText("maxed");
				}

				// Appeal modules fill no context row, so the context labels keep their previous
				// text for them.
				if (specialityData.speciality != ModuleSpecialityData.Speciality.Appeal)
				{
					switch (specialityData.speciality)
					{
						case ModuleSpecialityData.Speciality.Discipline:
							moduleSpeciality.LoadAsync(specialityData.specialityUid);
							contextTitle.text = Game.instance.text.GetText("module_card_discipline");
							contextText.text = Utils.FormatNumber(moduleData.DisciplineQuantity, ',');
							sizeTitleText.text = Game.instance.text.GetText("module_card_size");
							break;
						case ModuleSpecialityData.Speciality.Resource:
							moduleSpeciality.LoadAsync(specialityData.specialityUid);
							contextTitle.text = Game.instance.text.GetText("module_card_resource");
							contextText.text = moduleData.capacity.ToString();
							contextPanel2.gameObject.SetActive(true);
							contextTitle2.text = Game.instance.text.GetText("module_card_resource2");
							contextText2.text = moduleData.resStorage.ToString();
							break;
						case ModuleSpecialityData.Speciality.EnergyCapacity:
							moduleSpeciality.LoadAsync("icon_energy");
							contextTitle.text = Game.instance.text.GetText("module_card_energy_capacity");
							contextText.text = moduleData.energyCapacity.ToString();
							break;
						case ModuleSpecialityData.Speciality.Fusion:
							moduleSpeciality.LoadAsync("icon_fusion");
							contextTitle.text = Game.instance.text.GetText("module_card_fusion_slots");
							contextText.text = moduleData.fusionSlots.ToString();
							contextPanel2.gameObject.SetActive(true);
							contextTitle2.text = Game.instance.text.GetText("module_card_fusion_level");
							contextText2.text = moduleData.fusionMax.ToString();
							break;
						case ModuleSpecialityData.Speciality.EnergyBonus:
							moduleSpeciality.LoadAsync("itemtype_" + moduleData.energyItemtype);
							contextTitle.text = Game.instance.text.GetText("module_card_energy_bonus");
							contextText.text = moduleData.energyBonus.ToString();
							break;
						case ModuleSpecialityData.Speciality.Storage:
							moduleSpeciality.LoadAsync("icon_chest");
							contextTitle.text = Game.instance.text.GetText("module_card_storage");
							contextText.text = moduleData.storage.ToString();
							break;
					}
				}

				tilesControl.currentSize = new Vector2i((int)moduleData.width, (int)moduleData.height);

				if (module != null)
				{
					// SingleOrDefault throws if more than one slot carries this module's Id.
					_upgradingSlot = Game.instance.user.Slots.SingleOrDefault(x => (string)x.Uid == module.Id);
					List<ModuleData> modules = Game.instance.data.Modules[module.Family];

					// The family list is indexed so that index Level holds the entry used as the
					// next level. For example, a level-3 module reads index 3, the fourth entry.
					// showUpgrade is false at the last level.
					bool showUpgrade = module.Level < modules.Count;
					if (showUpgrade)
					{
						goldButton.gameObject.SetActive(true);
						gemsButton.gameObject.SetActive(true);

						if (Game.instance.user.ForceCanUpgradeModule == (string)module.Data.uid)
						{
							gemsButton.gameObject.name = "UpgradeWoodBinButton";
						}

						// From here specialityData describes the next level, and the delta switch
						// below uses it.
						ModuleData nextData = modules[(int)(long)module.Level];
						specialityData = Game.instance.data.FindModuleSpeciality(nextData);
						
						// The boost is a fractional reduction. A next-level costGold of 1000 with
						// a 0.2 boost gives floor(800) = 800 gold, shown in the boosted font
						// material.
						float costReductionBonus = Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]);

						if(costReductionBonus > 0)
						{
							goldButton.buttonText.fontSharedMaterial = boostedMat;
						}
						else
						{
							goldButton.buttonText.fontSharedMaterial = unboostedMat;
						}

						long upgradeCostGold = Convert.ToInt64(Mathf.Floor((nextData.costGold) * (1 - costReductionBonus)));

						goldButton.text = Utils.abreviateNumber(upgradeCostGold);

						gemsButton.text = Utils.FormatNumber(Module.GetUpgradeGemCost(nextData), ',');

						tilesControl.nextSize = new Vector2i((int)nextData.width, (int)nextData.height);

						// Each row reads "new (+difference)". For example, storage going from 40
						// to 60 shows "60 (+20)". The fusion slot row drops the difference when
						// the slot count does not grow.
						switch (specialityData.speciality)
						{
							case ModuleSpecialityData.Speciality.Discipline:
								contextNextText.text = string.Format("{0} (+{1})", nextData.DisciplineQuantity, nextData.DisciplineQuantity - moduleData.DisciplineQuantity);
								break;
							case ModuleSpecialityData.Speciality.Resource:
								contextNextText.text = string.Format("{0} (+{1})", nextData.capacity, nextData.capacity - moduleData.capacity);
								contextNextText2.text = string.Format("{0} (+{1})", nextData.resStorage, nextData.resStorage - moduleData.resStorage);
								break;
							case ModuleSpecialityData.Speciality.EnergyCapacity:
								contextNextText.text = string.Format("{0} (+{1})", nextData.energyCapacity, nextData.energyCapacity - moduleData.energyCapacity);
								break;
							case ModuleSpecialityData.Speciality.EnergyBonus:
								contextNextText.text = string.Format("{0} (+{1})", nextData.energyBonus, nextData.energyBonus - moduleData.energyBonus);
								break;
							case ModuleSpecialityData.Speciality.Fusion:
								long slotincrease = nextData.fusionSlots - moduleData.fusionSlots;
								if (slotincrease > 0)
								{
									contextNextText.text = string.Format("{0} (+{1})", nextData.fusionSlots, nextData.fusionSlots - moduleData.fusionSlots);
								}
								else
								{									
									contextNextText.text = string.Format("{0}", nextData.fusionSlots);
								}
								contextNextText2.text = string.Format("{0} (+{1})", nextData.fusionMax, nextData.fusionMax - moduleData.fusionMax);
								break;
							case ModuleSpecialityData.Speciality.Storage:
								contextNextText.text = string.Format("{0} (+{1})", nextData.storage, nextData.storage - moduleData.storage);
								break;
						}

						// Both buttons need showUpgrade, no upgrade of this module in progress,
						// and either the player level or a package-only module. Only the gold
						// button also needs enough gold for the reduced cost.
						goldButton.interactable = ((showUpgrade) && (_upgradingSlot == null) && ((nextData.levelRequirement <= Game.instance.user.Level) || Module.ModuleIsPackageOnly(nextData)) && !(Game.instance.user.Gold < upgradeCostGold));
						gemsButton.interactable = ((showUpgrade) && (_upgradingSlot == null) && ((nextData.levelRequirement <= Game.instance.user.Level) || Module.ModuleIsPackageOnly(nextData)));
					}
					else
					{
						contextNextText.text = string.Empty;
						contextNextText2.text = string.Empty;
					}
				}
				else
				{
					// Appeal entries in the catalog offer only a gem price. Other entries show
					// both prices, and gold is enabled only if the player can afford costGold.
					if (specialityData.speciality == ModuleSpecialityData.Speciality.Appeal)
					{
						gemsButton.gameObject.SetActive(true);
						gemsButton.text = Utils.FormatNumber(Module.GetPurchaseGemCost(moduleData), ',');
					}
					else
					{
						goldButton.gameObject.SetActive(true);
						gemsButton.gameObject.SetActive(true);
						goldButton.text = Utils.FormatNumber(moduleData.costGold, ',');
						gemsButton.text = Utils.FormatNumber(Module.GetPurchaseGemCost(moduleData), ',');
						goldButton.interactable = Game.instance.user.Gold >= moduleData.costGold;
					}
					contextNextText.text = string.Empty;
					contextNextText2.text = string.Empty;
				}

				// Runs after all the settings above and overrides them for the forced upgrade:
				// gold is disabled, gems are enabled and labelled free, and the gem icon is
				// hidden.
				if (module != null && Game.instance.user.ForceCanUpgradeModule == (string)module.Data.uid)
				{
					gemsIcon.SetActive(false);
					goldButton.interactable = false;
					gemsButton.interactable = true;
					gemsButton.text = Game.instance.data.GetText("free");
				}
				else
				{
					gemsIcon.SetActive(true);
				}

				tilesControl.SpawnTiles();

				// An arrow shows only beside a row that has a next-level value. Empty strings set
				// above hide it.
				contextArrow.gameObject.SetActive(!string.IsNullOrEmpty(contextNextText.text));
				contextArrow2.gameObject.SetActive(!string.IsNullOrEmpty(contextNextText2.text));
			}
		}

		/// <summary>
		/// Works on the user's one module-upgrade slot rather than _upgradingSlot. A free slot
		/// starts this module's timed upgrade. A finished slot is completed and then reused. A slot
		/// still crafting opens a pay-or-cancel popup.
		/// </summary>
		private void OnModuleGold()
		{
			Slot slot = Game.instance.user.ModuleUpgrade;

			if (module != null)
			{
				//upgrade
				if (slot.IsFree)
				{
					//slots are free
					_command.Send("command", "CraftUpgradeModule", "moduleId", this.module.Id);

					ModuleData data = Game.instance.data.FindModule(module.Data.family, module.Level + 1);
					// Same seconds-to-milliseconds conversion as the time shown on the card.
					long costTime = Convert.ToInt64(data.time * 1000);

					slot.BeginCrafting("module", this.module.Id, 0, costTime, costTime, true);

					float costReductionBonus = Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]);
					// Uses the same reduction formula as the card, so the gold deducted locally
					// matches the shown price.
					long upgradeCostGold = Convert.ToInt64(Mathf.Floor((data.costGold) * (1 - costReductionBonus)));

					Game.instance.user.Gold.Set(Game.instance.user.Gold - upgradeCostGold);

					OnExit(); // Close upgrade screen
				}
				else if (slot.Done.value == true)
				{
					//speedup potential already completed; finish
					UpgradeExtraModule(slot);
					OnExit();
				}
				else
				{
					//speedup potential is already in progress
					AlertPopupControl alert = PopupUtils.PaySpeedupPopupShow(slot, null, delegate
					{
						long value = slot.instantGemCost;
						Game.instance.ServerSend("command", "FinishSlotCraft", "slot", slot.Index, "kind", "module", "gemsPrediction", value);
						Game.instance.user.Gems.Set(Game.instance.user.Gems - value);
						slot.FinishCrafting();
						UpgradeExtraModule(slot);
						OnExit();
						return;
					}, delegate
					{
						Game.instance.ServerSend("command", "CancelSlotCraft", "slot", slot.Index, "kind", "module");
						slot.CancelCrafting();
						OnModuleGold();
						return;
					}, true);

					// The popup text names the module currently in the slot and this module.
					alert.progressDescription.text = string.Format(Game.instance.text.GetText("speed_up_module_extra"), Game.instance.user.FindModuleById((string)slot.Uid).Data.name, this.module.Data.name);
				}
			}
			else if (module == null && moduleData != null)
			{
				// A catalog entry goes to placement, paid with gold.
				DeployNewModule(false);
			}
			else
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("no_crafting_slot"), InfoPanel.MessageType.Error);
			}
		}

		/// <summary>
		/// Closes the card and the full-screen window, then hands moduleData to the shop to place.
		/// useGems tells the shop which currency pays.
		/// </summary>
		private void CloseView(bool useGems)
		{
			OnExit();
			WindowManager.instance.RemoveCurrentFullScreenWindow();
			Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop.PlaceNewModule(moduleData, useGems);
		}

		/// <summary>
		/// Three cases: instant upgrade when no slot is crafting this module, speedup when one is,
		/// and placement for a catalog entry. The local module variable hides the property, so
		/// this.module is used for the Id.
		/// </summary>
		private void BuyWithGems()
		{
			if (module != null && _upgradingSlot == null)
			{
				//instant upgrade

				//move to shop
				ViewShop shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
				GameModule module = shop.FindGameModule(this.module.Id);

				// If the upgraded footprint does not fit, the card closes, the footprint is shown
				// and an error is pushed, with no upgrade.
				if (!module.CanUpgrade())
				{
					OnExit();
					module.ShowUpgradeFootPrint();
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_upgrade_no_space"), InfoPanel.MessageType.Error);
				}
				else
				{
					module.ExecuteInstantUpgrade();
					OnExit();
				}
			}
			else if (module != null && _upgradingSlot != null)
			{
				//speedup
				if (!(bool)_upgradingSlot.isWaitingForServer)
				{
					_command.Send("command", "FinishSlotCraft", "slot", (long)_upgradingSlot.Index, "kind", "item", "gemsPrediction", _upgradingSlot.instantGemCost);
					Game.instance.user.Gems.Set(Game.instance.user.Gems - _upgradingSlot.instantGemCost);

					_upgradingSlot.FinishCrafting();

					OnExit();
				}
			}
			else if (module == null && moduleData != null)
			{
				//place new module
				DeployNewModule(true);
			}
		}

		/// <summary>
		/// Modules with a discipline quantity check whether any employee's worker has that
		/// discipline. If none does, a warning popup appears, and its yes button continues the
		/// placement. Modules without discipline are placed directly.
		/// </summary>
		private void DeployNewModule(bool useGems)
		{
			if (moduleData.DisciplineQuantity > 0)
			{
				bool disciplineFound = false;

				// Search all the workers for masteries that this module mastery. If anyone has it, it's good; skip the warning pop-up
				foreach (Employee employee in Game.instance.user.Employees)
				{
					if (employee.Worker != null && employee.Worker.GetDiscipline(moduleData.DisciplineUid) > 0)
					{
						disciplineFound = true;
						CloseView(useGems);
						break;
					}
				}

				if (!disciplineFound)
				{
					// None of the workers have this module mastery associated with the module we want to place. Warn the player.
					AlertPopupControl.Config config = new AlertPopupControl.Config();
					config.isFullscreen = false;
					config.ignoreBlur = true;
					config.topImage = "icon_add_worker";
					config.title = Game.instance.text.GetText("popup_missing_discipline_title");
					config.body = string.Format(Game.instance.text.GetText("popup_missing_discipline"), Game.instance.text.GetText(moduleData.family), Game.instance.text.GetText(moduleData.family));
					config.button1 = new AlertPopupControl.Button();
					config.button1.mode = AlertPopupControl.Button.Mode.Positive;
					config.button1.text = Game.instance.text.GetText("yes");
					config.button1.action = () => CloseView(useGems);
					AlertPopupControl.Show(config);
				}
			}
			else
			{
				CloseView(useGems);
			}
		}

		/// <summary>
		/// Stops the placed module's move in the shop without forcing it destroyed. It does nothing
		/// for catalog entries.
		/// </summary>
		private void StopMoveModule()
		{
			if (module != null)
			{
				ViewShop shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;
				GameModule module = shop.FindGameModule(this.module.Id);
				module.StopMove(forceDestroy: false);
			}
		}

		private void OnModuleGems()
		{
			// The gem price is the purchase cost for a catalog entry, or the upgrade cost of the
			// next-level entry (index Level, as in OnUpdateUI) for a placed module.
			long gems = module == null ? Module.GetPurchaseGemCost(moduleData) : Module.GetUpgradeGemCost(Game.instance.data.Modules[module.Family][(int)(long)module.Level]);

			StopMoveModule();

			// A forced upgrade skips the currency confirmation and goes straight to BuyWithGems.
			if (module != null && Game.instance.user.ForceCanUpgradeModule == (string)module.Data.uid)
			{
				BuyWithGems();
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectGems);
			}
			else
			{
				confirmControl.Activate(ButtonControllerCurrencyConfirm.Type.Gems, gems, () => BuyWithGems());
			}
		}

		/// <summary>
		/// Completes the different module held in the slot (slot.Uid) and then starts this module's
		/// upgrade in the same slot. If the finished module is found but cannot fit its upgrade,
		/// only the footprint and an error are shown, and the slot is left as it is.
		/// </summary>
		private void UpgradeExtraModule(Slot slot)
		{
			LayoutWorkshop workshop = Game.instance.views.GetLayout<LayoutWorkshop>();
			// The workshop layout and shop may be missing, so module can be null here.
			ViewShop shop = workshop != null ? workshop.ViewShop : null;
			GameModule module = shop != null ? shop.FindGameModule((string)slot.Uid) : null;

			if (module != null && !module.CanUpgrade())
			{
				module.ShowUpgradeFootPrint();
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_upgrade_no_space"), InfoPanel.MessageType.Error);
			}
			else
			{
				//move from slot to shop
				slot.EndCrafting();

				if (module != null)
				{
					module.ExecuteUpgrade(slot.Index);
				}
				else
				{
					// With no game module in the shop, the upgrade is sent straight to the server
					// with zero position and orientation.
					Game.instance.ServerSend("command", "UpgradeModule", "x", 0, "y", 0, "o", 0);
				}

				Game.instance.soundManager.PlaySound(eSoundId.eSFX_ModuleComplete);

				//start new upgrade
				_command.Send("command", "CraftUpgradeModule", "moduleId", this.module.Id);

				ModuleData data = Game.instance.data.FindModule(this.module.Data.family, this.module.Level + 1);
				long costTime = Convert.ToInt64(data.time * 1000);

				slot.BeginCrafting("module", this.module.Id, 0, costTime, costTime, true);

				float costReductionBonus = Convert.ToSingle(Game.instance.user.Modifier.value["boost.upgrade"]);
				long upgradeCostGold = Convert.ToInt64(Mathf.Floor((data.costGold) * (1 - costReductionBonus)));

				Game.instance.user.Gold.Set(Game.instance.user.Gold - upgradeCostGold);
			}
		}

		/// <summary>
		/// Closing goes through the view. The panel does nothing if it has no view.
		/// </summary>
		private void OnExit()
		{
			if (this.view != null)
			{
				this.view.ViewClose();
			}
		}
	}
}
