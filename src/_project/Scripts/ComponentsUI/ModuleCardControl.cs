/*
 * Draws a shop card for a module, bound either as ModuleData or as a Module, or for a shop
 * customization. The price, availability, speciality stat and artwork all come from the player's
 * current state. OnUpdateUI resets the shared widgets to defaults, then passes control to
 * UpdateModule or UpdateCustomization depending on the runtime type of the bound data.
 * UpdateModule either starts an async prefab load, which OnModuleSpineLoaded finishes under
 * moduleImagePrefabRoot, or loads a flat image. The _isSpineDesaturate flag carries the sold-out
 * decision from UpdateModule into that callback. Initialize and Shutdown pair up the button
 * listener and set up, then reset, the sprite states and image loaders.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Spine.Unity;

namespace Bellanor
{   
    public class ModuleCardControl : CardControl
    {   
        /// <summary>
        /// Parent for the instantiated card prefab; its children are destroyed on every refresh and
        /// on shutdown, so only the latest prefab remains.
        /// </summary>
        public RectTransform moduleImagePrefabRoot;

		public RectTransform wallRoot;
		public SpriteRenderer wallImage;
		public SpriteRendererLoader decoImage;

		public Image moduleImage;
        public ImageLoader moduleImageLoader;
		public ImageLoader moduleDecorationImageLoader;
        public TextMeshProControl moduleName;
        public TextMeshProControl moduleStatus;
		public TextMeshPro notificationText;

		/// <summary>
		/// Card background; the Up sprites are set directly, and the Down and Disabled sprites
		/// reach the button through the two SpriteState fields built in Initialize.
		/// </summary>
		public Image cardImage;
		public Sprite cardNormalUp;
		public Sprite cardNormalDown;
		public Sprite cardLimboUp;
		public Sprite cardLimboDown;
		public Sprite cardDisabled;

		public RectTransform moduleInfoContent;
		public Image moduleSpecImage;
		public Image moduleSpecMedImage;
		public Image moduleSpecBigImage;
		public TextMeshProControl moduleSpecName;
        public TextMeshProControl moduleSpecNumeric;
		public RectTransform moduleSpecNumericHeart;

		public RectTransform moduleUnavailableContent;
		public TextMeshProUGUI unavailableInfo;
		public ImageLoader unavailableImage;

		public TextMeshProControl goldText;
		public Image goldImage;
		public Image gemImage;
		public Image inventoryImage;

		public Material desaturate;
		public Material defaultMat;

		/// <summary>
		/// Loaded once from the "StoreWall" asset and reused as the backdrop of every wall-type
		/// module card.
		/// </summary>
		private SpriteRenderer _wallSprite;
		private SpriteRendererLoader _moduleSpriteLoader;
		private SkeletonAnimation _spineModule;
		private GameObject _cardPrefab;
		/// <summary>
		/// The normal and limbo states differ only in their pressed sprite; both share
		/// cardDisabled.
		/// </summary>
		private SpriteState _normalSpriteState;
		private SpriteState _limboSpriteState;
		/// <summary>
		/// Tracks the pending prefab load so its callback can be detached before a new load starts;
		/// without that, a late result from an earlier binding would add a second prefab.
		/// </summary>
		private LoadingReference _moduleRef;
		/// <summary>
		/// Set in UpdateModule and read in OnModuleSpineLoaded, because the prefab arrives after
		/// UpdateModule has returned.
		/// </summary>
		private bool _isSpineDesaturate;

		/// <summary>
		/// Accepts ModuleData directly or unwraps a Module to its Data; any other type yields null,
		/// which sends OnUpdateUI on to the customization check.
		/// </summary>
		private ModuleData moduleData
		{
			get
			{
				if (this.data is ModuleData)
				{
					return this.data as ModuleData;
				}
				if (this.data is Module)
				{
					return (this.data as Module).Data;
				}
				return null;
			}
		}

		private ShopLevelData shopLevelData
		{
			get
			{
				if (this.data is ShopLevelData)
				{
					return this.data as ShopLevelData;
				}
				return null;
			}
		}

		/// <summary>
		/// Non-null only when the bound data is a ShopCustomizationData.
		/// </summary>
		private ShopCustomizationData customizationData
		{
			get
			{
				if (this.data is ShopCustomizationData)
				{
					return this.data as ShopCustomizationData;
				}
				return null;
			}
		}

        /// <summary>
        /// Subscribes the click handler that Shutdown removes, so Initialize and Shutdown must run
        /// in pairs to avoid duplicate listeners.
        /// </summary>
        protected override void Initialize()
        {
			base.Initialize();

            this.selectionButton.onClick.AddListener(this.OnSelection);

			// The null check keeps a repeated Initialize from loading the wall asset again; the
			// load happens only while a player HUD exists.
			if (this._wallSprite == null && Game.instance.playerHud != null)
			{
				_wallSprite = Game.instance.assets.LoadGameObject("StoreWall").GetComponent<SpriteRenderer>();
			}

			_normalSpriteState = new SpriteState();
			_normalSpriteState.pressedSprite = cardNormalDown;
			_normalSpriteState.disabledSprite = cardDisabled;
			_limboSpriteState = new SpriteState();
			_limboSpriteState.pressedSprite = cardLimboDown;
			_limboSpriteState.disabledSprite = cardDisabled;
		}

		/// <summary>
		/// Unloads both image loaders and then points them at "invisible", so a reused card shows
		/// no stale art before its next refresh.
		/// </summary>
		protected override void Shutdown()
		{
			base.Shutdown();

            this.selectionButton.onClick.RemoveListener(this.OnSelection);

			Utils.DestroyChildren(this.moduleImagePrefabRoot);
			this.moduleDecorationImageLoader.Unload();
			this.moduleDecorationImageLoader.LoadAsync("invisible");
			this.moduleImageLoader.Unload();
			this.moduleImageLoader.LoadAsync("invisible");
			this.moduleSpecImage.sprite = null;
			this.moduleSpecMedImage.sprite = null;
			this.moduleSpecBigImage.sprite = null;

			// Restores the gold widgets that the update paths may have hidden.
			this.goldImage.gameObject.SetActive(true);
			this.goldText.enabled = true;
		}

		/// <summary>
		/// Every refresh first resets the shared widgets, because the update methods only change
		/// what their own case needs. moduleData is tested before customizationData, so a module
		/// binding never reaches the customization path.
		/// </summary>
		protected override void OnUpdateUI()
		{
            this.selectionButton.interactable = true;
			
			Utils.DestroyChildren(this.moduleImagePrefabRoot);
			this.moduleImageLoader.LoadAsync("invisible");
			this.moduleDecorationImageLoader.LoadAsync("invisible");
			this.goldImage.gameObject.SetActive(true);
			this.goldText.gameObject.SetActive(true);
			this.gemImage.gameObject.SetActive(false);
			
			this.moduleName.enabled = true;
			this.notificationText.text = string.Empty;

			this.moduleImageLoader.SetMaterial(null);
            this.moduleStatus.SetMaterial("normal");
            this.moduleName.SetMaterial("normal");
            this.moduleSpecName.SetMaterial("normal");
            this.moduleSpecNumeric.SetMaterial("normal");

			if (this.moduleData != null)
			{
				this.UpdateModule(this.moduleData);
				this.gameObject.name = this.moduleData.uid + "Card";

				// The label text is computed before SetSeen runs, so marking the module seen
				// cannot hide the "new!" label on this refresh.
				this.notificationText.text = (Game.instance.recentUnlockManager.modules.HasNotSeen(this.moduleData)) ? string.Format("{0}!", Utils.FormatTitle(Game.instance.text.GetText("new"))) : string.Empty;
				if (Game.instance.recentUnlockManager.modules.HasNotSeen(this.moduleData))
				{
					Game.instance.recentUnlockManager.modules.SetSeen(this.moduleData);
				}
			}
			else if (customizationData != null)
			{
				this.UpdateCustomization(customizationData);
			}
		}

		/// <summary>
		/// Fills the card for one module definition, using the player's owned modules of the same
		/// family for status, limbo and sold-out decisions.
		/// </summary>
		private void UpdateModule(ModuleData mData)
		{
			this.selectionButton.interactable = true;

			this.moduleInfoContent.gameObject.SetActive(true);
			this.moduleUnavailableContent.gameObject.SetActive(false);
			this.moduleImage.material = null;

			this.moduleName.text = Utils.FormatTitle(mData.name);

			// The "Card"-suffixed name is only used to probe for and load a prefab; the flat image
			// and wall decoration use the plain asset name.
			string assetName = Module.GetAssetName(mData.family, mData.level);
			assetName += "Card";

			this._isSpineDesaturate = false;

			// Counts every owned module of the family, limbo ones included. The denominator never
			// drops below the count: 2 owned with maximum 3 shows "2/3", while 5 owned with
			// maximum 3 shows "5/5".
			int currentLevel = Game.instance.user.Modules.Count(x => x.Family == mData.family);
			this.moduleStatus.text = string.Format("{0}/{1}", currentLevel, currentLevel <= mData.maximum ? mData.maximum : currentLevel);
			var limboModules = Game.instance.user.Modules.Where(x => x.Family == mData.family && x.inLimbo == true).ToArray();
			// Any owned module of this family in limbo turns the card into a limbo sale, which
			// stays purchasable even when the maximum is reached.
			bool isLimboSale = limboModules.Count() > 0;
			// Sold out means the owned count has reached the maximum and nothing is in limbo; the
			// card is disabled, its price hidden and its art and text desaturated.
			if (currentLevel >= mData.maximum && !isLimboSale)
			{
				this.selectionButton.interactable = false;
				this.moduleStatus.text = Game.instance.text.GetText("module_card_sold_out");
				this.moduleStatus.enabled = false;
				this.goldImage.gameObject.SetActive(false);
				this.goldText.gameObject.SetActive(false);

				this.moduleSpecImage.material = this.desaturate;
				this.moduleSpecMedImage.material = this.desaturate;
				this.moduleSpecBigImage.material = this.desaturate;
				this.moduleStatus.SetMaterial("disabled");
				this.moduleName.SetMaterial("disabled");
				this.moduleSpecName.SetMaterial("disabled");
				this.moduleSpecNumeric.SetMaterial("disabled");

				_isSpineDesaturate = true;
				this.moduleImageLoader.SetMaterial(this.desaturate);
			}
			else
			{
				this.moduleSpecImage.material = null;
				this.moduleSpecMedImage.material = null;
				this.moduleSpecBigImage.material = null;

				if (isLimboSale)
				{
					this.goldImage.gameObject.SetActive(false);
					this.inventoryImage.gameObject.SetActive(true);
					this.cardImage.sprite = cardLimboUp;
					this.selectionButton.spriteState = _limboSpriteState;
					// In limbo mode the price text shows how many modules are waiting, for example
					// 2 limbo modules shows "2".
					this.goldText.text = limboModules.Count().ToString();
				}
				else
				{
					this.cardImage.sprite = cardNormalUp;
					this.selectionButton.spriteState = _normalSpriteState;

					// Gold pricing wins whenever costGold is positive. Inside this branch costGold
					// is above zero, so the label reads free only when ForceModuleFreeGems is set.
					// Otherwise it turns red when unaffordable, for example cost 500 with 300
					// gold.
					if (mData.costGold > 0)
					{
						bool forceFreeGems = Game.instance.user.ForceModuleFreeGems;
						this.goldText.text = (mData.costGold == 0 || forceFreeGems) ? Game.instance.text.GetText("free") : Utils.FormatNumber(mData.costGold, ',');
						this.goldText.SetMaterial(mData.costGold > Game.instance.user.Gold ? "red" : "normal");
						this.goldImage.gameObject.SetActive(true);
					}
					else
					{
						// Gem pricing shows mData.cost, or the free text when that cost is zero.
						this.goldText.text = (mData.cost == 0) ? Game.instance.text.GetText("free") : Utils.FormatNumber(mData.cost, ',');
						this.goldText.SetMaterial("normal");
						this.goldImage.gameObject.SetActive(false);
						this.gemImage.gameObject.SetActive(true);
					}
				}
			}

			// Detaches the previous load's callback before starting a new one.
			if(this._moduleRef != null)
			{
				this._moduleRef.OnAsyncResult -= OnModuleSpineLoaded;
				this._moduleRef = null;
			}

			// When a "Card" prefab exists it replaces the flat module image; otherwise the image
			// loader shows the plain asset.
			bool isModuleSpine = LoadingManager.instance.AssetExist(assetName, typeof (GameObject));
			if (isModuleSpine)
			{
				this._moduleRef = new LoadingReference();
				this._moduleRef.OnAsyncResult += OnModuleSpineLoaded;
				this._moduleRef.LoadAsync(assetName, typeof(GameObject));
				this.moduleImage.gameObject.SetActive(false);
			}
			else
			{
				this.moduleImage.gameObject.SetActive(true);

				this.moduleImageLoader.gameObject.SetActive(true);
				this.moduleImageLoader.LoadAsync(Module.GetAssetName(mData.family, mData.level));
			}

			ModuleSpecialityData spec = Game.instance.data.FindModuleSpeciality(mData);
			this.moduleSpecName.gameObject.SetActive(true);
			this.moduleSpecNumeric.gameObject.SetActive(true);
			this.moduleSpecNumericHeart.gameObject.SetActive(false);
			// The inventory icon is shown exactly when the card is a limbo sale.
			this.inventoryImage.gameObject.SetActive(isLimboSale);
			this.wallRoot.gameObject.SetActive(mData.type == "wall");

			// All three speciality image sizes are hidden first; each case below turns on the one
			// it uses.
			this.moduleSpecImage.gameObject.SetActive(false);
			this.moduleSpecMedImage.gameObject.SetActive(false);
			this.moduleSpecBigImage.gameObject.SetActive(false);
			
			switch (spec.speciality)
			{
				case ModuleSpecialityData.Speciality.FusionMultiplier:
					this.moduleSpecImage.gameObject.SetActive(true);
					this.moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_fusion");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_fusion_time");
					this.moduleSpecNumeric.text = Utils.ToWholePercent(mData.fusetimeMultiplier);
					break;
	
				case ModuleSpecialityData.Speciality.FusionSuccessMultiplier:
					this.moduleSpecImage.gameObject.SetActive(true);
					this.moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_fusion");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_fusion_success");
					this.moduleSpecNumeric.text = Utils.ToWholePercent(mData.fusesuccessMultiplier);
					break;

				case ModuleSpecialityData.Speciality.EnergyCapacity:
					this.moduleSpecImage.gameObject.SetActive(true);
					this.moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_energy");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_energy_capacity");
					this.moduleSpecNumeric.text = mData.energyCapacity.ToString();
					break;

				case ModuleSpecialityData.Speciality.Fusion:
					this.moduleSpecImage.gameObject.SetActive(true);
					this.moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_fusion");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_fusion_level");
					// For limbo sales the fusion level comes from the first limbo module, not the
					// highest one.
					if(isLimboSale)
					{
						this.moduleSpecNumeric.text = limboModules.First().Data.fusionMax.ToString();
					}
					else
					{
						this.moduleSpecNumeric.text = mData.fusionMax.ToString();
					}

					break;

				// Appeal modules show energy capacity when it is positive, otherwise the whole
				// info panel is hidden. Their own price logic overrides the one above.
				case ModuleSpecialityData.Speciality.Appeal:
					this.moduleSpecImage.gameObject.SetActive(true);
					if (mData.energyCapacity > 0)
					{
						this.moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_energy");
						this.moduleSpecName.text = Game.instance.text.GetText("module_card_energy_capacity");
						this.moduleSpecNumeric.text = mData.energyCapacity.ToString();
					}
					else
					{
						this.moduleInfoContent.gameObject.SetActive(false);
					}

					this.goldImage.gameObject.SetActive(false);
					this.gemImage.gameObject.SetActive(false);

					// Limbo appeal cards keep both currency icons hidden. Otherwise a positive
					// gold cost wins over the gem cost from GetPurchaseGemCost. The icon appears
					// only while the button is still interactable, so a sold-out card shows no
					// icon.
					if (!isLimboSale)
					{
						long forceSaleGemCost = Module.GetPurchaseGemCost(mData);
						long forceSaleGoldCost = mData.costGold;

						if (forceSaleGoldCost > 0)
						{
							this.goldImage.gameObject.SetActive(this.selectionButton.interactable);
							this.goldText.text = Utils.FormatNumber(forceSaleGoldCost, ',');
							this.goldText.SetMaterial(forceSaleGoldCost > Game.instance.user.Gold ? "red" : "normal");
						}
						else
						{
							this.gemImage.gameObject.SetActive(this.selectionButton.interactable);
							this.goldText.text = forceSaleGemCost == 0 ? Game.instance.text.GetText("free") : Utils.FormatNumber(forceSaleGemCost, ',');
							this.goldText.SetMaterial("normal");
						}
					}
					break;

				case ModuleSpecialityData.Speciality.EnergyBonus:
					this.moduleSpecBigImage.gameObject.SetActive(true);
					this.moduleSpecBigImage.sprite = Game.instance.assets.GetTexture("itemtype_" + mData.energyItemtype);
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_energy_bonus");
					if(isLimboSale)
					{
						// Picks the limbo module with the largest energyBonus; on ties the earlier
						// one is kept. Bonuses 3, 7 and 7 show "+7" from the second module.
						Module best = limboModules.First();
						foreach (var module in limboModules)
						{
							if (module.Data.energyBonus > best.Data.energyBonus)
							{
								best = module;
							}
						}
						
						this.moduleSpecNumeric.text = "+" + best.Data.energyBonus.ToString();
					}
					else
					{
						this.moduleSpecNumeric.text = "+" + mData.energyBonus.ToString();
					}
					this.moduleSpecNumericHeart.gameObject.SetActive(true);
					break;

				case ModuleSpecialityData.Speciality.Discipline:
					this.moduleSpecImage.gameObject.SetActive(true);
					// The stat is shown when a worker with this discipline is unlocked or
					// employed, or when the card is a limbo sale; otherwise the card is locked.
					if (Game.instance.user.HasUnlockedWorkerWithSpeciality(spec.specialityUid) || Game.instance.user.HasEmployeeWithSpeciality(spec.specialityUid) || isLimboSale)
					{
						this.moduleSpecImage.sprite = Game.instance.assets.GetTexture(spec.specialityUid);
						this.moduleSpecName.text = Utils.FormatTitle(Game.instance.data.GetText(spec.specialityUid));
						if(isLimboSale)
						{
							Module best = limboModules.First();
							foreach (var module in limboModules)
							{
								if (module.Data.DisciplineQuantity > best.Data.DisciplineQuantity)
								{
									best = module;
								}
							}
							
							this.moduleSpecNumeric.text = Utils.FormatNumber(best.Data.DisciplineQuantity, ',');
						}
						else
						{
							this.moduleSpecNumeric.text = Utils.FormatNumber(mData.DisciplineQuantity, ',');
						}
					}
					else
					{
						this.selectionButton.interactable = false;
						this.moduleInfoContent.gameObject.SetActive(false);
						this.moduleUnavailableContent.gameObject.SetActive(true);
						this.goldImage.gameObject.SetActive(false);
						this.goldText.gameObject.SetActive(false);
						this.gemImage.gameObject.SetActive(false);

			            // The hint names the user's worker with this discipline that has the
			            // lowest xpScale. If no worker qualifies, the unavailable text and image
			            // are left unchanged.
			            Worker w = Game.instance.user.Workers.Where(x => x.GetDiscipline(spec.specialityUid) > 0).OrderBy(x => x.data.xpScale).FirstOrDefault();
						if (w != null)
						{
							this.unavailableInfo.text = string.Format(Game.instance.data.GetText("module_card_worker_not_unlocked"), w.data.name);
							this.unavailableImage.LoadAsync(w.headTextureName);
						}

						this.moduleStatus.text = Game.instance.text.GetText("quest_preparation_fight_locked");
						this.moduleStatus.SetMaterial("disabled");
						this.moduleName.SetMaterial("disabled");
						this.moduleSpecName.SetMaterial("disabled");
						this.moduleSpecNumeric.SetMaterial("disabled");
					}
					break;
	
				case ModuleSpecialityData.Speciality.Resource:
					this.moduleSpecImage.gameObject.SetActive(true);
					// Finds the improvement whose first unlock entry matches the speciality. The
					// card is available only if that improvement is itself the city's next step to
					// unlock, or for a limbo sale.
					string improvementName = Game.instance.data.ImprovementUnlocks.Where(x => x.Value[0].unlock == spec.specialityUid).First().Key;
					var nextStep = Game.instance.user.City.GetNextStepToUnlock(Game.instance.data.Improvements[improvementName]);
					if (nextStep.uid == improvementName || isLimboSale)
					{
						this.moduleSpecImage.sprite = Game.instance.assets.GetTexture(spec.specialityUid);
						this.moduleSpecName.text = Utils.FormatTitle(Game.instance.data.GetText(spec.specialityUid));
						if(isLimboSale)
						{
							Module best = limboModules.First();
							foreach (var module in limboModules)
							{
								if (module.Data.capacity > best.Data.capacity)
								{
									best = module;
								}
							}
							
							this.moduleSpecNumeric.text = best.Data.capacity.ToString();
						}
						else
						{
							this.moduleSpecNumeric.text = mData.capacity.ToString();
						}
					}
					else
					{
						this.selectionButton.interactable = false;
						this.moduleInfoContent.gameObject.SetActive(false);
						this.goldImage.gameObject.SetActive(false);
						this.goldText.gameObject.SetActive(false);
						this.gemImage.gameObject.SetActive(false);
						this.moduleUnavailableContent.gameObject.SetActive(true);
						// The lock message is filled with the next step's improvement name and
						// level, and the icon is built from its family.
						this.unavailableInfo.text = string.Format(Game.instance.text.GetText("module_card_improvement_not_unlocked"), Game.instance.data.FindImprovementName(nextStep), nextStep.level);
						this.unavailableImage.LoadAsync(string.Format("icon_building_{0}", nextStep.family));

						this.moduleStatus.text = Game.instance.text.GetText("quest_preparation_fight_locked");
						this.moduleStatus.SetMaterial("disabled");
						this.moduleName.SetMaterial("disabled");
						this.moduleSpecName.SetMaterial("disabled");
						this.moduleSpecNumeric.SetMaterial("disabled");
					}
					break;

				case ModuleSpecialityData.Speciality.Storage:
					this.moduleSpecImage.gameObject.SetActive(true);
					this.moduleSpecImage.sprite = Game.instance.assets.GetTexture("icon_chest");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_storage");
					if(isLimboSale)
					{
						Module best = limboModules.First();
						foreach (var module in limboModules)
						{
							if (module.Data.storage > best.Data.storage)
							{
								best = module;
							}
						}
						
						this.moduleSpecNumeric.text = best.Data.storage.ToString();
					}
					else
					{
						this.moduleSpecNumeric.text = mData.storage.ToString();
					}
					break;

				case ModuleSpecialityData.Speciality.CraftMultiplier:
					this.moduleSpecMedImage.gameObject.SetActive(true);
					this.moduleSpecMedImage.sprite = Game.instance.assets.GetTexture("icon_crafting");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_craftmultiplier");
					// Multipliers are stored as fractions and shown as rounded percentages, for
					// example 0.25 shows "+25%".
					this.moduleSpecNumeric.text = string.Format("+{0}%", Mathf.RoundToInt(mData.craftMultiplier * 100f));
					break;

				case ModuleSpecialityData.Speciality.QuestMultiplier:
					this.moduleSpecMedImage.gameObject.SetActive(true);
					this.moduleSpecMedImage.sprite = Game.instance.assets.GetTexture("icon_adventure");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_questmultiplier");
					this.moduleSpecNumeric.text = string.Format("+{0}%", Mathf.RoundToInt(mData.questMultiplier * 100f));
					break;

				case ModuleSpecialityData.Speciality.MasteryMultiplier:
					this.moduleSpecMedImage.gameObject.SetActive(true);
					this.moduleSpecMedImage.sprite = Game.instance.assets.GetTexture("mastery");
					this.moduleSpecName.text = Game.instance.text.GetText("module_card_masterymultiplier");
					this.moduleSpecNumeric.text = string.Format("+{0}%", Mathf.RoundToInt(mData.masteryMultiplier * 100f));
					break;
	
				// Specialities without a case hide the speciality name, number and all three
				// icons.
				default:
					this.moduleSpecImage.gameObject.SetActive(false);
					this.moduleSpecMedImage.gameObject.SetActive(false);
					this.moduleSpecBigImage.gameObject.SetActive(false);
					this.moduleSpecName.gameObject.SetActive(false);
					this.moduleSpecNumeric.gameObject.SetActive(false);
					break;
			}

			// Wall modules are drawn as the shared wall sprite plus a decoration. The decoration
			// loads only when no prefab load was started, and the flat image loader is hidden.
			if(mData.type == "wall")
			{
				if(_moduleRef == null)
					this.decoImage.LoadAsync(Module.GetAssetName(mData.family, mData.level));
				this.decoImage.gameObject.SetActive(_moduleRef == null);
				this.wallImage.gameObject.SetActive(true);
				this.wallImage.sprite = _wallSprite.sprite;
				this.moduleImageLoader.gameObject.SetActive(false);

				// Repeats the sold-out test so the wall and decoration match the desaturated card.
				if (currentLevel >= mData.maximum && !isLimboSale)
				{
					this.wallImage.material = desaturate;
					this.decoImage.SetMaterial(desaturate);
				}
				else
				{
					this.wallImage.material = defaultMat;
					this.decoImage.SetMaterial(defaultMat);
				}
			}
        }

		/// <summary>
		/// Runs when the prefab load finishes. It parents the instance under moduleImagePrefabRoot,
		/// starts its sprite loader or else looks for a Spine skeleton, and applies desaturation
		/// when the card was sold out.
		/// </summary>
		private void OnModuleSpineLoaded(LoadResult result)
		{
			// Unity's overloaded == is true for a destroyed component, so a load that completes
			// after the card is destroyed stops here.
			if (this == null)
				return;
			
			if(result == LoadResult.Success)
			{
				_cardPrefab = this._moduleRef.Instanciate<GameObject>();
				_cardPrefab.transform.SetParent(this.moduleImagePrefabRoot, false);

				_moduleSpriteLoader = _cardPrefab.GetComponentInChildren<SpriteRendererLoader>();
				if( _moduleSpriteLoader != null )
				{
					_moduleSpriteLoader.LoadAsync();
				}
				else
				{
					_spineModule = _cardPrefab.GetComponentInChildren<SkeletonAnimation>();
				}
				
				SpriteRenderer r = _cardPrefab.GetComponent<SpriteRenderer>();
				// Raises the prefab's own sprite renderer to sorting order 51 when it has one.
				if (r != null)
				r.sortingOrder = 51;

				// A sold-out prefab gets the desaturate material on its sprite loader, or a
				// saturation changer on its skeleton. All of its particle systems are switched
				// off.
				if(this._isSpineDesaturate)
				{
					if( _moduleSpriteLoader != null )
					{
						_moduleSpriteLoader.SetMaterial(desaturate);
					}
					else if( _spineModule != null) 
					{
						_spineModule.gameObject.AddComponent<SpineSaturateMaterialChanger>();
					}
					ParticleSystem[] particules = _cardPrefab.GetComponentsInChildren<ParticleSystem>();
					foreach (var particule in particules)
					{
						particule.gameObject.SetActive(false);
					}
				}
			}
		}

		/// <summary>
		/// Fills the card for a shop customization, hiding the module info panels and wall art. The
		/// price area shows owned, free, gem or gold.
		/// </summary>
		private void UpdateCustomization(ShopCustomizationData cData)
		{
			this.selectionButton.interactable = true;

			this.moduleInfoContent.gameObject.SetActive(false);
			this.moduleUnavailableContent.gameObject.SetActive(false);

			// The icon asset name is "icon_shop" followed by the customization uid.
			this.moduleDecorationImageLoader.LoadAsync(string.Format("icon_shop{0}", cData.uid));

			this.moduleName.text = Utils.FormatTitle(Game.instance.text.GetText(cData.name));
			this.moduleStatus.text = string.Empty;
			this.goldImage.gameObject.SetActive(false);
			this.gemImage.gameObject.SetActive(false);

			this.wallRoot.gameObject.SetActive(false);

			if (Game.instance.user.ShopCustomizations.IsUnlocked(cData))
			{
				// Owned customizations reuse the limbo card sprites and read as owned instead of a
				// price.
				this.cardImage.sprite = this.cardLimboUp;
				this.selectionButton.spriteState = _limboSpriteState;
				this.goldText.text = Game.instance.text.GetText("customization_owned");
				this.goldText.SetMaterial("normal");
			}
			else
			{
				this.cardImage.sprite = this.cardNormalUp;
				this.selectionButton.spriteState = _normalSpriteState;

				// Both costs zero shows free with the gem icon. A positive gem cost is preferred
				// over gold. Gold turns red when it exceeds the player's gold.
				if (cData.cost == 0 && cData.costGold == 0)
				{
					this.gemImage.gameObject.SetActive(true);
					this.goldText.text = Game.instance.text.GetText("free");
					this.goldText.SetMaterial("normal");
				}
				else if (cData.cost > 0)
				{
					this.gemImage.gameObject.SetActive(true);
					this.goldText.text = Utils.FormatNumber(cData.cost, ',');
					this.goldText.SetMaterial("normal");
				}
				else
				{
					this.goldImage.gameObject.SetActive(true);
					this.goldText.text = Utils.FormatNumber(cData.costGold, ',');
					this.goldText.SetMaterial((cData.costGold > Game.instance.user.Gold) ? "red" : "normal");
				}
			}
		}

		/// <summary>
		/// A click only sets the inherited selected flag.
		/// </summary>
		private void OnSelection()
        {
            this.selected = true;
        }
	}
}
