namespace Bellanor
{
	public class ViewDetail : View
	{
		public System.Action<object> customEvent;				// custom item call back to override

		/// <summary>
		/// Item is source item to display
		/// </summary>
		public object item { get; set; }

		/// <summary>
		/// Hero is source hero to display
		/// </summary>
		public object hero { get; set; }

		/// <summary>
		/// Module is source module to display
		/// </summary>
		public object module { get; set; }

		/// <summary>
		/// Building is source building name to display
		/// </summary>
		public object building { get; set; }

		/// <summary>
		/// Worker is source worker to display
		/// </summary>
		public object worker { get; set; }

		/// <summary>
		/// Shopkeeper is source visitor to display
		/// </summary>
		public object shopkeeper { get; set; }

		/// <summary>
		/// Is passby shopkeper
		/// </summary>
		public bool isPassByShopkeeper { get; set; }

		/// <summary>
		/// Shop Level is a special shop data to display
		/// </summary>
		public object shopLevel { get; set; }

		/// <summary>
		/// Remain the view alive when leving the window by clicking around.
		/// </summary>
		public bool ignoreUnselect { get; set; }

		/// <summary>
		/// The view is a popup that can keey the content below
		/// </summary>
		public bool isPopup { get; set; }

		/// <summary>
		/// On exiting the window, the backend will not try to destroy it, as somebody else did (for exemple the call view has destroy the details window,
		/// which have his parent)
		/// </summary>
		public bool hasBeenDestroyed { get; set; }

		/// <summary>
		/// Equipped item overlay on detail window. Already passed thought a call prefab that will change what he display
		/// </summary>
		public bool isEquippedHeroItem { get; set; }

		/// <summary>
		/// Overlay for building with max improvement
		/// </summary>
		public bool isMaxed { get; set; }
		
		/// <summary>
		/// Opens up the hero's details page to the pvp abilities tab.
		/// </summary>
		public bool openOnPvPAbilitiesTab { get; set; } 
		
		/// <summary>
		/// Some detail had custom event for the callview in case of tutorial mainly
		/// </summary>
		public bool isAttachedToCustomEvent { get; set; } 

		public DetailItemControl itemPrefab;
		public DetailModuleControl modulePrefab;
		public DetailBuildingControl buildingPrefab;
		public DetailHeroControl heroPrefab;
		public DetailWorkerControl workerPrefab;
		public DetailUpgradeShopControl shopPrefab;
		public DetailShopkeeperControl shopkeeperPrefab;
		
		protected override void OnViewInit()
		{
			base.OnViewInit();
		}

		bool _wasShowingRankingsAndSettings;
		
		protected override void OnViewShutdown()
		{
			base.OnViewShutdown();
			
			Game.instance.playerHud.forceShowSettingsAndRankings = _wasShowingRankingsAndSettings;
			
			if(!hasBeenDestroyed)
			{
				if (isPopup)
				{
					WindowManager.instance.RemovePopupWindow(null);
				}
				else
				{
					WindowManager.instance.RemoveCurrentFullScreenWindow();
				}
			}
		}

		protected override void OnViewShow()
		{
			base.OnViewShow();

			_wasShowingRankingsAndSettings = Game.instance.playerHud.forceShowSettingsAndRankings;
			Game.instance.playerHud.forceShowSettingsAndRankings = false;
			
			if (item != null)
			{
				DetailItemControl cloneItemControl = Control.Clone<DetailItemControl>(itemPrefab, false);
				cloneItemControl.isEquippedHeroItem = isEquippedHeroItem;
				cloneItemControl.data = item;
				cloneItemControl.view = this;
						
				SetFullscreenOrPopup(cloneItemControl, isPopup);
			}
			else if (module != null)
			{
				DetailModuleControl cloneModuleControl = Control.Clone<DetailModuleControl>(modulePrefab, false);
				cloneModuleControl.data = module;
				cloneModuleControl.view = this;
						
				SetFullscreenOrPopup(cloneModuleControl);
			}
			else if (building != null)
			{
				DetailBuildingControl cloneBuildingControl = Control.Clone<DetailBuildingControl>(buildingPrefab, true);
				cloneBuildingControl.isMaxed = isMaxed;
				cloneBuildingControl.data = building;
				cloneBuildingControl.view = this;
						
				SetFullscreenOrPopup(cloneBuildingControl);
			}
			else if (hero != null)
			{
				DetailHeroControl cloneHeroControl = Control.Clone<DetailHeroControl>(heroPrefab, false);
				cloneHeroControl.data = hero;
				cloneHeroControl.view = this;
				if( openOnPvPAbilitiesTab)
				{
					cloneHeroControl.pvpPowersButton.isToggled = true;
				}
				else
				{
					cloneHeroControl.equipmentsButton.isToggled = true;
				}

				SetFullscreenOrPopup(cloneHeroControl);
			}
			else if (worker != null)
			{
				DetailWorkerControl cloneWorkerControl = Control.Clone<DetailWorkerControl>(workerPrefab, true);
				cloneWorkerControl.data = worker;
				cloneWorkerControl.view = this;
						
				SetFullscreenOrPopup(cloneWorkerControl);
			}
			else if (shopkeeper != null)
			{
				DetailShopkeeperControl cloneShopkeeperControl = Control.Clone<DetailShopkeeperControl>(shopkeeperPrefab, false);
				cloneShopkeeperControl.isPassBy = isPassByShopkeeper;
				cloneShopkeeperControl.cMember = shopkeeper as CityMember;
				cloneShopkeeperControl.view = this;
						
				SetFullscreenOrPopup(cloneShopkeeperControl);
			}
			else if (shopLevel != null)
			{
				DetailUpgradeShopControl cloneShopControl = Control.Clone<DetailUpgradeShopControl>(shopPrefab, false);
				cloneShopControl.data = shopLevel;
				cloneShopControl.view = this;
						
				SetFullscreenOrPopup(cloneShopControl);
			}
		}
		
		void SetFullscreenOrPopup(Control control, bool ignoreBlur = false) 
		{
			if (isPopup)
			{
				WindowManager.instance.SetPopupWindow(control, ignoreBlur, ignoreUnselect);
			}
			else
			{
				WindowManager.instance.SetFullScreenWindow(control, ignoreBlur, ignoreUnselect);
			}
		}

		protected override void OnViewHide()
		{
			base.OnViewHide();
		}
	}
}
