/*
 * Runs the top player HUD: the animated gold and gem counters, the player name, a badge for the
 * most urgent limited-time offer, and the buttons for player details, gems, energy, settings,
 * rankings, cheats and screenshots. Start wires the HUD to the user's gold, gems, name, flag and
 * promotion change events and to the button clicks, and OnDestroy removes those links. Visibility
 * is set in layers: shortMenu and showGoldMode/showGemsMode map integers to a Mode, the force
 * flags keep single controls visible in short mode, and ShowUI switches everything at once for
 * screenshot mode. UpdateSpecialOffer chooses which offer the badge follows, and Update redraws
 * the badge every frame.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using TMPro;

namespace Bellanor
{
	public class PlayerHudControl : Control
	{
		[UiControl]
		public TextMeshProUGUI textGold;
		
		[UiControl]
		public TextMeshProUGUI textGems;
		
		[UiControl]
		public RectTransform limitedRect;
		
		[UiControl]
		public TextMeshProUGUI limitedText;
		
		[UiControl]
		public ImageLoader limitedImage;
		
		[UiControl]
		public Image liveOpsImage;
		
		[UiControl]
		public TextMeshProUGUI textName;

		[UiControl]
		public Text asianFallbackName;
		
		[UiControl]
		public InventoryHudControl inventoryHudControl;
		
		[UiControl]
		public RectTransform panelGold;
		
		[UiControl]
		public Button buttonPlayer;
		
		[UiControl]
		public Button buttonCheat;

		[UiControl]
		public Button buttonGems;
		
		[UiControl]
		public Button buttonEnergy;
		
		[UiControl]
		public Button buttonSettings;

		[UiControl] 
		public Button buttonRankings;

		[UiControl]
		public Button exitScreenshotButton;

		[UiControl]
		public Button shareScreenshotButton;
		
		/// <summary>
		/// Created in Start, so OnGoldChange and OnGemsChange, including the calls made by the lock
		/// setters, need Start to have run first.
		/// </summary>
		TextTweener _goldTweener;
		TextTweener _gemsTweener;
		/// <summary>
		/// Written only by UpdateSpecialOffer; when this is true, _limitedOffer is non-null, which
		/// is what lets Update read it without a check.
		/// </summary>
		bool _hasLimitedOffers;
		StarterPackageData _limitedOffer;
		
		public enum Mode
		{
			Regular,
			MenuShort
		}

		/// <summary>
		/// The setter does nothing when the value is unchanged. Otherwise it reapplies visibility:
		/// in MenuShort the player button hides, and energy, settings, rankings and inventory stay
		/// visible only when their force flag is set. Gold and gems follow goldMode and gemMode,
		/// not this mode.
		/// </summary>
		Mode _mode;
		Mode mode {
			get { return _mode; }
			set {
				if( _mode != value)
				{
					_mode = value;

					// Unity's overloaded equality makes a destroyed component compare equal to
					// null, so this guard skips touching child objects after the HUD is destroyed
					// while still storing the value.
					if( this != null)
					{
						buttonPlayer.gameObject.SetActive( mode == Mode.Regular);
						buttonEnergy.gameObject.SetActive( mode== Mode.Regular || forceShowEnergy);
						buttonSettings.gameObject.SetActive( mode== Mode.Regular || forceShowSettingsAndRankings);
						buttonRankings.gameObject.SetActive( mode == Mode.Regular || forceShowSettingsAndRankings);
						inventoryHudControl.gameObject.SetActive( mode== Mode.Regular || forceShowInventory);
						panelGold.gameObject.SetActive( goldMode == Mode.Regular);
						buttonGems.gameObject.SetActive( gemMode == Mode.Regular);
					}
				}
			}
		}

		/// <summary>
		/// Mirrors whichever of showGold or goldMode was set last, since both write the same panel.
		/// </summary>
		bool _isShowingGold = true;
		bool _isShowingGems = true;

		public bool isShowingGold
		{
			get
			{
				return _isShowingGold;
			}
		}

		public bool isShowingGems
		{
			get
			{
				return _isShowingGems;
			}
		}

		bool _showGold = true;
		/// <summary>
		/// Shows or hides the gold panel directly, independent of goldMode; the later of the two
		/// writes wins.
		/// </summary>
		public bool showGold
		{
			set
			{
				_showGold = value;

				if( this != null)
				{
					panelGold.gameObject.SetActive( showGold);
				}

				_isShowingGold = showGold;
			}
			get
			{
				return _showGold;
			}
		}
		
		bool _showGems = true;
		public bool showGems
		{
			set
			{
				_showGems = value;

				if( this != null)
				{
					buttonGems.gameObject.SetActive( showGems);
				}

				_isShowingGems = showGems;
			}
			get
			{
				return _showGems;
			}
		}
		
		Mode _goldMode;
		/// <summary>
		/// Unlike mode, this setter reapplies visibility even when the value is unchanged.
		/// </summary>
		Mode goldMode
		{
			get {
				return _goldMode;
			}
			set {
				_goldMode = value;
				if( this != null)
				{
					panelGold.gameObject.SetActive( goldMode == Mode.Regular);
				}
				_isShowingGold = goldMode == Mode.Regular;
			}
		}
		
		Mode _gemMode;
		Mode gemMode
		{
			get {
				return _gemMode;
			}
			set {
				_gemMode = value;
				if( this != null)
				{
					buttonGems.gameObject.SetActive( gemMode == Mode.Regular);
				}
				_isShowingGems = gemMode == Mode.Regular;
			}
		}
		
		int _shortMenu;
		/// <summary>
		/// 0 selects Regular; any other value, negative ones included, selects MenuShort.
		/// </summary>
		public int shortMenu {
			get {
				return _shortMenu;
			}
			set {
				_shortMenu = value;
				mode = _shortMenu == 0 ? Mode.Regular : Mode.MenuShort;
			}
		}
		
		bool _forceShowInventory;
		/// <summary>
		/// Re-evaluates only the inventory control against the current mode, so the flag takes
		/// effect at once without a mode change.
		/// </summary>
		public bool forceShowInventory {
			get {
				return _forceShowInventory;
			}
			set {
				_forceShowInventory = value;

				if( this != null)
				{
					inventoryHudControl.gameObject.SetActive( mode== Mode.Regular || forceShowInventory);
				}
			}
		}
		
		bool _forceShowEnergy;
		public bool forceShowEnergy {
			get {
				return _forceShowEnergy;
			}
			set {
				_forceShowEnergy = value;

				if( this != null)
				{
					buttonEnergy.gameObject.SetActive( mode== Mode.Regular || forceShowEnergy);
				}
			}
		}

		bool _forceShowSettingsAndRankings;
		public bool forceShowSettingsAndRankings
		{
			get {
				return _forceShowSettingsAndRankings;
			}
			set {
				_forceShowSettingsAndRankings = value;

				if( this != null)
				{
					buttonSettings.gameObject.SetActive( mode== Mode.Regular || forceShowSettingsAndRankings);
					buttonRankings.gameObject.SetActive( mode== Mode.Regular || forceShowSettingsAndRankings);
				}
			}
		}
		
		int _showGoldMode;
		/// <summary>
		/// 0 selects Regular and shows the gold panel; any other value hides it and clears
		/// isShowingGold.
		/// </summary>
		public int showGoldMode {
			get {
				return _showGoldMode;
			}
			set {
				_showGoldMode = value;
				goldMode = _showGoldMode == 0 ? Mode.Regular : Mode.MenuShort;
			}
		}
		
		int _showGemsMode;
		
		public int showGemsMode {
			get {
				return _showGemsMode;
			}
			set {
				_showGemsMode = value;
				gemMode = _showGemsMode == 0 ? Mode.Regular : Mode.MenuShort;
			}
		}
		
		bool _isGoldLocked;
		/// <summary>
		/// While locked, gold changes leave the text as it is; unlocking tweens straight to the
		/// current value, so changes missed while locked still appear.
		/// </summary>
		public bool isGoldLocked {
			get {
				return _isGoldLocked;
			}
			set {
				_isGoldLocked = value;
				if (!_isGoldLocked)
					OnGoldChange (null, null);
			}
		}
		
		public bool isGemsLocked {
			get {
				return _isGemsLocked;
			}
			set {
				_isGemsLocked = value;
				if (!_isGemsLocked) 
					OnGemsChange (null, null);
			}
		}
		
		bool _isGemsLocked;
		bool _isUIShown = true;
		public bool isUIShown
		{
			get
			{
				return _isUIShown;
			}

			set
			{
				_isUIShown = value;
			}
		}

		/// <summary>
		/// Subscribes to user data, fills the name, wires the buttons, chooses an initial offer and
		/// builds the tweeners from the current values, so the first display shows no count-up.
		/// </summary>
		protected override void Start ()
		{
			base.Start ();

			Game.instance.user.Gold.onChange += OnGoldChange;
			Game.instance.user.Gems.onChange += OnGemsChange;
			Game.instance.user.PlayerName.onChange += OnNameUpdate;

			// SUPPORT ASIAN LANGUAGES
			if (Game.instance.IsAsianLanguage(Game.instance.user.Name))
			{
				textName.text = string.Empty;

				asianFallbackName.font = Game.instance.asianFont;
				asianFallbackName.text = Game.instance.user.Name;
			}
			else
			{
				textName.text = Game.instance.user.Name;

				asianFallbackName.text = string.Empty;
			}
			
			buttonGems.onClick.AddListener( OnButtonGems);
			buttonEnergy.onClick.AddListener( OnButtonEnergy);
			buttonPlayer.onClick.AddListener( OnButtonPlayer);
			exitScreenshotButton.onClick.AddListener(OnExitScreenshot);
			shareScreenshotButton.onClick.AddListener(OnShareScreenshot);
			buttonSettings.onClick.AddListener(OnSettings);
			buttonRankings.onClick.AddListener(OnRankings);

			// Flag changes and both promotion changes rerun offer selection; the direct call sets
			// the starting badge state.
			Game.instance.user.Flags.callbackContext.onChanges += UpdateSpecialOffer;
			Game.instance.user.Promotions.starter.onChange += UpdateOffer;
			Game.instance.user.Promotions.classic.onChange += UpdateOffer;
			UpdateSpecialOffer (null, null);

			buttonCheat.onClick.AddListener( OnButtonCheats);
			
			if(Game.IsFinalVersion())
			{
				buttonCheat.gameObject.SetActive(false);
			}
			
			_goldTweener = new TextTweener (textGold, Game.instance.user.Gold.value, null, value =>
			                                {
				// Values of 1,000,000,000 or more use the abbreviated form; smaller ones are
				// rounded and grouped with ',' separators.
				if (value >= 1000000000)
				{
					return Utils.abreviateNumber(value);
				}
				else
				{
					return Utils.FormatNumber(Utils.RealRound(value), ',');
				}
			});
			_gemsTweener = new TextTweener (textGems, Game.instance.user.Gems.value);

			liveOpsImage.gameObject.SetActive ( Game.instance.user.LiveOps.bonuses.visitorXpMultiplier.value != -1);

			Game.instance.playerHud = this;

			// In first launch we need hide all ui until user accept gdpr.
			if ( !GDPRUtil.isGDPR_PolicyAccepted)
			{
				// Passing disableExitButton as true keeps the exit and share buttons hidden as
				// well, so the hidden HUD offers no way back until ShowUI(true) is called.
				ShowUI( false, true);
			}

		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
			Game.instance.user.Gold.onChange -= OnGoldChange;
			Game.instance.user.Gems.onChange -= OnGemsChange;
			Game.instance.user.PlayerName.onChange -= OnNameUpdate;
			Game.instance.user.Flags.callbackContext.onChanges -= UpdateSpecialOffer;
			Game.instance.user.Promotions.starter.onChange -= UpdateOffer;
			Game.instance.user.Promotions.classic.onChange -= UpdateOffer;
			buttonCheat.onClick.RemoveListener( OnButtonCheats);
			buttonGems.onClick.RemoveListener( OnButtonGems);
			buttonEnergy.onClick.RemoveListener( OnButtonEnergy);
			buttonPlayer.onClick.RemoveListener( OnButtonPlayer);
			// Also drops the share-done handler, in case a share started by OnShareScreenshot has
			// not completed.
			ScreenshotHelper.instance.OnShareScreenshotDone -= OnShareScreenshotDone;
			exitScreenshotButton.onClick.RemoveListener(OnExitScreenshot);
		}

		/// <summary>
		/// Showing or hiding covers the HUD's own controls, the content panel of the first of the
		/// workshop, city or tavern views found (in that order), the navigation control, and the
		/// bubbles or UI of the current layout. Showing sets every HUD control active directly,
		/// without consulting mode, goldMode, showGold or the force flags.
		/// </summary>
		public void ShowUI( bool value, bool disableExitButton = false)
		{
			if (value)
			{
				Game.instance.inputManager.screenshotMode = false;
			}
			isUIShown = value;


			var storeScreen = Game.instance.views.GetLayoutView<ViewWorkshop>();

			if( storeScreen != null)
			{
				storeScreen.workshopPanel.gameObject.SetActive( value);
			}else{
				var cityView = Game.instance.views.GetLayoutView<ViewCity>();
				if (cityView != null){
					cityView.cityPanel.gameObject.SetActive(value);
				}else {
					var tavernView = Game.instance.views.GetLayoutView<ViewTavernHud>();
					if (tavernView != null){
						tavernView.contentPanel.gameObject.SetActive(value);
					}
				}
			}
			
			var viewNavigation = Game.instance.views.GetLayoutView<ViewNavigation>();
			if( viewNavigation != null)
			{
				NavigationControl navigation = viewNavigation.GetNavigationControl();
				if (navigation != null)
				{
					navigation.gameObject.SetActive(value);
				}
			}
			
			panelGold.gameObject.SetActive( value);
			buttonGems.gameObject.SetActive( value);
			buttonPlayer.gameObject.SetActive( value);
			buttonEnergy.gameObject.SetActive( value);
			buttonSettings.gameObject.SetActive( value);
			buttonRankings.gameObject.SetActive( value);
			inventoryHudControl.gameObject.SetActive( value);
			// The exit button is the opposite of value: ShowUI(false) shows it, ShowUI(true) hides
			// it, and ShowUI(false, true) keeps it hidden.
			exitScreenshotButton.gameObject.SetActive(disableExitButton ? false : !value);

			// On platforms without share support the share button is left in whatever state it
			// already had.
			if (ScreenshotHelper.SupportShare)
			{
				shareScreenshotButton.gameObject.SetActive(disableExitButton ? false : !value);
			}


			// Only the first matching layout is handled; in PvP, showing the UI then hides gold,
			// player, energy and inventory again.
			if( Game.instance.views.IsInLayout<LayoutWorkshop>() )
			{
				ViewShop shop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop;

				if( shop != null)
				{
					shop.ActivateBubbles( value);
				}
			}
			else
				if( Game.instance.views.IsInLayout<LayoutTavern>() )
				{
					ViewTavern tavern = Game.instance.views.GetLayout<LayoutTavern>().Tavern;

					if( tavern != null)
					{
						tavern.ActivateBubbles( value);
					}
				}
				else
					if( Game.instance.views.IsInLayout<LayoutPvP>() )
					{
						ViewPvP pvp = Game.instance.views.GetLayout<LayoutPvP>().PvP;

						if( pvp != null)
						{
							pvp.ActivateUI( value);

							if( value) // Hide additional hud controls when pvp enabled
							{
								panelGold.gameObject.SetActive(false);
								buttonPlayer.gameObject.SetActive(false);
								buttonEnergy.gameObject.SetActive(false);
								inventoryHudControl.gameObject.SetActive(false);
							}
						}
					}
		}

		private void OnExitScreenshot()
		{
		    ShowUI(true, false);
		}

		private void OnShareScreenshot()
		{
			// Both buttons hide during the share and come back in OnShareScreenshotDone.
			exitScreenshotButton.gameObject.SetActive(false);
			shareScreenshotButton.gameObject.SetActive(false);
			// Subscribing before Share means a completion raised during the Share call still
			// arrives.
			ScreenshotHelper.instance.OnShareScreenshotDone += OnShareScreenshotDone;
		    ScreenshotHelper.instance.Share();
		}

		private void OnShareScreenshotDone(bool result)
		{
			// Unsubscribing here gives each share press exactly one callback; the result is
			// ignored and the buttons return either way.
			ScreenshotHelper.instance.OnShareScreenshotDone -= OnShareScreenshotDone;
			exitScreenshotButton.gameObject.SetActive(true);
			shareScreenshotButton.gameObject.SetActive(true);
		}
		
		void OnGoldChange(object sender, CallbackArg arg)
		{
			if (!isGoldLocked)
				_goldTweener.TweenTo (Game.instance.user.Gold.value, 1.0f);
		}
		
		void OnGemsChange(object sender, CallbackArg arg)
		{
			if (!isGemsLocked)
				_gemsTweener.TweenTo (Game.instance.user.Gems.value, 1.0f);
		}

		/// <summary>
		/// Adapts the single-argument promotion events to UpdateSpecialOffer's CallbackArgs
		/// signature.
		/// </summary>
		void UpdateOffer(object sender, CallbackArg e)
		{
			UpdateSpecialOffer (null, null);
		}
		
		/// <summary>
		/// Clears and hides the badge, then scans every starter package. Only TimeLimited or
		/// WindowLimited offers that are valid and target this user count, and the one with the
		/// least time left is kept; for equal times the first one found stays. With offers at 3h
		/// and 1h left, the 1h offer is chosen. The badge is shown later by Update, not here.
		/// </summary>
		void UpdateSpecialOffer(object sender, CallbackArgs e)
		{
			_hasLimitedOffers = false;
			_limitedOffer = null;
			limitedRect.gameObject.SetActive(false);
			
			foreach (var offer in Game.instance.data.starterPackages.Select(x => x.Value))
			{
				if( offer.expiresType == StarterPackageData.ExpiresType.TimeLimited || offer.expiresType == StarterPackageData.ExpiresType.WindowLimited)
				{
					if (offer.isValid && offer.isValidTarget)
					{
						if (_limitedOffer == null || offer.timeLeft < _limitedOffer.timeLeft)
						{
							_limitedOffer = offer;
						}

						_hasLimitedOffers = true;
					}
				}
			}
		}
		
		/// <summary>
		/// Repeats Start's name logic: a name in an Asian language goes to the fallback Text with
		/// the Asian font, and the other field is emptied, so only one field is ever filled.
		/// </summary>
		void OnNameUpdate(object sender, CallbackArg e)
		{
			// SUPPORT ASIAN LANGUAGES
			if (Game.instance.IsAsianLanguage(Game.instance.user.Name))
			{
				textName.text = string.Empty;

				asianFallbackName.font = Game.instance.asianFont;
				asianFallbackName.text = Game.instance.user.Name;
			}
			else
			{
				textName.text = Game.instance.user.Name;

				asianFallbackName.text = string.Empty;
			}
		}
		
		/// <summary>
		/// Opens the gem packages view when ShowTutorialGemPackage is set; otherwise shows an OK
		/// popup with an empty title and a fixed message.
		/// </summary>
		void OnButtonGems()
		{
			if( Game.instance.user.ShowTutorialGemPackage)
			{
				var view = Game.instance.views.ViewCreate<ViewGemPackages>();
				view.ViewShow();
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CardListOpen);
			}else{
				var text = "锦鲤活动火热进行。快来参与吧！";

				PopupUtils.OkPopupShow(string.Empty,text);
				return ;
			}
		}

		void OnButtonEnergy()
		{
			// The refill popup appears only while energy is below the energy_capacity modifier.
			if ((long)Game.instance.user.Energy < (long)Game.instance.user.Modifier.value["energy_capacity"]) 
			{
				if( PopupUtils.energyRefillRef == 0) // Protect form double click
				{
					PopupUtils.EnergyRefillPopupShow( 
						() =>
						{
							// On confirm, pending dialog commands are flushed before the
							// RefillEnergy command is sent with the predicted gem cost.
							var viewDialog = Game.instance.views.GetView<ViewDialog>();

							if( viewDialog != null)
							{
								viewDialog.dialogControl.FlushCommandStack();
							}

							ServerCommand command = new ServerCommand();
							var costGems = Game.instance.user.RefillEnergyCost;
							command.Send("command", "RefillEnergy", "gemsPrediction",costGems);
						});
				}
			}
		}

		void OnButtonPlayer()
		{
			// The details view opens only when no window layer is open.
			if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
			{
				var view = Game.instance.views.ViewCreate<ViewDetail>();
				view.shopkeeper = Game.instance.user.Shopkeeper;
				view.ViewShow();
			}
		}
		
		public void OnButtonCheats()
		{
			// With cheats allowed, the cheat view is created only if none exists yet; without
			// them, the button toggles the debug display.
			if(Game.instance.allowCheats)
			{
				if(Game.instance.views.GetView<ViewCheats>() == null)
				{
					var view = Game.instance.views.ViewCreate<ViewCheats>();
					view.ViewShow();
				}
			}
			else
			{
				Bootstrap.instance.ToggleDebugDisplay();
			}
		}
		
		public void OnSettings()
		{
			// Settings open only when no window layer is open and the views are idle, so the view
			// cannot be opened again during a transition.
			if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None &&
			    Game.instance.views.IsIdle())
			{
				var view = Game.instance.views.ViewCreate<ViewSettings>();
				view.ViewShow();
			}
		}

		public void OnRankings()
		{
			if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None &&
			    Game.instance.views.IsIdle())
			{
				var view = Game.instance.views.ViewCreate<ViewRankings>();
				view.ViewShow();
			}
		}
		
		/// <summary>
		/// Each frame while an offer is held, the countdown text is rewritten and the badge shows
		/// only when no window layer is open and the layout is not chest, roulette or PvP.
		/// </summary>
		void Update ()
		{
			if (_hasLimitedOffers)
			{
				if (Game.instance.user.CanSeeLimitedOffer())
				{
					if (!_limitedOffer.isExpired)
					{
						limitedRect.gameObject.SetActive(
							WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None
							&& Game.instance.views.layout != Game.instance.views.GetLayout<LayoutChest>()
							&& Game.instance.views.layout != Game.instance.views.GetLayout<LayoutRoulette>()
							&& Game.instance.views.layout != Game.instance.views.GetLayout<LayoutPvP>());
						limitedText.text = string.Format(Game.instance.text.GetText("gem_package_ends_in", true, true, false), Utils.FormatTimeSpanShort(_limitedOffer.timeLeft));
						
						// The icon uses the root parent's uid when there is one, and is reloaded
						// only when the name changes, so LoadAsync is not called every frame.
						string imageName = string.Format("icon_pack_{0}", _limitedOffer.rootParentData != null ? _limitedOffer.rootParentData.uid : _limitedOffer.uid);
						if (limitedImage.imageName != imageName)
						{
							limitedImage.LoadAsync(imageName);
						}
					}
					else
					{
						limitedRect.gameObject.SetActive(false);
						// Clearing the flag keeps the badge off until UpdateSpecialOffer runs
						// again.
						_hasLimitedOffers = false;
					} 
				}else{
					// _hasLimitedOffers stays set here, so the badge comes back once the user can
					// see limited offers again.
					limitedRect.gameObject.SetActive(false);
					limitedText.text = string.Empty;
				}
			}	

		}
	}
}
