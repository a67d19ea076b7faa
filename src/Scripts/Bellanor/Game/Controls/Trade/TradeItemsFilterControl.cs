/*
 * Draws one toggle row for a shared TradeFilterData entry, either a level range or a quality, with
 * entry index 0 acting as "show all". Start sets the label and the sprites for out-of-range
 * levels. The isSelected setter writes into the shared data, redraws the row and reports the
 * change through onToggle. Level rows outside the user's trade range refuse to turn on.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class TradeItemsFilterControl : ObjectControl
	{
		public enum FilterType
		{
			Level = 0,
			Quality = 1,
		}

		public delegate void OnWasToggled(TradeFilterData data);

		public TextMeshProUGUI filterText;
		public Image checkmark;
		public ButtonToggleController button;
		public Sprite unselectedButton;
		public Sprite selectedButton;
		public Material defaultMaterial;
		public Material disabledMaterial;
		public Color defaultColor;
		public Color disabledColor;

		public OnWasToggled onToggle;

		public TradeFilterData filterData {
			get {
				return data as TradeFilterData;
			}
		}

		public bool isSelected {
			get {
				return filterData.isSelected;
			}
			// The value is written into the shared TradeFilterData, which the item list reads when
			// filtering. onToggle fires even when the value is unchanged, so callers compare
			// before setting.
			set {
				filterData.isSelected = value;
				UpdateUI();

				if (onToggle != null) {
					onToggle(filterData);
				}
			}
		}

		private FilterType _filterType {
			get {
				return filterData.filterType;
			}
		}

		private int _index {
			get {
				return filterData.index;
			}
		}

		protected override void Start ()
		{
			base.Start();

			button.isToggled = isSelected;

			switch (_filterType) {
			case FilterType.Level:
				if (_index == 0) {
					filterText.text = Game.instance.text.GetText("show_all");
				} else {
					filterText.text = string.Format("{0} - {1}", filterData.minRange, filterData.maxRange);
					
					// A level range the user can't trade in uses the selected sprite as its
					// resting look, which marks it apart from ranges in reach.
					if(filterData.isUserInTradeRange){
						button.spriteUp = unselectedButton;
					} else {
						button.image.sprite = selectedButton;
						button.spriteUp = selectedButton;
					}
				}
				break;
			case FilterType.Quality:
				if (_index == 0) {
					filterText.text = Game.instance.text.GetText("show_all");
				} else {
					// Quality rows use the entry before their index for both style and text. For
					// example, index 3 takes MATERIAL_NOTIF_ITEM_QUALITIES[2] and the text key
					// "item_quality_2".
					filterText.text = string.Format("{0}{1}", _index > 0 ? StylesUtils.MATERIAL_NOTIF_ITEM_QUALITIES[_index-1] : string.Empty, Game.instance.text.GetText(string.Format("item_quality_{0}", _index - 1)));
				}
				break;
			}

			button.onToggled += OnSelected;
			UpdateUI();
		}

		protected override void OnDestroy() {
			base.OnDestroy();

			button.onToggled -= OnSelected;
		}

		protected override void OnUpdateUI ()
		{
			if (button.isToggled != isSelected) {
				button.isToggled = isSelected;
			}

			checkmark.gameObject.SetActive(isSelected);

			if(_filterType == FilterType.Level && !filterData.isUserInTradeRange){
				filterText.fontSharedMaterial = disabledMaterial;
				filterText.color = new Color(1,1,1,0.7f);
				button.image.color = disabledColor;
			} else {
				filterText.fontSharedMaterial = defaultMaterial;
				filterText.color = isSelected ? Color.white : new Color(1,1,1,0.7f);
				button.image.color = defaultColor;
			}
		}

		/// <summary>
		/// Sets the state only when it differs, so onToggle isn't raised again for a row that is
		/// already in the wanted state. This is what stops the group's handlers from calling back
		/// and forth forever.
		/// </summary>
		public void ToggleTo(bool isToggled) {

			if (isSelected != isToggled) {
				isSelected = isToggled;
			}

			// An out-of-range level row is forced back to untoggled even if its data is already
			// off, so the button can't show as on.
			if (button.isToggled && _filterType == FilterType.Level && !filterData.isUserInTradeRange) {
				button.isToggled = false;
			}
		}

		private void OnSelected() {

			// A click on an out-of-range level row shows the error message and forces the row off.
			// Any other row flips its state.
			if(_filterType == FilterType.Level && !filterData.isUserInTradeRange) {
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("trade_out_of_range"), InfoPanel.MessageType.Error);
				ToggleTo(false);
			} else {
				isSelected = !isSelected;
			}

		}
	}
}
