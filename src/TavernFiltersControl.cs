/*
 * Runs the tavern's filter toggle group. Attach subscribes to the group's change event and labels
 * the first five toggles by index. RefreshFilters re-enables every toggle and reselects the filter
 * saved in the game cookie. Each later selection change writes the chosen key back to the cookie
 * and fires RefreshCallback.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class TavernFiltersControl : Control
    {
        public ButtonsToggleController toggleGroup;

        public Action RefreshCallback;

        public string currentFilter
        {
            // The key is the selected toggle's userData string.
            get { return toggleGroup.selected.userData; }
        }

        public const string T_RECENT = "recent";
        public const string T_NORMAL = "normal";
        public const string T_TIER1 = "tier1";
        public const string T_TIER2 = "tier2";
        public const string T_TIER3 = "tier3";

        #region Controls Lifecycle
        public override void Attach()
        {
            base.Attach();
            toggleGroup.OnChange += OnSelectedFilterChange;
            toggleGroup.toggles[0].text = string.Empty;
            toggleGroup.toggles[1].text = "321";
            toggleGroup.toggles[2].text = "T1";
            toggleGroup.toggles[3].text = "T2";
            toggleGroup.toggles[4].text = "T3";
        }

        public override void Detach()
        {
            base.Detach();
            toggleGroup.OnChange -= OnSelectedFilterChange;
        }
        #endregion

        #region Callback Handlers
        void OnSelectedFilterChange()
        {
            // The cookie key starts with the user's id, so each user keeps their own saved filter.
            Game.instance.gameCookie.SetString(Game.instance.user.Id + ":TavernFilter", currentFilter);
            Game.instance.gameCookie.Flush();

            RefreshCallback.Fire();
        }
        #endregion

        public void RefreshFilters()
        {
            // Every toggle is enabled before one is selected.
            foreach (var toggle in toggleGroup.toggles)
            {
                toggle.isEnabled = true;
            }

            var cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":TavernFilter", string.Empty);
            if (!string.IsNullOrEmpty(cookieFilter))
            {
                // SingleOrDefault throws if two toggles share the saved key. A saved key that
                // matches no toggle falls back to the first toggle, just as an empty or missing
                // cookie value does.
                var toggle = toggleGroup.toggles.SingleOrDefault(x => x.userData == cookieFilter);
                if (toggle != null)
                {
                    toggleGroup.OnToggle(toggle);
                }
                else
                {
                    toggleGroup.OnToggle(toggleGroup.toggles[0]);
                }
            }
            else
            {
                toggleGroup.OnToggle(toggleGroup.toggles[0]);
            }
        }
    }
}
