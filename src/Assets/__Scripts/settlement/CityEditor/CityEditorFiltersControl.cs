/*
 * Drives the city editor's filter toggle bar. Start labels five toggles with localized text and
 * maps filter keys to the filter controls on those toggles. Each selection change saves the
 * selected toggle's user data under a per-user cookie key, then fires RefreshCallback so the owner
 * can redraw.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor
{
	public class CityEditorFiltersControl : Control
	{
	    public ButtonsToggleController toggleGroup;
        public Action RefreshCallback;

        /// <summary>
        /// Built in Start, so it is null before then; keys follow the toggle order, so "workers" is
        /// toggle 2 and "heroes" is toggle 3.
        /// </summary>
        public Dictionary<string, CityEditorFilterControl> filters;

	    /// <summary>
	    /// Reads the selected toggle's userData, so the value saved and reported comes from the
	    /// toggle setup, not from the keys of the filters dictionary.
	    /// </summary>
	    public string currentFilter
	    {
	        get
	        {
                return toggleGroup.selected.userData;
	        }
	    }

        protected override void Start ()
        {
	        base.Start();

	        toggleGroup.OnChange += OnSelectedFilterChange;

            // Indices 0 to 4 require the group to hold at least five toggles in this order; with
            // fewer, this throws.
            toggleGroup.toggles[0].text = Game.instance.text.GetText("city_customization_all", true, true);
            toggleGroup.toggles[1].text = Game.instance.text.GetText("city_customization_town", true, true);
            toggleGroup.toggles[2].text = Game.instance.text.GetText("city_customization_workers", true, true);
	        toggleGroup.toggles[3].text = Game.instance.text.GetText("city_customization_heroes", true, true);
            toggleGroup.toggles[4].text = Game.instance.text.GetText("city_customization_resources", true, true);

            filters = new Dictionary<string, CityEditorFilterControl>();
            filters.Add("all", toggleGroup.toggles[0].GetComponent<CityEditorFilterControl>());
            filters.Add("town", toggleGroup.toggles[1].GetComponent<CityEditorFilterControl>());
            filters.Add("heroes", toggleGroup.toggles[3].GetComponent<CityEditorFilterControl>());
            filters.Add("workers", toggleGroup.toggles[2].GetComponent<CityEditorFilterControl>());
            filters.Add("resources", toggleGroup.toggles[4].GetComponent<CityEditorFilterControl>());
        }

        protected override void OnDestroy ()
        {
            base.OnDestroy();

            toggleGroup.OnChange -= OnSelectedFilterChange;
        }

        private void OnSelectedFilterChange()
        {
            // The key is prefixed with the user id so each account keeps its own filter, and Flush
            // follows every change.
            Game.instance.gameCookie.SetString(Game.instance.user.Id + ":CityEditorFilter", currentFilter);
            Game.instance.gameCookie.Flush();
            // The refresh fires after the save, so a listener reading the cookie or currentFilter
            // sees the new selection.
            Utils.Fire(RefreshCallback);
        }
	}
}
