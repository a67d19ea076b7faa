/*
 * Shows one avatar customization card and toggles whether it is selected. The card's data is an
 * AvatarCustomization, which cData, material and isSelected read through. OnUpdateUI chooses owned
 * or normal sprites, shows the gem cost only when the item is not owned, and loads an icon. Item
 * families load a sprite by uid, and colour families load a fixed icon tinted with the material
 * colour. Clicking toggles selection, and the static AvatarControl.onUnselect clears this card
 * when another item of the same family is chosen.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor {
	public class AvatarCardControl : CardControl {
        public TextMeshProUGUI notificationText;
        public Image equipedIcon;

		public ImageLoader customizationImage;
        public Image cardPanelBackground;

		public RectTransform gemCostPanel;
        public TextMeshProUGUI gemCostText;
		public TextMeshProUGUI ownedText;

		public Sprite cardUpNormal;
		public Sprite cardDownNormal;
		SpriteState ssCardUpNormal;
		SpriteState ssCardDownNormal;

		public Sprite cardUpOwned;
		public Sprite cardDownOwned;
		SpriteState ssCardUpOwned;
		SpriteState ssCardDownOwned;

		protected override void Awake() {
			base.Awake();

			// Up and down states share the same pressed sprite, so a press always shows the down
			// art of the owned or normal set.
			ssCardUpNormal = new SpriteState() { pressedSprite = cardDownNormal };
			ssCardDownNormal = new SpriteState() { pressedSprite = cardDownNormal };
			ssCardUpOwned = new SpriteState() { pressedSprite = cardDownOwned };
			ssCardDownOwned = new SpriteState() { pressedSprite = cardDownOwned};
		}

		public class AvatarCustomization {
			public ShopkeeperCustomizationData cData;
			public Material material;
			public ShopkeeperPartsContainer.PartColor partColor;
			public bool isSelected;

			public AvatarCustomization(ShopkeeperCustomizationData cData, Material material, ShopkeeperPartsContainer.PartColor partColor, bool isSelected) {
				this.cData = cData;
				this.material = material;
				this.partColor = partColor;
				this.isSelected = isSelected;
			}
		}

		ShopkeeperCustomizationData cData {
			get { return data == null ? null : (data as AvatarCustomization).cData; }
		}

		bool isSelected {
			// Reports selected if either the wrapper flag or the base selected flag is set; the
			// setter writes both so they stay in step.
			get { return data == null ? false : ((data as AvatarCustomization).isSelected || selected); }
			set {
				if(data != null) {
					(data as AvatarCustomization).isSelected = value;
					selected = value;
				}
			}
		}

		Material material {
			get { return data == null ? null : (data as AvatarCustomization).material; }
		}

		protected override void Initialize() {
			base.Initialize();

			selectionButton.onClick.AddListener(OnSelection);
			// onUnselect is static, so Shutdown must remove this handler or shut-down cards would
			// still receive it.
			AvatarControl.onUnselect += OnUnselect;
		}

		protected override void Shutdown() {
			base.Shutdown();
			
			selectionButton.onClick.RemoveListener(OnSelection);
			AvatarControl.onUnselect -= OnUnselect;
		}

		protected override void OnUpdateUI() {
            if (cData != null) {
				// Free items count as owned even without an unlock.
				var owned = cData.cost == 0 || Game.instance.user.Shopkeeper.IsCustomizationUnlocked(cData);

				selectionButton.spriteState = owned ? (isSelected ? ssCardDownOwned : ssCardUpOwned) : (isSelected ? ssCardDownNormal : ssCardUpNormal);
				selectionButton.image.sprite = owned ? (isSelected ? cardDownOwned : cardUpOwned) : (isSelected ? cardDownNormal : cardUpNormal);

				gemCostPanel.gameObject.SetActive(!owned);

				if(!owned) {
					gemCostText.text = Utils.FormatNumber(cData.cost, ',');
				}

				ownedText.text = owned ? Game.instance.text.GetText("customization_owned", true, true) : string.Empty;

				// The equipped marker appears only for a selected paid item the shopkeeper has not
				// unlocked, which is a preview of a purchase.
				equipedIcon.gameObject.SetActive(isSelected && cData.cost > 0 && !Game.instance.user.Shopkeeper.IsCustomizationUnlocked(cData));

				if(material == null)
				{
					// Clears any tint and material from a colour state, so item icons draw
					// untinted.
					customizationImage.SetColor(Color.white);
					customizationImage.SetMaterial(null);

					var asset = cData.uid;

					if(cData.hasIcon == "x") {
						asset = string.Format("{0}_icon", asset);
					}

					// Gender comes from currentShopUser, not from user. For example, with uid
					// "hat1" and hasIcon "x", a female shopkeeper tries "hat1_f_icon" and falls
					// back to "hat1_icon" if that sprite does not exist.
					if(((string)Game.instance.currentShopUser.Shopkeeper.gender) == "f") {
						var asset2 = cData.uid + "_f";

						if(cData.hasIcon == "x") {
							asset2 = string.Format("{0}_icon", asset2);
						}

						if(LoadingManager.instance.AssetExist(asset2, typeof(Sprite))) {
							asset = asset2;
						}
					}

					customizationImage.LoadAsync(asset);
				} else {
					// Colour items reuse a fixed icon per family, and the material gives it the
					// chosen colour.
					customizationImage.SetColor(material.color);

					switch(cData.family)
					{
						case "color_skin":
							customizationImage.LoadAsync("icon_skin_color");
							break;
						case "color_hair":
							customizationImage.LoadAsync("icon_hair_color");
							break;
						case "color_shirt":
							customizationImage.LoadAsync("icon_shirt");
							break;
						case "color_pants":
							customizationImage.LoadAsync("icon_pants");
							break;
						case "color_eyes":
							customizationImage.LoadAsync("icon_eye_color");
							break;
					}

					customizationImage.SetMaterial(material);
				}
            }
        }

		void OnSelection()
		{
			if(isSelected)
			{
				// A selected colour card stays selected on a second click; only item families can
				// be unequipped this way.
				if(data == null || cData.family.Contains("color")) {
                    return;
                }
                
                // Unequip is announced before the flag is cleared, so listeners still see this
                // card's data.
                Utils.Fire(AvatarControl.onUnequip, cData);
                isSelected = false;
			} else {
				isSelected = true;
			}
		}

		void OnUnselect(ShopkeeperCustomizationData data) {
            if (data == null) {
                return;
            }

            // Clears only a different item of the same family; the card that was just chosen keeps
            // its selection.
            if (isSelected && cData.family == data.family && cData.uid != data.uid) {
                isSelected = false;
            }
        }
	}
}
