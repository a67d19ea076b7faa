/*
 * Builds the card list for the module shop screen from whichever filter tab is selected.
 * RefreshItems reads the filter key through moduleControl.moduleFilters, collects either module
 * definitions or shop customization products, sorts modules with a chain of comparison methods and
 * hands the result to listView through SwapData. The sort chain starts at
 * FilterByFromGemPackAndInLimbo, falls through to FilterBySoldOut and then branches on
 * _filterType, which RefreshItems sets just before sorting. moduleControl has to be assigned
 * before RefreshItems runs, and Attach and Detach pair the list selection subscription that
 * forwards picks through onModuleCardSelected.
 */
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
  public class ModuleCardsControl : Control
  {
    public ListView listView;
    public System.Action<object> onModuleCardSelected;
    /// <summary>
    /// Chooses the last stage of the sort chain in FilterBySoldOut; RefreshItems assigns it on each
    /// module refresh before sorting.
    /// </summary>
    enum FilterType
    {
      resource,
      levelRequirement,
      discipline,
      level,
    }
    FilterType _filterType;

        public ModuleCardsControl()
        {
        }

        public ModuleControl moduleControl
    {
      get;
      set;
    }
    /// <summary>
    /// Reads through the owning ModuleControl, so it throws a NullReferenceException if
    /// moduleControl has not been set.
    /// </summary>
    string currentFilter
    {
      get
      {
        return moduleControl.moduleFilters.currentFilter;
      }
    }
    public override void Attach()
    {
      base.Attach();
      // Detach removes this same handler, so re-attaching does not stack duplicate subscriptions.
      listView.onObjectSelected += OnSelectedObjectChange;
    }
    public override void Detach()
    {
      base.Detach();
      listView.onObjectSelected -= OnSelectedObjectChange;
    }

    /// <summary>
    /// Rebuilds the whole list from current user state; ModuleControl calls it from
    /// OnRefreshCallback when the filter group fires RefreshCallback.
    /// </summary>
    public void RefreshItems()
    {
      var user = Game.instance.user;

      // Users who may not scroll modules get a list with scrolling disabled; otherwise horizontal
      // scrolling is enabled.
      if( !user.CanScrollModules() )
      {
        listView.DisableScroll();
      }
      else
      {
        listView.EnableHScroll();
      }

      var levelFilteredModules = new List<ModuleData>();
      var levelFilteredProducts = new List<ShopCustomizationData>();

      // A forced purchase overrides the filter: the module list holds just that one module,
      // whatever tab is selected.
      if ( Game.instance.user.ForcedModuleToBuy != null )
      {
        var module = Game.instance.data.FindModule(Game.instance.user.ForcedModuleToBuy);

        levelFilteredModules.Add( module );
      }  
      else
      {
        var userLevel = (long)Game.instance.user.Level;
        // Every module branch keeps only entries with maximum above zero; a filter key matching no
        // case leaves both lists empty, so the list shows nothing.
        switch (currentFilter)
        {
            // Resource modules are listed with no level check, unlike the decoration tabs below,
            // which admit a module when the user's level reaches its levelRequirement or
            // ModuleIsPackageOnlyAndInLimbo returns true.
            case ModuleFiltersControl.T_RESOURCES:
                // shows all resource type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    Game.instance.data.FindModuleSpeciality(x).speciality ==
                        ModuleSpecialityData.Speciality.Resource && x.maximum > 0));
                break;
            case ModuleFiltersControl.T_FLOOR:
                // shows floor type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    x.type == ModuleFiltersControl.T_FLOOR &&
                        (
                            userLevel >= x.levelRequirement ||
                            Module.ModuleIsPackageOnlyAndInLimbo(x)
                        ) &&
                        Game.instance.data.FindModuleSpeciality(x).speciality ==
                            ModuleSpecialityData.Speciality.Appeal && x.maximum > 0));
                break;
            // Interior objects accept Appeal plus six multiplier specialities; floor and wall
            // accept only Appeal, and exterior checks no speciality at all.
            case ModuleFiltersControl.T_OBJECT:
                // shows interior type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    x.type == ModuleFiltersControl.T_OBJECT &&
                        (
                            userLevel >= x.levelRequirement ||
                            Module.ModuleIsPackageOnlyAndInLimbo(x)
                        ) &&
                        (
                            Game.instance.data.FindModuleSpeciality(x).speciality ==
                                ModuleSpecialityData.Speciality.Appeal ||
                            Game.instance.data.FindModuleSpeciality(x).speciality ==
                                ModuleSpecialityData.Speciality.CraftMultiplier ||
                            Game.instance.data.FindModuleSpeciality(x).speciality ==
                                ModuleSpecialityData.Speciality.FusionMultiplier ||
                            Game.instance.data.FindModuleSpeciality(x).speciality ==
                                ModuleSpecialityData.Speciality.FusionSuccessMultiplier ||
                            Game.instance.data.FindModuleSpeciality(x).speciality ==
                                ModuleSpecialityData.Speciality.HealMultiplier ||
                            Game.instance.data.FindModuleSpeciality(x).speciality ==
                                ModuleSpecialityData.Speciality.MasteryMultiplier ||
                            Game.instance.data.FindModuleSpeciality(x).speciality ==
                                ModuleSpecialityData.Speciality.QuestMultiplier) && x.maximum > 0));
                break;
            case ModuleFiltersControl.T_WALL:
                // shows wall type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    x.type == ModuleFiltersControl.T_WALL &&
                        (
                            userLevel >= x.levelRequirement ||
                            Module.ModuleIsPackageOnlyAndInLimbo(x)
                        ) &&
                        Game.instance.data.FindModuleSpeciality(x).speciality ==
                            ModuleSpecialityData.Speciality.Appeal && x.maximum > 0));
                break;
            case ModuleFiltersControl.T_EXTERIOR:
                // shows exterior type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    x.type == ModuleFiltersControl.T_EXTERIOR &&
                        (
                            userLevel >= x.levelRequirement ||
                            Module.ModuleIsPackageOnlyAndInLimbo(x)
                        ) &&
                        x.maximum > 0));
                break;
            // Racks also need user.HasRecipeForItemType to accept the speciality's specialityUid,
            // so an EnergyBonus module stays hidden until that check passes.
            case ModuleFiltersControl.T_RACKS:
                // shows racks type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    (
                        userLevel >= x.levelRequirement ||
                            Module.ModuleIsPackageOnlyAndInLimbo(x)
                    ) &&
                    (
                    Game.instance.data.FindModuleSpeciality(x).speciality ==
                    ModuleSpecialityData.Speciality.EnergyBonus && x.maximum > 0
                    ) && user.HasRecipeForItemType(
                    Game.instance.data.FindModuleSpeciality(x).specialityUid)));
                break;
            // Storage, like resources, has no level requirement check.
            case ModuleFiltersControl.T_STORAGE:
                // shows storage type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    Game.instance.data.FindModuleSpeciality(x).speciality ==
                        ModuleSpecialityData.Speciality.Storage && x.maximum > 0));
                break;
            // Fusion modules appear only from user level 6, Discipline modules at any level; a
            // level 5 user therefore sees Discipline stations only.
            case ModuleFiltersControl.T_WORKSTATIONS:
                // shows workstation type modules
                levelFilteredModules.AddRange(Game.instance.data.FirstModules.Where(x =>
                    ((Game.instance.user.Level >= 6 &&
                        Game.instance.data.FindModuleSpeciality(x).speciality ==
                            ModuleSpecialityData.Speciality.Fusion) ||
                        Game.instance.data.FindModuleSpeciality(x).speciality ==
                            ModuleSpecialityData.Speciality.Discipline) &&
                    x.maximum > 0));
                break;
            // Shop tabs list customizations of the matching type that are either not exclusive or
            // already unlocked by the user.
            case ModuleFiltersControl.T_SHOP_FLOOR:
                levelFilteredProducts.AddRange(Game.instance.data.ShopCustomizations.Where(x =>
                    x.type == ShopCustomizationData.Type.Floor && (!x.exclusive ||
                    Game.instance.user.ShopCustomizations.IsUnlocked(x))
                ));
                break;
            case ModuleFiltersControl.T_SHOP_WALL:
                levelFilteredProducts.AddRange(Game.instance.data.ShopCustomizations.Where(x =>
                    x.type == ShopCustomizationData.Type.Wall && (!x.exclusive ||
                    Game.instance.user.ShopCustomizations.IsUnlocked(x))
                ));
                break;
        }
      }

      if (currentFilter == ModuleFiltersControl.T_SHOP_FLOOR || currentFilter == ModuleFiltersControl.T_SHOP_WALL)
      {
            // Products are passed in the order ShopCustomizations yields them, with no sorting.
            listView.SwapData(levelFilteredProducts.Select(x => (object)x).ToList(), true);
      }
      else
      {
        // Resources end up ordered by resourceIndex, workstations by discipline order, and every
        // other module tab by unseen status and cost.
        if (currentFilter != ModuleFiltersControl.T_WORKSTATIONS)
        {
          if (currentFilter == ModuleFiltersControl.T_RESOURCES)
          {
            _filterType = FilterType.resource;
          }
          else
          {
            _filterType = FilterType.levelRequirement;
          }
        }
        else
        {
          _filterType = FilterType.discipline;
        }

        levelFilteredModules.Sort(FilterByFromGemPackAndInLimbo);

        listView.SwapData(levelFilteredModules.Select(x => (object)x).ToList(), true);
      }
    }

    /// <summary>
    /// Workstation order: modules with fusionMax above zero first, then modules whose DisciplineUid
    /// has an unlocked worker, then ascending disciplineIndex. Two discipline stations where only
    /// one has an unlocked worker put that one first, whatever their indexes.
    /// </summary>
    int FilterByDiscipline(object a, object b)
    {
      var aModule = a as ModuleData;
      var bModule = b as ModuleData;

      if (aModule.fusionMax > 0 && bModule.fusionMax == 0)
      {
        return -1;
      }
      if (aModule.fusionMax == 0 && bModule.fusionMax > 0)
      {
        return 1;
      }


      var aIsActiveUnlockedDiscipline = Game.instance.user.HasUnlockedWorkerWithSpeciality(aModule.DisciplineUid);
      var bIsActiveUnlockedDiscipline = Game.instance.user.HasUnlockedWorkerWithSpeciality(bModule.DisciplineUid);

      if (aIsActiveUnlockedDiscipline && !bIsActiveUnlockedDiscipline)
      {
        return -1;
      }
      if (!aIsActiveUnlockedDiscipline && bIsActiveUnlockedDiscipline)
      {
        return 1;
      }

      return aModule.disciplineIndex.CompareTo(bModule.disciplineIndex);
    }
    /// <summary>
    /// Ascending levelRequirement, with ties broken by ascending level.
    /// </summary>
    int FilterByLevelRequirement(object a, object b)
    {
      var aModule = a as ModuleData;
      var bModule = b as ModuleData;

      if (aModule.levelRequirement > bModule.levelRequirement)
      {
        return 1;
      }
      if (aModule.levelRequirement < bModule.levelRequirement)
      {
        return -1;
      }
      return FilterByLevel(a, b);
    }
    int FilterByLevel(object a, object b)
    {
      var aModule = a as ModuleData;
      var bModule = b as ModuleData;

      return aModule.level.CompareTo(bModule.level);
    }
    /// <summary>
    /// Ascending resourceIndex.
    /// </summary>
    int FilterByResource(object a, object b)
    {
      var aModule = a as ModuleData;
      var bModule = b as ModuleData;

      return aModule.resourceIndex.CompareTo(bModule.resourceIndex);
    }

    /// <summary>
    /// First sort stage: a module whose levelRequirement is exactly 99 sorts before one with any
    /// other value; two with 99, or two without, fall through to FilterBySoldOut.
    /// </summary>
    int FilterByFromGemPackAndInLimbo(object a, object b)
    {
      var aModule = a as ModuleData;
      var bModule = b as ModuleData;

      if (aModule.levelRequirement == 99 
      && bModule.levelRequirement != 99)
      {
        return -1;
      }
      if (bModule.levelRequirement == 99 
      && aModule.levelRequirement != 99)
      {
        return 1;
      }

      return FilterBySoldOut(a, b);
    }

    /// <summary>
    /// Second stage: a module whose owned family count equals its maximum sorts after one that has
    /// not reached it. a with maximum 3 and 3 owned against b with maximum 2 and 1 owned returns 1,
    /// placing a after b. When both or neither are at maximum, _filterType picks the final
    /// comparison.
    /// </summary>
    int FilterBySoldOut(object a, object b)
    {
      var aModule = a as ModuleData;
      var bModule = b as ModuleData;

      if ( Game.instance.user.FindModuleFamilyCount( aModule.family ) == aModule.maximum 
      && Game.instance.user.FindModuleFamilyCount( bModule.family ) != bModule.maximum)
      {
        return 1;
      }
      if ( Game.instance.user.FindModuleFamilyCount( aModule.family ) != aModule.maximum 
      && Game.instance.user.FindModuleFamilyCount( bModule.family ) == bModule.maximum)
      {
        return -1;
      }

      switch (_filterType)
      {
        case FilterType.resource:
          return FilterByResource(a, b);
        case FilterType.level:
          return FilterByLevel(a, b);
        case FilterType.discipline:
          return FilterByDiscipline(a, b);
        case FilterType.levelRequirement:
            // levelRequirement, set for every module tab except resources and workstations, orders
            // by unseen status and then cost.
            return FilterByNewest(a, b);
      }
      
      return 0;
    }


    /// <summary>
    /// Modules with a gold price come before gem-only ones, gold prices ascending; when neither has
    /// gold, gem cost from Module.GetPurchaseGemCost decides. Gold 500 against gold 0 with 20 gems
    /// returns -1, so the gold module comes first.
    /// </summary>
    int FilterByCost(object a, object b)
    {
        var aModule = a as ModuleData;
        var bModule = b as ModuleData;

        var aGemCost = Module.GetPurchaseGemCost(aModule);
        var aGoldCost = aModule.costGold;
        var bGemCost = Module.GetPurchaseGemCost(bModule);
        var bGoldCost = bModule.costGold;

        if (aGoldCost > 0)
        {
            if (bGoldCost > 0)
            {
                return aGoldCost.CompareTo(bGoldCost);
            }
            return -1;
        }
        if (bGoldCost > 0)
        {
            return 1;
        }
        return aGemCost.CompareTo(bGemCost);
    }


    /// <summary>
    /// Comparing b to a reverses the bool order (false before true), so unseen modules come first:
    /// a unseen and b seen gives false.CompareTo(true), which is -1. Ties go to FilterByCost.
    /// </summary>
    int FilterByNewest(object a, object b)
    {
        var aModule = a as ModuleData;
        var bModule = b as ModuleData;

        var aHasNotSeen = Game.instance.recentUnlockManager.modules.HasNotSeen(aModule);
        var bHasNotSeen = Game.instance.recentUnlockManager.modules.HasNotSeen(bModule);

        var result = bHasNotSeen.CompareTo(aHasNotSeen);

        return result == 0 ? FilterByCost(a, b) : result;
    }
    /// <summary>
    /// Forwards the list's SelectedObject only when someone is subscribed; ModuleControl's handler
    /// then ignores null selections.
    /// </summary>
    void OnSelectedObjectChange()
    {
      if(onModuleCardSelected != null)
      {
        Utils.Fire(onModuleCardSelected, listView.SelectedObject);
      }
    }
  }
}
