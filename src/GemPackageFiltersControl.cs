/*
 * Drives a three-toggle filter bar for the store and remembers the chosen filter for each user.
 * Start labels the toggles from localized text, subscribes to the group's change event and calls
 * RefreshFilters. RefreshFilters selects the gems toggle when ForceFilterGems is set, otherwise
 * the filter saved in the game cookie, and otherwise the first toggle. Each change saves the
 * selected toggle's userData, flushes the cookie and fires RefreshCallback so the owner can reload
 * its items.
 */
using System;
using UnityEngine.Events;

using System.Linq;


namespace Bellanor
{
    public class GemPackageFiltersControl :Control
    {
        public ButtonsToggleController toggleGroup;
        public Action RefreshCallback;

        public const string FEATURED = "featured";
        public const string PACKS = "packs";
        public const string GEMS = "gems";

        public string currentFilter 
        { 
            get{
                return toggleGroup.selected.userData;
            }
        }

        /// <summary>
        /// Static so another screen can set it before this control starts; RefreshFilters uses it
        /// once and resets it to false.
        /// </summary>
        public static bool ForceFilterGems = false;

        protected override void Start()
        {
            base.Start();

            toggleGroup.OnChange += OnSelectedFilterChange;

            // Toggles are addressed by position: 0 featured, 1 packs, 2 gems, matching the forced
            // and fallback choices in RefreshFilters.
            toggleGroup.toggles[0].text = Game.instance.text.GetText("store_featured");
            toggleGroup.toggles[1].text = Game.instance.text.GetText("store_packs");
            toggleGroup.toggles[2].text = Game.instance.text.GetText("store_gems");

            RefreshFilters();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            toggleGroup.OnChange -= OnSelectedFilterChange;

        }

        private void OnSelectedFilterChange()
        {

            // The key is prefixed with the user id so each account keeps its own last filter, e.g.
            // "42:PackagesFilter".
            Game.instance.gameCookie.SetString(Game.instance.user.Id + ":PackagesFilter",this.currentFilter);
            Game.instance.gameCookie.Flush();

            RefreshCallback.Fire();
        }

        public void RefreshFilters()
        {
            foreach(var t in toggleGroup.toggles)
            {
                t.isEnabled = true;
            }
            if(ForceFilterGems)
            {
                toggleGroup.OnToggle(toggleGroup.toggles[2]);
                ForceFilterGems = false;
            }
           else 
            {
                string lastShown = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":PackagesFilter", string.Empty);

                
                if(!string.IsNullOrEmpty(lastShown))
                {
                    // SingleOrDefault throws if two toggles share the saved userData; if none
                    // matches it yields null and the first toggle is used.
                    ButtonToggleController filter = toggleGroup.toggles.SingleOrDefault( x => x.userData == lastShown ); 
                    if(filter != null)
                    {
                        toggleGroup.OnToggle(filter);
                    }
                    else 
                    {
                        toggleGroup.OnToggle(toggleGroup.toggles[0]);
                    }
                }
                else{
                    toggleGroup.OnToggle(toggleGroup.toggles[0]);
                }
            }
        }

    }

}
