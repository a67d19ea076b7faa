/*
 * Manages the filter tab group. Attach labels the toggles with localized text and listens for
 * changes; each change saves the tab per user, fires RefreshCallback and records the filter as
 * seen. RefreshFilters enables every toggle and restores the saved tab, and Detach marks unseen
 * modules of visited types as seen.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
  public class ModuleFiltersControl : Control
  {
    public ButtonsToggleController toggleGroup;
    public System.Action RefreshCallback;

    // Common used filters strings and constants
    public const string T_WORKSTATIONS = "workstation";
    public const string T_RESOURCES = "resource";
    public const string T_STORAGE = "storage";
    public const string T_RACKS = "rack";
    public const string T_FLOOR = "floor";
    public const string T_OBJECT = "object";
    public const string T_WALL = "wall";
    public const string T_EXTERIOR = "exterior";

    public const string T_SHOP_FLOOR = "shopfloor";
    public const string T_SHOP_WALL = "shopwall";

    /// <summary>
    /// Filter keys opened while this control exists, read by UpdateNotification.
    /// </summary>
    List<string> seenFilters = new List<string>();

    /// <summary>
    /// userData holds the key each ModuleFilterControl derives from its object name.
    /// </summary>
    public string currentFilter { get { return toggleGroup.selected.userData; } }

    public override void Attach()
    {
      base.Attach();

      // Labels are assigned by position, so the group needs at least ten toggles in this order;
      // fewer makes the indexing throw.
      toggleGroup.toggles[0].text = Game.instance.text.GetText("modules");
      toggleGroup.toggles[1].text = Game.instance.text.GetText( "resources");
      toggleGroup.toggles[2].text = Game.instance.text.GetText( T_STORAGE);
      toggleGroup.toggles[3].text = Game.instance.text.GetText( "racks"); 
      toggleGroup.toggles[4].text = Game.instance.text.GetText( "floordeco");
      toggleGroup.toggles[5].text = Game.instance.text.GetText("interiordeco");
      toggleGroup.toggles[6].text = Game.instance.text.GetText("walldeco");
      toggleGroup.toggles[7].text = Game.instance.text.GetText("exteriordeco");
      toggleGroup.toggles[8].text = Game.instance.text.GetText(T_SHOP_FLOOR);
      toggleGroup.toggles[9].text = Game.instance.text.GetText(T_SHOP_WALL);

      toggleGroup.OnChange += OnSelectedFilterChange;
    }

    public override void Detach()
    {
      base.Detach();

      toggleGroup.OnChange -= OnSelectedFilterChange;

      // Only with a player HUD present are visited tabs turned into seen modules.
      if (Game.instance.playerHud != null)
      {
          UpdateNotification();
      }
    }

    void OnSelectedFilterChange()
    {
      // Keyed by user Id so each account restores its own last tab; Flush writes the value out
      // right away.
      Game.instance.gameCookie.SetString(Game.instance.user.Id + ":ModulesFilter", currentFilter);
      Game.instance.gameCookie.Flush();

      Utils.Fire(RefreshCallback);

      // Kept free of duplicates, since the same tab can be selected many times.
      if(!seenFilters.Contains(currentFilter))
      {
        seenFilters.Add(currentFilter);
      }
    }

    public void RefreshFilters()
    {
      foreach (var toggle in toggleGroup.toggles)
      {
        toggle.isEnabled = true;
      }

      var cookieFilter = Game.instance.gameCookie.GetString(Game.instance.user.Id + ":ModulesFilter", string.Empty);

      if(!string.IsNullOrEmpty(cookieFilter))
      {
        // SingleOrDefault throws if two toggles share the key; a saved key matching none falls
        // back to the first toggle, as does an empty cookie.
        var cookieToggle = toggleGroup.toggles.SingleOrDefault(x => x.userData == cookieFilter);

        if(cookieToggle != null)
        {
          toggleGroup.OnToggle(cookieToggle);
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

    void UpdateNotification()
    {
      if(Game.instance.recentUnlockManager.hasNotSeenModules)
      {
        // Iterates a ToList snapshot while calling SetSeen on the manager.
        var modules = Game.instance.recentUnlockManager.modules.GetList().ToList();

        foreach (var module in modules) 
        {
          // A module counts as seen only if a tab with its type key was opened during this
          // control's lifetime.
          if (seenFilters.Contains(module.type)) 
          {
            Game.instance.recentUnlockManager.modules.SetSeen(module);
          }
        }
      }
    }
  }
}
