/*
 * One filter tab button. Its filter key comes from the GameObject name and is copied into
 * selectionButton.userData in Awake, where ModuleFiltersControl reads it as the current filter.
 * When the button is enabled, OnButtonEnabled refreshes interactability and shows the notification
 * marker if unseen modules of this type exist; clicking hides the marker again.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

namespace Bellanor
{
  public class ModuleFilterControl : ObjectControl
  {
    public Image filterImage;
    public string filter
    {
      get
      {
        // Second underscore-separated part of the name: a name like Tab_floor gives "floor", and a
        // name without an underscore throws IndexOutOfRangeException.
        return name.Split('_')[1];
      }
    }

    public ButtonToggleController selectionButton;

    public Sprite selectedBackground;
    public Sprite unselectedBackground;

    public Image notification;

    protected override void Awake()
    {
      base.Awake();

      // Copied once, so renaming the object later does not change the key the toggle group sees.
      selectionButton.userData = filter;

      selectionButton.onEnabled += OnButtonEnabled;
      selectionButton.onClick.AddListener(OnClick);
    }

    protected override void OnDestroy()
    {
      base.OnDestroy();

      filterImage.sprite = null;

      selectionButton.onEnabled -= OnButtonEnabled;
    }

    protected override void OnUpdateUI()
    {
      // From user level 4 every enabled tab is interactable; below that, ModulesAvailableInFilter
      // must also find something to show.
      selectionButton.interactable = selectionButton.isEnabled && (Game.instance.user.Level >= 4 || ModulesAvailableInFilter());
    }

    private void OnButtonEnabled()
    {
      UpdateUI();
      // The marker needs both the global unseen flag and an unseen module of this tab's type.
      notification.gameObject.SetActive(Game.instance.recentUnlockManager.hasNotSeenModules && Game.instance.recentUnlockManager.hasNotSeenModuleType(filter));
    }

    private void OnClick()
    {
      notification.gameObject.SetActive(false);
    }

    private bool ModulesAvailableInFilter()
    {
        // Resource, rack, storage and workstation tabs count as available without looking at data;
        // the four decoration tabs need at least one qualifying module, and any other key, such as
        // the shop tabs, returns false, so those stay non-interactable below level 4.
        switch(filter)
        {
            case ModuleFiltersControl.T_RESOURCES:
                return true;
            case ModuleFiltersControl.T_RACKS:
                return true;
            case ModuleFiltersControl.T_STORAGE:
                return true;
            case ModuleFiltersControl.T_WORKSTATIONS:
                return true;
            case ModuleFiltersControl.T_FLOOR:
                return Game.instance.data.FirstModules.Where(x => x.type == ModuleFiltersControl.T_FLOOR && ((Game.instance.user.Level >= x.levelRequirement || Module.ModuleIsPackageOnlyAndInLimbo(x)) && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0)).Count() > 0;
            case ModuleFiltersControl.T_OBJECT:
                return Game.instance.data.FirstModules.Where(x => x.type == ModuleFiltersControl.T_OBJECT && ((Game.instance.user.Level >= x.levelRequirement || Module.ModuleIsPackageOnlyAndInLimbo(x)) && (Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal || Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.CraftMultiplier || Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.QuestMultiplier) && x.maximum > 0)).Count() > 0;
            case ModuleFiltersControl.T_WALL:
                return Game.instance.data.FirstModules.Where(x => x.type == ModuleFiltersControl.T_WALL && ((Game.instance.user.Level >= x.levelRequirement || Module.ModuleIsPackageOnlyAndInLimbo(x)) && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0)).Count() > 0;
            case ModuleFiltersControl.T_EXTERIOR:
                return Game.instance.data.FirstModules.Where(x => x.type == ModuleFiltersControl.T_EXTERIOR && ((Game.instance.user.Level >= x.levelRequirement || Module.ModuleIsPackageOnlyAndInLimbo(x)) && Game.instance.data.FindModuleSpeciality(x).speciality == ModuleSpecialityData.Speciality.Appeal && x.maximum > 0)).Count() > 0;
        }

        return false;
    }
  }
}
