/*
 * Hosts the module screen. Initialize clones the card list shell once and places the banner, card
 * list and filter tabs inside it; Attach wires close buttons, back-references and events; Shutdown
 * unwinds them. Filter changes reach moduleCards.RefreshItems through OnRefreshCallback, and card
 * picks bubble out through onModuleCardSelected. Initialize has to run before Attach, which
 * dereferences every clone.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Bellanor
{
  public class ModuleControl : Control
  {
    public CardsListHalfControl cardsListPrefab;
    CardsListHalfControl cardsList;

    public ModuleCardsControl moduleCardsPrefab;
    public ModuleCardsControl moduleCards
    {
      get;
      set;
    }

    public ModuleFiltersControl moduleFiltersPrefab;
    public ModuleFiltersControl moduleFilters { get; set; }

    public ModuleBannerControl bannerPrefab;
    ModuleBannerControl bannerControl;

    public System.Action<object> onModuleCardSelected;

    public override void Attach()
    {
      base.Attach();

      cardsList.backgroundExitButton.onClick.AddListener(OnCloseClick);
      cardsList.exitButton.onClick.AddListener(OnCloseClick);

      cardsList.Attach();

      bannerControl.moduleControl = this;
      bannerControl.Attach();

      moduleCards.onModuleCardSelected += OnModuleCardSelected;
      // Set before moduleCards is used, because its currentFilter reads this control's
      // moduleFilters.
      moduleCards.moduleControl = this;
      moduleCards.Attach();

      moduleFilters.RefreshCallback += OnRefreshCallback;
      moduleFilters.Attach();

      if(Game.instance.playerHud != null)
      {
        // Both counters are raised once per Attach and lowered by the same amount in Shutdown,
        // which checks playerHud the same way, so opening and closing stay balanced.
        Game.instance.playerHud.shortMenu += 1;
        moduleFilters.RefreshFilters();
      }
      Game.instance.disconnectMode += 1;
    }

    protected override void Initialize()
    {
      base.Initialize();

      // Each null check lets Initialize run again without making a second clone.
      if(cardsList == null)
      {
        cardsList = Control.Clone<CardsListHalfControl>(cardsListPrefab, false);
        cardsList.SetParent(this);
      }

      if(bannerControl == null)
      {
        bannerControl = Control.Clone<ModuleBannerControl>(bannerPrefab, false);
        bannerControl.SetParent(cardsList);
      }  
     
      if (moduleCards == null)
      {
        moduleCards = Control.Clone<ModuleCardsControl>(moduleCardsPrefab, false);
        moduleCards.SetParent(cardsList.cardsPanel);
      }

      if (moduleFilters == null)
      {
        moduleFilters = Control.Clone<ModuleFiltersControl>(moduleFiltersPrefab, false);
        moduleFilters.SetParent(cardsList.contextPanel);
      }
    }
    protected override void Shutdown()
    {
        base.Shutdown();

        // Closes the ViewModules view if one is open, before the listeners and subscriptions are
        // removed.
        var viewChest = Game.instance.views.GetView<ViewModules>();
        if (viewChest != null)
        {
            viewChest.ViewClose();
        }
        cardsList.backgroundExitButton.onClick.RemoveListener(OnCloseClick);
        cardsList.exitButton.onClick.RemoveListener(OnCloseClick);

        cardsList.Detach();

        bannerControl.Detach();

        moduleCards.onModuleCardSelected -= OnModuleCardSelected;
        moduleCards.Detach();

        moduleFilters.RefreshCallback -= OnRefreshCallback;
        moduleFilters.Detach();

        if (Game.instance.playerHud != null)
        {
          Game.instance.playerHud.shortMenu -= 1;
        }
        Game.instance.disconnectMode -= 1;
    }

    void OnCloseClick()
    {
      WindowManager.instance.RemoveCurrentFullScreenWindow();
    }
    
    void OnModuleCardSelected(object iiCardData)
    {
      // Null selections stop here, so subscribers only ever receive card data.
      if(iiCardData == null)
      {
        return;
      }

      Utils.Fire(onModuleCardSelected, iiCardData);
    }

    void OnRefreshCallback()
    {
      moduleCards.RefreshItems();
    }
  }
}
