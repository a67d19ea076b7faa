/*
 * Drives one card in the city editor from its CityCustomizationData, redrawing the card's sprites,
 * cost or owned panel, icons and level each time the base control asks for a UI update. A click on
 * the card flips its selected flag. On every selection change the card redraws, and if the
 * previous click had left it selected, it first fires CityEditorControl.onUnselect with its data.
 * Listeners are added in Initialize and removed in Shutdown, which also clears the remembered
 * selection.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor {
    public class CityEditorCardControl : CardControl {
		
		public TextMeshProUGUI notificationText;
		public ImageLoader typeIcon;
		public ImageLoader customizationImage;

		public Image cardPanelBackground;
		public RectTransform coinCostPanel;
		public TextMeshProUGUI coinCostText;
		public TextMeshProUGUI ownedText;
		public Image costBackground;
		public Color costBackgroundColor;
		public Color ownedBackgroundColor;
		
		public Sprite cardUpNormal;
		public Sprite cardDownNormal;
		SpriteState ssCardUpNormal;
		SpriteState ssCardDownNormal;

		public Sprite cardUpOwned;
		public Sprite cardDownOwned;
		SpriteState ssCardDownOwned;

        public TextMeshProUGUI level;

		/// <summary>
		/// Holds the selection state that this card's own last click left behind. It is written
		/// only after selected is assigned, so a handler that runs during that assignment still
		/// sees the earlier state.
		/// </summary>
		bool _wasSelected;

		/// <summary>
		/// Only the pressed sprites are set here. Both normal states press to cardDownNormal, and
		/// owned cards use a single state because they always show cardDownOwned.
		/// </summary>
		protected override void Awake() {
			base.Awake();
			ssCardUpNormal = new SpriteState();
			ssCardUpNormal.pressedSprite = cardDownNormal;

			ssCardDownNormal = new SpriteState();
			ssCardDownNormal.pressedSprite = cardDownNormal;

			ssCardDownOwned = new SpriteState();
			ssCardDownOwned.pressedSprite = cardDownOwned;
		}

		private CityCustomizationData cData {
			get {
				return data as CityCustomizationData;
			}
		}

		protected override void Initialize() {
			base.Initialize();

			selectionButton.onClick.AddListener(OnSelection);
			onSelectedChange += OnSelectionChange;
		}

		protected override void Shutdown() {
			base.Shutdown();
			_wasSelected = false;
			selectionButton.onClick.RemoveListener(OnSelection);
			onSelectedChange -= OnSelectionChange;
		}

		private void OnSelectionChange() {
			if (_wasSelected) {
				Utils.Fire(CityEditorControl.onUnselect, cData);
			}
			UpdateUI();
		}

        protected override void OnUpdateUI() {
			if (cData != null) {
				// A customization that costs 0 counts as owned without checking the city's
				// unlocks.
				bool isOwned = cData.cost == 0 || Game.instance.user.City.IsCustomizationUnlocked(cData);
				selectionButton.spriteState = isOwned ? ssCardDownOwned : (selected ? ssCardDownNormal : ssCardUpNormal);
				selectionButton.image.sprite = isOwned ? cardDownOwned : (selected ? cardDownNormal : cardUpNormal);

				costBackground.color = isOwned ? ownedBackgroundColor : costBackgroundColor;
				// The cost background is hidden only when the card is unowned and selected. An
				// owned card that is selected still shows it, tinted with ownedBackgroundColor.
				costBackground.gameObject.SetActive(!(!isOwned && selected));
				coinCostPanel.gameObject.SetActive(!isOwned);
				if (!isOwned) {
					coinCostText.text = Utils.FormatNumber(cData.cost, ',');
				}
				ownedText.text = isOwned ? Game.instance.text.GetText("customization_owned") : string.Empty;

				customizationImage.LoadAsync("icon_building_" + cData.family);
				// The type icon comes from the first upgrade, so upgrades needs at least one
				// entry.
				typeIcon.LoadAsync(cData.upgrades[0].assetName);
				level.text = string.Format("{0} {1}", Game.instance.text.GetText("level_short"), cData.level);
			}
		}

		void OnSelection() {
			selected = !selected;

			_wasSelected = selected;
		}
	}
}
