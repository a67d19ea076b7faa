/*
 * Labels the nine customization filter tabs, maps customization family keys to the filter control
 * on each tab, and, when the selected tab changes, stores the choice for the current user and
 * raises RefreshCallback, which AvatarControl uses to open its panel and refresh cards.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Bellanor {

	public class AvatarFiltersControl : Control {

		public ButtonsToggleController toggleGroup;
		public System.Action RefreshCallback;

		public Dictionary<string, AvatarFilterControl> filters;

		public const string T_SKIN = "skin";
		public const string T_EYE = "eye";
		public const string T_HAIR = "hair";
		public const string T_TOP = "top";
		public const string T_BOTTOM = "bottom";
		public const string T_HEAD = "head";
		public const string T_FACE = "face";
		public const string T_BACK = "back";
		public const string T_HAND = "hand";

		#region Properties

		/// <summary>
		/// Reads the selected toggle, so it needs a tab to be selected.
		/// </summary>
		public string currentFilter { get { return toggleGroup.selected.userData; } }

		#endregion

		#region Init/Destroy

		protected override void Start()
		{
			base.Start();

			toggleGroup.OnChange += OnSelectedFilterChange;
			// Labels are assigned by index, so the toggle order in the group has to match this
			// list.
			toggleGroup.toggles[0].text = Game.instance.text.GetText("customization_skin", true, true);
			toggleGroup.toggles[1].text = Game.instance.text.GetText("customization_eyes", true, true);
			toggleGroup.toggles[2].text = Game.instance.text.GetText("customization_hair", true, true);
			toggleGroup.toggles[3].text = Game.instance.text.GetText("customization_top", true, true);
			toggleGroup.toggles[4].text = Game.instance.text.GetText("customization_bottom", true, true);
			toggleGroup.toggles[5].text = Game.instance.text.GetText("customization_head", true, true);
			toggleGroup.toggles[6].text = Game.instance.text.GetText("customization_face", true, true);
			toggleGroup.toggles[7].text = Game.instance.text.GetText("customization_back", true, true);
			toggleGroup.toggles[8].text = Game.instance.text.GetText("customization_hands", true, true);

			// Family keys used by AvatarControl to find a family's alert image. Face and tattoo
			// share tab 6, and cape and wings share tab 7, so those pairs share one alert.
			filters = new Dictionary<string, AvatarFilterControl>();
			filters.Add("color_skin", toggleGroup.toggles[0].GetComponent<AvatarFilterControl>());
			filters.Add("color_eyes", toggleGroup.toggles[1].GetComponent<AvatarFilterControl>());
			filters.Add("color_hair", toggleGroup.toggles[2].GetComponent<AvatarFilterControl>());
			filters.Add("color_shirt", toggleGroup.toggles[3].GetComponent<AvatarFilterControl>());
			filters.Add("color_pants", toggleGroup.toggles[4].GetComponent<AvatarFilterControl>());
			filters.Add("hat", toggleGroup.toggles[5].GetComponent<AvatarFilterControl>());
			filters.Add(T_FACE, toggleGroup.toggles[6].GetComponent<AvatarFilterControl>());
			filters.Add("tattoo", toggleGroup.toggles[6].GetComponent<AvatarFilterControl>());
			filters.Add("cape", toggleGroup.toggles[7].GetComponent<AvatarFilterControl>());
			filters.Add("wings", toggleGroup.toggles[7].GetComponent<AvatarFilterControl>());
			filters.Add("leftArm", toggleGroup.toggles[8].GetComponent<AvatarFilterControl>());
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			toggleGroup.OnChange -= OnSelectedFilterChange;
		}

		#endregion

		#region Private API

		private void OnSelectedFilterChange()
		{
			// Stored under a key that holds the user's id, for example "<id>:AvatarFilter", and
			// flushed at once.
			Game.instance.gameCookie.SetString(Game.instance.user.Id + ":AvatarFilter", currentFilter);
			Game.instance.gameCookie.Flush();
			RefreshCallback.Fire();
		}

		#endregion
	}
}
