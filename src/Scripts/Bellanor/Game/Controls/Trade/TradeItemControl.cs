/*
 * Shows one trade offer as a card: the item, its mythic bonus, level, prices or requesting city
 * member, and how many the user holds. The card greys out when the offer can't be served. Clicking
 * it opens a TradeConfirmation popup; edits made there are copied back into the card's
 * TradeItemData and the card is redrawn. When the popup closes with changes, the static
 * disableItem event turns off the buttons of all subscribed cards.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class TradeItemControl : SelectableObjectControl
	{
		public struct CardData {
			public TradeControl.Mode mode;
			public TradeItemData tData;

			public CardData(TradeControl.Mode mode, TradeItemData tData) {
				this.mode = mode;
				this.tData = tData;
			}
		}

		/// <summary>
		/// Every initialized card subscribes and Shutdown unsubscribes, so firing this disables the
		/// buttons of all live cards at once. Each card's next OnUpdateUI sets its button
		/// interactable again.
		/// </summary>
		public static Action disableItem;

		public ButtonController selectionButton;
		public ItemControl itemPrefab;
		private ItemControl itemControl;
		public RectTransform itemContent;
		public TextMeshProUGUI mythicLevel;
		public TextMeshProUGUI itemLevel;
		public RectTransform levelPanel;
		public TextMeshProUGUI goldPrice;
		public TextMeshProUGUI gemsPrice;
		public Image goldPanel;
		public Image gemsPanel;
		public Image goldIcon;
		public Image gemsIcon;
		public Image requesterPanel;
		public TextMeshProUGUI requesterName;
		public TextMeshProUGUI requesterLevel;
		public ImageLoader requesterLevelIcon;
		public Image shieldImage;
		public Image mayorcrown;
		public Image inventoryPanel;
		public Image inventoryIcon;
		public TextMeshProUGUI inventoryQuantity;
		public Image inTradePanel;
		public Image inTradeicon;
		public TextMeshProUGUI itemQuantity;

		public TradeConfirmation buyConfirmationPrefab;

		public Material defaultUI;
		public Material desaturateUI;
		public Material desaturate;
		private Material _desaturate;
		public Material redMat;
		public Material defaultMat;
		public Material userLevelMat;
		public Material desaturateMat;
		public Color brownPanelColor;
		public Color beigePanelColor;
		public Color grayPanelColor;

		public Sprite normalUp, normalDown;
		private SpriteState _normalSS;
		public Sprite grayUp, grayDown;
		private SpriteState _graySS;

		/// <summary>
		/// Returns null once Shutdown has cleared data, which makes OnUpdateUI skip all drawing.
		/// The mode property below has no such check and needs data to hold a CardData.
		/// </summary>
		private TradeItemData tData {
			get {
				if (data == null) {
					return null;
				} else {
					return ((CardData)data).tData;
				}
			}
		}

		private TradeControl.Mode mode {
			get {
				return ((CardData)data).mode;
			}
		}

		private TradeConfirmation _tradeConfirmation;

		protected override void Awake() {
			base.Awake();

			_normalSS = new SpriteState();
			_normalSS.pressedSprite = normalDown;
			_normalSS.disabledSprite = grayUp;

			_graySS = new SpriteState();
			_graySS.pressedSprite = grayDown;
			_graySS.disabledSprite = grayUp;
		}

		protected override void Initialize ()
		{
			base.Initialize ();

			disableItem += OnDisableItem;
			selectionButton.onClick.AddListener (OnSelection);
		}

		protected override void Shutdown ()
		{
			base.Shutdown ();

			disableItem -= OnDisableItem;
			selectionButton.onClick.RemoveListener (OnSelection);

			data = null;

			if (itemControl != null) {
				itemControl.data = null;
			}
		}

		private void OnDisableItem() {
			selectionButton.interactable = false;
		}

		protected override void OnUpdateUI ()
		{
			if(tData != null){
				if(_desaturate == null){
					_desaturate = Instantiate (desaturate) as Material;
				}
				if (itemControl == null) {
					itemControl = ItemControl.Clone(itemPrefab);
					itemControl.SetParent(itemContent);
					itemControl.size = ItemControl.Size.Small;
					itemControl.isMaskable = true;
				}

				itemControl.data = tData;

				// Qualities above 6 show as a mythic bonus, for example quality 8 shows "+2".
				// Quality 6 and below shows nothing.
				if (tData != null && tData.Quality > 6) {
					mythicLevel.text = string.Format("+{0}", tData.Quality - 6);
				} else {
					mythicLevel.text = string.Empty;
				}

				InventoryItemProxy inventoryData = Game.instance.user.FindInventoryItemProxy(tData.ItemUid, tData.Quality, 1);

				// The card counts as servable when the offer has stock (always true in City mode).
				// In Request and City modes, the user must also hold a non-zero amount of the
				// item. Example: Request mode, Count 3, inventory quantity 0 gives false, so the
				// card uses the grey sprites.
				bool isOnInventory = (tData != null && (tData.Count > 0 || mode == TradeControl.Mode.City) && (
												       mode != TradeControl.Mode.Request && mode != TradeControl.Mode.City ||
												       inventoryData != null && inventoryData.Quantity != 0));
				
				selectionButton.image.sprite = isOnInventory ? normalUp : grayUp;
				selectionButton.spriteState = isOnInventory ? _normalSS : _graySS;
				// Always re-enabled here, which undoes an earlier disableItem broadcast whenever
				// the card redraws.
				selectionButton.interactable = true;

				if (mode == TradeControl.Mode.City) {
					goldPanel.gameObject.SetActive(false);
					gemsPanel.gameObject.SetActive(false);
					requesterPanel.gameObject.SetActive(true);

					// Looks up the city member who posted the request by user id. For the current
					// user, the rank comes from the user's own stats rather than the member copy.
					// An unknown member leaves rank 0 and empty name and level.
					CityMember pos = Game.instance.user.City.members.SingleOrDefault(x => x.id == tData.UserId);
					var userRank = 0L;
					if (pos != null) {
						userRank = pos.isUser ? Game.instance.user.AchievementStats.pvpSeasonRank.value :  pos.achievementStats.pvpSeasonRank.value; 
					}
					requesterName.text = pos != null ? pos.name : string.Empty;
					// The level text is prefixed with the epic style when the rank falls in
					// (pvpNoIconRanking, pvpEpicRanking], and with the normal style otherwise. The
					// level is formatted with comma grouping.
					requesterLevel.text = pos != null ? string.Format("{0}{1}", ((userRank > Game.instance.data.Constants.pvpNoIconRanking && userRank <= Game.instance.data.Constants.pvpEpicRanking) ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL), Utils.FormatNumber(pos.level, ',')) : string.Empty;
					requesterLevelIcon.LoadAsync(Game.instance.data.GetLevelIconName(userRank));
					mayorcrown.gameObject.SetActive(pos != null && pos.id == Game.instance.user.City.mayorId);
					requesterPanel.color = isOnInventory ? brownPanelColor : grayPanelColor;

				} else {
					goldPanel.gameObject.SetActive(true);
					gemsPanel.gameObject.SetActive(true);
					requesterPanel.gameObject.SetActive(false);

					// A price counts only when there is stock. An offer with Count 0 shows "-" for
					// both prices, even if gold or gems are set.
					bool hasGold = tData.Count > 0 && tData.Gold > 0;
					bool hasGems = tData.Count > 0 && tData.Gems > 0;

					goldPrice.text = hasGold ? Utils.abreviateNumber(tData.Gold) : "-";
					goldPrice.fontSharedMaterial = hasGold ? defaultMat : desaturateMat;
					goldPanel.color = hasGold && isOnInventory ? brownPanelColor : grayPanelColor;
					goldIcon.material = hasGold && isOnInventory ? null : desaturate;

					gemsPrice.text = hasGems ? Utils.abreviateNumber(tData.Gems) : "-";
					gemsPrice.fontSharedMaterial = hasGems ? defaultMat : desaturateMat;
					gemsPanel.color = hasGems && isOnInventory ? brownPanelColor : grayPanelColor;
					gemsIcon.material = hasGems && isOnInventory ? null : desaturate;
				}

				itemQuantity.text = string.Format ("x{0}", Utils.FormatNumber (tData.Count, ','));

				// Without a matching inventory entry, the count shows "0", in red while the card
				// is still servable and desaturated otherwise.
				if (inventoryData != null) {
					inventoryQuantity.text = string.Format("{0}",inventoryData.Quantity);
					inventoryQuantity.fontSharedMaterial = isOnInventory ? defaultMat : desaturateMat;
				} else {
					inventoryQuantity.text = "0";
					inventoryQuantity.fontSharedMaterial = isOnInventory ? redMat : desaturateMat;
				}

				itemLevel.text = tData.ItemData.level.ToString ();
				inTradePanel.color = isOnInventory ? beigePanelColor : grayPanelColor;
				inventoryPanel.color = isOnInventory ? beigePanelColor : grayPanelColor;
			}
		}

		private void OnSelection() {
			// A fresh confirmation popup is cloned on every click. It shares this card's tData
			// object, so updates from the popup change the card's data in place before the redraw.
			_tradeConfirmation = Clone(buyConfirmationPrefab, false);
			_tradeConfirmation.tradeMode = mode;
			_tradeConfirmation.onExit += OnTradeExit;
			_tradeConfirmation.onTradeItemDataChange += (dataUpdate) => { tData.UpdateFrom(dataUpdate); UpdateUI(); };
			_tradeConfirmation.data = tData;

			WindowManager.instance.SetPopupWindow(_tradeConfirmation);
		}

		/// <summary>
		/// The card is marked selected whenever the popup closes. Only a closing that reports
		/// changes broadcasts disableItem to every card. The exit handler is then removed from this
		/// popup instance.
		/// </summary>
		private void OnTradeExit(bool hasChanged) {
			selected = true;
			if (hasChanged) {
				Utils.Fire(disableItem);
			}
			_tradeConfirmation.onExit -= OnTradeExit;
		}
	}
}
