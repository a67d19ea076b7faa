/*
 * Drives the full-screen detail panel for one city building step. It loads the building's art,
 * shows level progress and the boosts the building grants, lists the unlocks gathered across its
 * levels and its top investors, and sends gold or gem investments to the server. Assigning data
 * starts the asset loads, and OnUpdateUI recomputes isMaxed, clears the cached investment figures
 * and calls the section builders in a fixed order. Investment amounts are cached lazily in fields
 * where zero means "not computed", so ResetInternalData or OnCityChange must clear them whenever
 * the city changes. Initialize and Shutdown pair up the event subscriptions and HUD changes, and a
 * city change either refreshes the figures in place or moves the panel to the family's next step
 * with level-up effects.
 */
using Bellanor;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Bellanor
{
    /// <summary>
    /// ObjectControl supplies the data value and the Initialize, Shutdown and OnUpdateUI hooks
    /// overridden here; the three toggle tabs choose which of the boosts, next-level unlocks and
    /// top-investors panels is built.
    /// </summary>
    public class DetailBuildingControl : ObjectControl
    {
        /// <summary>
        /// These triggers are set on both animator and the optional upgrade-model animator, so both
        /// controllers need them; INVEST_TRIGGER_NAME is also used as the text key for the pay
        /// buttons' title.
        /// </summary>
        public const string INVEST_TRIGGER_NAME = "invest";
        public const string LEVEL_UP_TRIGGER_NAME = "levelUp";
        public const string IDLE_TRIGGER_NAME = "idle";

        public ButtonController exitButton;
        public TMPro.TextMeshProUGUI buildingNameTxt;
        public TMPro.TextMeshProUGUI buildingClassTxt;
        /// <summary>
        /// When the step is pending, buildingLevel and buildingNextLevel show the completed and
        /// pending level numbers; when maxed, they show the level and a capped label.
        /// </summary>
        public TMPro.TextMeshProUGUI buildingLevel;
        public Image buildingLevelImage;
        public TMPro.TextMeshProUGUI buildingNextLevel;
        public Slider buildingProgress;
        public TMPro.TextMeshProUGUI maxLevelText;
        /// <summary>
        /// Previews the fill after the chosen amount is added, on the same 0..1 scale as
        /// buildingProgress.
        /// </summary>
        public Slider addedInvestmentSlider;
        public ImageLoader buildingProgressFill;
        public TMPro.TextMeshProUGUI progressText;
        public TMPro.TextMeshProUGUI nextLevelText;

        /// <summary>
        /// Each tab's onToggled calls OnUpdateUI, which shows the panels of whichever tabs are on
        /// and skips building the others.
        /// </summary>
        public ButtonToggleController buildingBoostsButton;
        public ButtonToggleController buildingNextLevelButton;
        public ButtonToggleController buildingTopInvestorsButton;

        /// <summary>
        /// The two toggles pick the currency, and the two pay buttons below them send the
        /// investment; UpdateInvestment shows only the pay button that matches _isGold.
        /// </summary>
        public ButtonToggleController investGemsButton;
        public ButtonToggleController investGoldButton;
        public ButtonController investmentGoldButton;
        public ButtonController investmentGemsButton;
        /// <summary>
        /// Font materials for the pay button label; mayorPickDiscountMat replaces both when the
        /// family is the mayor's pick, to mark the discounted price.
        /// </summary>
        public Material goldInvestmentMat;
        public Material gemsInvestmentMat;
        public Material mayorPickDiscountMat;

        public Image mayorCrownImage;

        public RectTransform investmentPanel;
        public RectTransform nextLevelPanel;
        public TMPro.TextMeshProUGUI nextLevelTitle;
        public TMPro.TextMeshProUGUI nextLevelLevel;
        public TMPro.TextMeshProUGUI nextLevelDescription;
        public Image nextLevelNewBackground;
        public ImageLoader nextLevelImage;
        public TMPro.TextMeshProUGUI nextLevelImageDescription;
        public RectTransform collectivePanel;
        public TMPro.TextMeshProUGUI collectiveTitle;
        public TMPro.TextMeshProUGUI collectiveDescription;
        /// <summary>
        /// Parallel arrays: slot i of collectivesBoosts, collectivesImages and
        /// collectivesDescriptions belong together, and UpdateBoosts fills at most
        /// collectivesBoosts.Length slots.
        /// </summary>
        public RectTransform[] collectivesBoosts;
        public ImageLoader[] collectivesImages;
        public TMPro.TextMeshProUGUI[] collectivesDescriptions;
        public RectTransform individualPanel;
        public TMPro.TextMeshProUGUI individualTitle;
        public TMPro.TextMeshProUGUI individualDescription;
        /// <summary>
        /// Parallel arrays like the collective ones; UpdateBoosts fills at most
        /// individualsBoosts.Length slots and hides the rest.
        /// </summary>
        public RectTransform[] individualsBoosts;
        public ImageLoader[] individualsImages;
        public TMPro.TextMeshProUGUI[] individualsDescriptions;
        public RectTransform unlockPanel;
        public RectTransform unlockContent;
        public GridLayoutGroup unlockLayout;
        public Scrollbar unlockScroll;
        /// <summary>
        /// Cloned once per unlock row under unlockContent; UpdateUnlocks destroys the old rows
        /// before it adds new ones.
        /// </summary>
        public DetailBuildingUnlockControl unlockPrefab;
        public RectTransform investorsPanel;
        public RectTransform investorsContent;
        public GridLayoutGroup investorsLayout;
        public Scrollbar investorsScroll;
        /// <summary>
        /// Cloned once per entry of the top-investors response under investorsContent.
        /// </summary>
        public DetailBuildingInvestorControl investorPrefab;
        /// <summary>
        /// The amount of gold to invest; UpdateInvestment sets its range and UpdateSlider snaps
        /// each change to the minimum step.
        /// </summary>
        public Slider investmentSlider;
        public TMPro.TextMeshProUGUI investmentTipText;
        public TMPro.TextMeshProUGUI investmentDescription;

        /// <summary>
        /// Also the anchor for the investment effect that fxManager plays on every payment.
        /// </summary>
        public ImageLoader buildingImage;
        public UIGlow buildingGlow;
        public RectTransform buildingImageRect;
        public RectTransform buildingImageShadowRoot;
        public RectTransform buildingUpgradeRoot;
        public TMPro.TextMeshProUGUI buildingActiveText;
        public Material buildingActive;
        public Material buildingInactive;

        /// <summary>
        /// Shown while this family's city boost is active, together with the countdown in
        /// buildingTimerContent.
        /// </summary>
        public RectTransform activeBoostFx;

        public AnimationClip investAnim;
        public AnimationClip levelUpAnim;

        public RectTransform buildingTimerContent;
        public TMPro.TextMeshProUGUI buildingTimerText;

        /// <summary>
        /// Template material; _desaturate holds a private copy that is made on the first OnUpdateUI
        /// and dropped in Shutdown.
        /// </summary>
        public Material desaturate;
        Material _desaturate;

        /// <summary>
        /// Gem confirmation dialog; it is hidden on every UI refresh and when switching buildings,
        /// so a pending confirmation never carries over.
        /// </summary>
        public ConfirmGemsPurchaseControl confirmControl;

        /// <summary>
        /// These buttons cycle through buildingsData; they are hidden when ForceBuildingClick is
        /// set and are disabled while a top-investors request is waiting for its answer.
        /// </summary>
        public ButtonController nextBuilding;
        public ButtonController prevBuilding;

        /// <summary>
        /// Sends CityInvestment commands; it is created in Initialize and must exist before a pay
        /// button is pressed.
        /// </summary>
        ServerCommand _command;
        /// <summary>
        /// Currency choice; only TriggerGold and TriggerGems change it, so it persists across
        /// refreshes and building switches.
        /// </summary>
        bool _isGold = true;

        /// <summary>
        /// This family's boost record from the city's boosts, or null; Update counts it down every
        /// frame while it is set.
        /// </summary>
        CityBoost _cityBoost;

        /// <summary>
        /// Animator of the loaded upgrade model; it stays null until OnUpgradeLoaded finds one, so
        /// every trigger call checks for it.
        /// </summary>
        Animator _upgradeAnimator;
        public Animator animator;
        /// <summary>
        /// One loading reference per asset kind; each result handler detaches itself, so each load
        /// fires its handler once.
        /// </summary>
        LoadingReference _loadingShadowRef = new LoadingReference();
        LoadingReference _loadingUpgradeRef = new LoadingReference();

        /// <summary>
        /// The buildings that next and previous cycle through: one entry per family, filled by
        /// UpdateBuildingsData.
        /// </summary>
        List<ImprovementData> buildingsData = new List<ImprovementData>();
        /// <summary>
        /// True when the shown step is not among the city's pending next steps, meaning nothing
        /// more can be invested in it; OnUpdateUI sets it.
        /// </summary>
        public bool isMaxed { get; set; }

        /// <summary>
        /// Per-type history of unlocks up to the shown level, rebuilt by UpdateUnlocksData;
        /// _mergedUnlocks holds the same entries flattened and sorted by level, highest first.
        /// </summary>
        Dictionary<ImprovementUnlockData.Type, List<ImprovementUnlockData>> _unlocks = new Dictionary<ImprovementUnlockData.Type, List<ImprovementUnlockData>>();
        List<ImprovementUnlockData> _mergedUnlocks = new List<ImprovementUnlockData>();
        /// <summary>
        /// Allows one outstanding top-investors request: OnUpdateUI clears it when it sends the
        /// request and OnGetTopInvestors sets it again.
        /// </summary>
        bool _canUpdateInvestor;
        /// <summary>
        /// HUD gold and gem visibility saved in Initialize, so Shutdown can restore the HUD to the
        /// state it was in before.
        /// </summary>
        bool _wasShowingGold;
        bool _wasShowingGems;

        /// <summary>
        /// The view that owns this panel; Shutdown marks it destroyed and closes it.
        /// </summary>
        public ViewDetail view { get; set; }

        public override object data
        {
            get
            { 
                return base.data;
            }

            set
            {
                // The base value is set first so improvementData and previousImprovementData
                // already read the new building below.
                base.data = value;

                if (value != null)
                {
                    // The art follows the last completed step when there is one. Only a building
                    // with no previous step uses its own asset name.
                    string assetName = previousImprovementData != null ? previousImprovementData.assetName : improvementData.assetName;
                    this.buildingImage.LoadAsync("building_" + assetName);

                    // Old shadow children are cleared first. If no shadow asset exists for the new
                    // building, the root stays empty rather than keeping the last building's
                    // shadow.
                    Utils.DestroyChildren(buildingImageShadowRoot, true);
                    string detailShadowName = assetName + "_shadow_detail";

                    if (LoadingManager.instance.AssetExist(detailShadowName, typeof(GameObject)))
                    {
                        // The handler is detached before it is attached, so assigning data several
                        // times still registers it once.
                        _loadingShadowRef.OnAsyncResult -= OnShadowLoaded;
                        _loadingShadowRef.OnAsyncResult += OnShadowLoaded;

                        _loadingShadowRef.LoadAsync(detailShadowName, typeof(GameObject));
                    }

                    Utils.DestroyChildren(buildingUpgradeRoot, true);
                    // For an asset name "forge" this builds "building_forge_upgrade01_detail".
                    string detailUpgradeName = String.Format("building_{0}_upgrade01_detail", assetName);
                    CityCustomization customization = Game.instance.user.City.GetCustomizationByFamily(improvementData.family);

                    // The upgrade model is loaded only when the city has a customization for this
                    // family and the asset exists; otherwise the root stays empty and
                    // _upgradeAnimator keeps its last value.
                    if (customization != null && LoadingManager.instance.AssetExist(detailUpgradeName, typeof(GameObject)))
                    {
                        // OnUpgradeLoaded detaches this handler when the result arrives.
                        _loadingUpgradeRef.OnAsyncResult += OnUpgradeLoaded;
                        _loadingUpgradeRef.LoadAsync(detailUpgradeName, typeof(GameObject));
                    }
                }
            }
        }

        ImprovementData improvementData
        {
            // Null whenever data is null or is not an ImprovementData.
            get { return data as ImprovementData; }
        }

        ImprovementData previousImprovementData
        {
            get
            {
                // Looked up again on every read, so it always follows the current data; it is null
                // when the city has no earlier step for this building.
                return Game.instance.user.City.GetPreviousImprovementData(improvementData);
            }
        }

        /// <summary>
        /// The gold put into the pending step alone: the family's total investment minus the amount
        /// that closed the previous step. For example, a total of 1500 with a previous step of 1000
        /// gives 500.
        /// </summary>
        long currentInvestment
        {
            get
            {
                // Zero means "not computed", so a real value of zero is looked up again on every
                // read; ResetInternalData and OnCityChange set it back to zero to force a fresh
                // lookup.
                if (_currentInvestment == 0)
                {
                    ImprovementData previousData = Game.instance.user.City.GetPreviousImprovementData(improvementData);

                    if (previousData != null && Game.instance.user.City.investments.ContainInvestment(improvementData.family))
                    {
                        _currentInvestment = Game.instance.user.City.investments.GetInvestment(improvementData.family) - previousData.amount;
                    }
                    else
                    {
                        // When there is no previous step, the whole family investment counts, or 0
                        // if the family has none.
                        _currentInvestment = Game.instance.user.City.investments.ContainInvestment(improvementData.family) ? Game.instance.user.City.investments.GetInvestment(improvementData.family) : 0;
                    }
                }

                return _currentInvestment;
            }
        }
        long _currentInvestment;

        /// <summary>
        /// The amount of the previous step, which the step amounts below are measured from; it
        /// stays 0 when the building has no previous step.
        /// </summary>
        long previousInvestment
        {
            get
            {
                if (_previousInvestment == 0)
                {
                    ImprovementData previousData = Game.instance.user.City.GetPreviousImprovementData(improvementData);

                    if (previousData != null)
                    {
                        _previousInvestment = previousData.amount;
                    }
                }

                return _previousInvestment;
            }
        }
        long _previousInvestment;

        /// <summary>
        /// The gold the pending step needs on top of the previous one: for example, a step amount
        /// of 3000 minus a previous amount of 1000 gives 2000.
        /// </summary>
        long maxInvestment
        {
            get
            {
                // Without data it stays 0, which UpdateSlider treats as "nothing to invest".
                if (_maxInvestment == 0 && improvementData != null)
                {
                    _maxInvestment = improvementData.amount - previousInvestment;
                }
                return _maxInvestment;
            }
        }
        long _maxInvestment;

        /// <summary>
        /// The smallest allowed investment and slider step: a fraction of maxInvestment, where the
        /// constant used grows by tier with the previous step's level (below 10, 20, 30, 40, then
        /// the rest), and the result is never below 1.
        /// </summary>
        long minimumInvestment
        {
            get
            {
                // For example, a previous level of 12 selects minimumInvestment2; with a
                // maxInvestment of 2000 and a fraction of 0.05, the minimum is 100. A tiny
                // maxInvestment still yields 1 because of the Math.Max floor.
                if (previousImprovementData == null || previousImprovementData.level < 10)
                    return Convert.ToInt64(Math.Max(1, Utils.RealRound(maxInvestment * Game.instance.data.Constants.minimumInvestment1)));
                else if (previousImprovementData.level < 20)
                    return Convert.ToInt64(Math.Max(1, Utils.RealRound(maxInvestment * Game.instance.data.Constants.minimumInvestment2)));
                else if (previousImprovementData.level < 30)
                    return Convert.ToInt64(Math.Max(1, Utils.RealRound(maxInvestment * Game.instance.data.Constants.minimumInvestment3)));
                else if (previousImprovementData.level < 40)
                    return Convert.ToInt64(Math.Max(1, Utils.RealRound(maxInvestment * Game.instance.data.Constants.minimumInvestment4)));

                // Previous steps at level 40 and above use the fifth tier.
                return Convert.ToInt64(Math.Max(1, Utils.RealRound(maxInvestment * Game.instance.data.Constants.minimumInvestment5)));
            }
        }

        bool _isMayorPick
        {
            // Compares the city's mayor pick, cast to string, with this building's family; it
            // drives the crown icon and the discounted price.
            get { return (string)Game.instance.user.City.mayorPick == improvementData.family; }
        }
        #region Monobehaviour

        /// <summary>
        /// Wires listeners once; OnDestroy removes the button, slider and toggle listeners added
        /// here.
        /// </summary>
        protected override void Start()
        {
            exitButton.onClick.AddListener(OnExit);
            investmentGoldButton.onClick.AddListener(TriggerPayGold);
            investmentGemsButton.onClick.AddListener(TriggerPayGems);
            investGoldButton.onClick.AddListener(TriggerGold);
            investGemsButton.onClick.AddListener(TriggerGems);
            investmentSlider.onValueChanged.AddListener(UpdateSlider);

            buildingNextLevelButton.onToggled += OnUpdateUI;
            buildingBoostsButton.onToggled += OnUpdateUI;
            buildingTopInvestorsButton.onToggled += OnUpdateUI;

            nextBuilding.onClick.AddListener(NextBuilding);
            prevBuilding.onClick.AddListener(PreviousBuilding);

            // For these language codes the tab labels are used as-is; for the others each space is
            // widened to three, so "Next Level" becomes "Next   Level".
            if (Game.instance.currentLanguage == "zh" || Game.instance.currentLanguage == "ko" || Game.instance.currentLanguage == "ja" || Game.instance.currentLanguage == "tw")
            {
                buildingBoostsButton.text = Game.instance.text.GetText("building_boosts");
                buildingNextLevelButton.text = Game.instance.text.GetText("building_next_level");
                buildingTopInvestorsButton.text = Game.instance.text.GetText("building_top_investor");
            }
            else
            {
                buildingBoostsButton.text = Game.instance.text.GetText("building_boosts").Replace(" ", "   ");
                buildingNextLevelButton.text = Game.instance.text.GetText("building_next_level").Replace(" ", "   ");
                buildingTopInvestorsButton.text = Game.instance.text.GetText("building_top_investor").Replace(" ", "   ");
            }

            investmentTipText.text = Game.instance.text.GetText("building_tip");
            investmentDescription.text = Game.instance.text.GetText("building_slider_description");

            investmentGoldButton.title = Game.instance.text.GetText(INVEST_TRIGGER_NAME);
            investmentGemsButton.title = Game.instance.text.GetText(INVEST_TRIGGER_NAME);

            // Arms the first top-investors request.
            _canUpdateInvestor = true;
        }

        protected override void OnDestroy()
        {
            exitButton.onClick.RemoveListener(OnExit);
            investmentGoldButton.onClick.RemoveListener(TriggerPayGold);
            investmentGemsButton.onClick.RemoveListener(TriggerPayGems);
            investGoldButton.onClick.RemoveListener(TriggerGold);
            investGemsButton.onClick.RemoveListener(TriggerGems);
            investmentSlider.onValueChanged.RemoveListener(UpdateSlider);

            buildingNextLevelButton.onToggled -= OnUpdateUI;
            buildingBoostsButton.onToggled -= OnUpdateUI;
            buildingTopInvestorsButton.onToggled -= OnUpdateUI;
        }

        protected override void Initialize()
        {
            // A fresh command sender for this opening of the panel.
            _command = new ServerCommand();

            // Clears any investment figures cached while the panel was last open.
            ResetInternalData();

            // Every subscription made here is removed in Shutdown. Modifier, city and mayor-pick
            // changes all go to OnCityChange.
            Game.instance.serverEventDispatcher.AddListener<GetTopInvestors>(OnGetTopInvestors);

            Game.instance.user.Modifier.onChange += OnCityChange;
            Game.instance.user.City.onChange += OnCityChange;
            Game.instance.user.City.boosts.onChange += OnBoostsChange;
            Game.instance.user.City.boosts.onChildChange += OnBoostsChange;
            Game.instance.user.City.mayorPick.onChange += OnCityChange;

            // When the user is forced to click a specific building, cycling to other buildings is
            // hidden.
            nextBuilding.gameObject.SetActive(Game.instance.user.ForceBuildingClick == null);
            prevBuilding.gameObject.SetActive(Game.instance.user.ForceBuildingClick == null);

            // Built before the tabs are set, so next and previous have a list to work with.
            UpdateBuildingsData();

            // Each opening starts on the gold currency and the boosts tab, with the other two tabs
            // off.
            investGoldButton.isToggled = true;
            buildingBoostsButton.isToggled = true;

            buildingBoostsButton.isToggled = true;
            buildingNextLevelButton.isToggled = false;
            buildingTopInvestorsButton.isToggled = false;

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
            // The HUD visibility is saved before gems and gold are forced visible below, and
            // Shutdown restores it.
            _wasShowingGems = Game.instance.playerHud.isShowingGems;
            _wasShowingGold = Game.instance.playerHud.isShowingGold;

            // shortMenu is a counter rather than a flag; the increment here must stay paired with
            // the decrement in Shutdown.
            Game.instance.playerHud.shortMenu++;
            Game.instance.playerHud.showGems = true;
            Game.instance.playerHud.showGold = true;

            // Returns both animators to idle in case the panel was closed in the middle of an
            // invest or level-up animation.
            animator.SetTrigger(IDLE_TRIGGER_NAME);

            if (_upgradeAnimator != null)
                _upgradeAnimator.SetTrigger(IDLE_TRIGGER_NAME);
        }

        protected override void Shutdown()
        {
            // The material copy is rebuilt on the next OnUpdateUI.
            _desaturate = null;

            Game.instance.serverEventDispatcher.RemoveListener<GetTopInvestors>(OnGetTopInvestors);

            Game.instance.user.Modifier.onChange -= OnCityChange;
            Game.instance.user.City.onChange -= OnCityChange;
            Game.instance.user.City.boosts.onChange -= OnBoostsChange;
            Game.instance.user.City.boosts.onChildChange -= OnBoostsChange;
            Game.instance.user.City.mayorPick.onChange -= OnCityChange;

            // Undoes the HUD changes from Initialize, in the same pairing.
            Game.instance.playerHud.shortMenu--;
            Game.instance.playerHud.showGems = _wasShowingGems;
            Game.instance.playerHud.showGold = _wasShowingGold;

            // Setting data to null skips the asset loads in the setter. Clearing _cityBoost stops
            // the countdown in Update.
            data = null;
            _cityBoost = null;

            // The view is flagged as destroyed before ViewClose is called on it.
            if (view != null)
            {
                view.hasBeenDestroyed = true;
                view.ViewClose();
            }
        }

        /// <summary>
        /// Runs each frame to keep the boost countdown current.
        /// </summary>
        void Update()
        {
            if (_cityBoost != null)
            {
                // Remaining time is measured against local DateTime.Now. For example, if the boost
                // completes 90 seconds from now, diffMil is 90000.
                TimeSpan diff = _cityBoost.localCompleteAt.Get() - DateTime.Now;
                double diffMil = diff.TotalMilliseconds;

                // Once the time has passed, the text stays at "0s" instead of a negative span.
                buildingTimerText.text = diffMil > 0 ? Utils.FormatTimeSpan(diff) : "0s";
                buildingTimerText.ForceMeshUpdate();

                // On expiry the record is cleared and UpdateBoosts looks it up again in the city's
                // boosts, which resets the active state and may assign _cityBoost again.
                if (diffMil <= 0)
                {
                    _cityBoost = null;
                    UpdateBoosts();
                }
            }
        }

        # endregion

        #region UI

        protected override void OnUpdateUI()
        {
            // Nothing is built until a building has been assigned.
            if (data == null)
            {
                return;
            }

            if (_desaturate == null)
            {
                // One private copy of the material per panel opening, made on the first refresh.
                _desaturate = Instantiate(desaturate);
            }

            // Only a step listed among the city's pending next steps can still take investment;
            // any other shown step counts as maxed.
            if (Game.instance.user.City.nextImprovementsUid.Contains(improvementData.uid))
            {
                isMaxed = false;
            }
            else
            {
                isMaxed = true;
            }

            if (improvementData == null)
            {
                OnExit();
            }

            // The cached figures are cleared before the section builders read them, so each
            // refresh starts from the current city investments.
            ResetInternalData();

            // UpdateUnlocks and UpdateBoosts both rebuild the unlock history, and all four
            // builders read the isMaxed value set above.
            UpdateInvestment();
            UpdateUnlocks();
            UpdateBoosts();
            UpdateImprovement();

            confirmControl.gameObject.SetActive(false);
            // The investment panel needs the boosts tab and a previous step that grants individual
            // boosts; the very first step of a building never shows it.
            investmentPanel.gameObject.SetActive(buildingBoostsButton.isToggled && (previousImprovementData != null && previousImprovementData.individuals.Count > 0));
            unlockPanel.gameObject.SetActive(buildingNextLevelButton.isToggled);
            investorsPanel.gameObject.SetActive(buildingTopInvestorsButton.isToggled);

            // The request is sent at most once until its answer arrives, even if the tabs are
            // toggled repeatedly.
            if (buildingTopInvestorsButton.isToggled && _canUpdateInvestor)
            {
                _canUpdateInvestor = false;
                UpdateTopInvestors();
            }
        }

        /// <summary>
        /// Zero marks each cached figure as "not computed", so the next read of each property looks
        /// it up again.
        /// </summary>
        private void ResetInternalData()
        {
            _currentInvestment = 0;
            _previousInvestment = 0;
            _maxInvestment = 0;
        }

        private void UpdateUnlocks()
        {
            // Rows are only built while the next-level tab is on.
            if (!buildingNextLevelButton.isToggled)
            {
                return;
            }

            UpdateUnlocksData();

           // These are the unlocks defined on the shown step itself, used to find the upcoming
           // value of an unlock already granted; SingleOrDefault throws if two entries share the
           // same type and unlock.
           List<ImprovementUnlockData> improvementsUnlocks = Game.instance.data.FindImprovementUnlocks(improvementData).ToList();

           Utils.DestroyChildren(unlockContent, true);

           // Becomes true once a row at the pending level has been placed (or, when maxed, once
           // any repeated unlock has been placed); rows that follow then show their own max
           // instead of the upcoming one.
           bool hasConclusionAvaiable = false;
           bool wasFinished = false;

            foreach (ImprovementUnlockData unlock in _mergedUnlocks)
            {
                // For the townhall, all level-1 unlocks collapse into a single checked "basic
                // unlocks" row; wasFinished skips the rest of them.
                if (improvementData.uid.StartsWith("townhall") && unlock.unlockedAt == 1)
                {
                    if (wasFinished)
                    {
                        continue;
                    }

                    DetailBuildingUnlockControl control = Clone<DetailBuildingUnlockControl>(unlockPrefab);
                    control.SetParent(unlockContent);
                    control.description.text = Game.instance.text.GetText("improvement_basic_unlocks");
                    control.imageDescription.text = string.Empty;
                    control.image.LoadAsync("invisible");

                    control.checkmark.gameObject.SetActive(true);
                    control.level.text = Utils.FormatNumber(unlock.unlockedAt);

                    wasFinished = true;

                    continue;
                }

                // Every other merged unlock gets its own row, which UpdateSpecificUnlock may hide.
                DetailBuildingUnlockControl controlp = Clone<DetailBuildingUnlockControl>(unlockPrefab);
                controlp.SetParent(unlockContent);

                if (unlock.isNew)
                {
                    controlp.imageDescription.text = string.Empty;
                    controlp.level.text = Utils.FormatNumber(unlock.unlockedAt);

                    bool show = UpdateSpecificUnlock(unlock, null, false, controlp.image, controlp.description, controlp.imageDescription);
                    controlp.gameObject.SetActive(show);

                    // Rows at the pending level stay unchecked unless the building is maxed; every
                    // other row is checked because its level has already been reached.
                    if (unlock.unlockedAt != improvementData.level || isMaxed)
                    {
                        controlp.checkmark.gameObject.SetActive(true);
                    }
                    else
                    {
                        if (!hasConclusionAvaiable)
                        {
                            hasConclusionAvaiable = true;
                        }

                        controlp.checkmark.gameObject.SetActive(false);
                    }
                }
                else
                {
                    // The same unlock as defined on the shown step; passed on so the row can show
                    // the value it will reach.
                    ImprovementUnlockData nextUnlock = improvementsUnlocks.SingleOrDefault(x => x.type == unlock.type && x.unlock == unlock.unlock);
                    controlp.level.text = Utils.FormatNumber(unlock.unlockedAt);
                    controlp.checkmark.gameObject.SetActive(true);

                    // The flag keeps the upcoming value on the first matching rows only; once a
                    // pending-level row has been placed, later rows fall back to their own max.
                    bool show = UpdateSpecificUnlock(unlock, nextUnlock, hasConclusionAvaiable, controlp.image, controlp.description, controlp.imageDescription);
                    controlp.gameObject.SetActive(show);

                    if (unlock.unlockedAt != improvementData.level || isMaxed)
                    {
                        controlp.checkmark.gameObject.SetActive(true);

                        // When maxed there is no upcoming value, so later rows use their own max.
                        if (isMaxed)
                        {
                            hasConclusionAvaiable = true;
                        }
                    }
                    else
                    {
                        if (!hasConclusionAvaiable)
                        {
                            hasConclusionAvaiable = true;
                        }


                        controlp.checkmark.gameObject.SetActive(false);
                    }
                }
            }

            // More than four children scroll from the top. Fewer are centred vertically, and this
            // branch runs only when the layout is not already centred.
            if (unlockContent.childCount > 4)
            {
                unlockLayout.childAlignment = TextAnchor.UpperLeft;
                unlockContent.anchoredPosition = Vector2.zero;
                unlockContent.pivot = new Vector2(0, 1);
                unlockScroll.value = 1;
            }
            else if (unlockLayout.childAlignment != TextAnchor.MiddleCenter)
            {
                unlockLayout.childAlignment = TextAnchor.MiddleCenter;
                // Offsets the content by half the free height: a panel 800 high with content 300
                // high gives a y of -250.
                unlockContent.anchoredPosition = new Vector2(0, -(this.rectTransform.rect.height - unlockContent.rect.height) / 2);
                unlockContent.pivot = new Vector2(0, 0.5f);
                unlockScroll.value = 0.5f;

            }
        }

        // Returns false if the unlock shouldn't be shown, true otherwise
        private bool UpdateSpecificUnlock(ImprovementUnlockData unlock, ImprovementUnlockData nextUnlock, bool updatedNextLevelUnlock, ImageLoader il, TMPro.TextMeshProUGUI description, TMPro.TextMeshProUGUI imageDescription)
        {
            bool response = true;

            // The secondary text is cleared first, so cases that never set it show nothing.
            if (imageDescription != null)
            {
                imageDescription.text = string.Empty;
            }

            // First appearance of this unlock in the family's history.
            if (unlock.isNew)
            {
                switch (unlock.type)
                {
                    case ImprovementUnlockData.Type.Resource:

                        il.LoadAsync(unlock.unlock);
                        description.text = String.Format(Game.instance.text.GetText("improvement_new_resource"), Game.instance.data.GetText(unlock.unlock));
                        break;

                    case ImprovementUnlockData.Type.Worker:

                        Worker w = Game.instance.user.FindWorkerByUid(unlock.unlock);

                        il.LoadAsync(w.headTextureName);
                        description.text = String.Format(Game.instance.text.GetText("improvement_new_worker"), Utils.FormatTitle(w.data.name));

                        break;

                    case ImprovementUnlockData.Type.Hero:

                        Customer c = Game.instance.user.FindCustomerByUid(unlock.unlock);

                        il.LoadAsync(c.headTextureName);
                        description.text = String.Format(Game.instance.text.GetText("improvement_new_hero"), Utils.FormatTitle(c.data.name));

                        break;

                    case ImprovementUnlockData.Type.Adventure:

                        AdventureData a = Game.instance.data.FindAdventure(unlock.unlock);

                        il.LoadAsync(a.uid);
                        description.text = String.Format(Game.instance.text.GetText("improvement_new_adventure"), Utils.FormatTitle(a.name));

                        break;
                    
                    case ImprovementUnlockData.Type.Population:
                        
                        il.LoadAsync("icon_building_townhall");

                        description.text = Game.instance.text.GetText("improvement_new_population");

                        break;

                    case ImprovementUnlockData.Type.Building:

                        // The family's first entry supplies the name shown for the unlocked
                        // building.
                        ImprovementData improvement = Game.instance.data.ImprovementFamilies[unlock.unlock][0];

                        il.LoadAsync("icon_building_" + unlock.unlock);

                        // A building that is still on its first step also shows how many levels it
                        // opens.
                        if (Game.instance.user.City.IsImprovementFirstStep(improvement))
                        {
                            description.text = String.Format(Game.instance.text.GetText("improvement_new_building_level"), improvement.name);
                            if (imageDescription != null)
                            {
                                imageDescription.text = String.Format("{0} {1}", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(unlock.max));
                            }
                        }
                        else
                        {
                            description.text = String.Format(Game.instance.text.GetText("improvement_new_building"), improvement.name);
                        }

                        break;

                    case ImprovementUnlockData.Type.Pve:

                        // A new raid always shows the first tier icon; repeated raid unlocks pick
                        // their tier from max.
                        il.LoadAsync("icon_tier1.$ns");
                        description.text = Game.instance.text.GetText("improvement_new_city_raid");

                        break;


                    case ImprovementUnlockData.Type.Pvp:

                        il.LoadAsync(unlock.pvpHero.hdAsset + "_head");
                        description.text = String.Format(Game.instance.text.GetText("improvement_new_pvp_hero"), unlock.pvpHero.name);

                        break;
                }
            }
            else
            {
                // Repeated unlock: the text shows the new cap or amount rather than the unlock
                // itself.
                switch (unlock.type)
                {
                    case ImprovementUnlockData.Type.Resource:

                        il.LoadAsync(unlock.unlock);
                        description.text = String.Format(Game.instance.text.GetText("improvement_unlock_rate"), Game.instance.data.GetText(unlock.unlock));

                        if (imageDescription != null)
                        {
                            CityCustomization cu = Game.instance.user.City.GetCustomizationByFamily(improvementData.family);
                            // The hourly rate is scaled by the family customization's first
                            // upgrade value and rounded with Math.Round, which uses to-even
                            // rounding by default. For example, a max of 10 and a value of 1.5
                            // gives 15 per hour.
                            double amount = (cu == null ? unlock.max : Math.Round(unlock.max * cu.data.upgrades[0].val));
                            imageDescription.text = String.Format("{0} {1}", Utils.FormatNumber(amount), Game.instance.text.GetText("boost_per_hour"));
                        }

                        break;

                    case ImprovementUnlockData.Type.Worker:

                        Worker w = Game.instance.user.FindWorkerByUid(unlock.unlock);

                        il.LoadAsync(w.headTextureName);
                        description.text = String.Format(Game.instance.text.GetText("improvement_unlock_max_level"), w.data.name);

                        {
                            // Uses the upcoming cap from nextUnlock until the caller has placed a
                            // pending-level row; after that, or without nextUnlock, it uses the
                            // accumulated max.
                            long levelToShow = nextUnlock != null && !updatedNextLevelUnlock ? nextUnlock.max : unlock.max;

                            if (imageDescription != null)
                            {
                                imageDescription.text = String.Format("{0} {1}", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(levelToShow));
                            }
                        }

                        break;

                    case ImprovementUnlockData.Type.Hero:

                        // Repeated hero unlocks on the townhall are hidden: this is the only case
                        // that returns false.
                        if (improvementData.uid.StartsWith("townhall"))
                        {
                            response = false;
                            break;
                        }

                        Customer c = Game.instance.user.FindCustomerByUid(unlock.unlock);

                        il.LoadAsync(c.headTextureName);
                        description.text = String.Format(Game.instance.text.GetText("improvement_unlock_max_level"), c.data.name);

                        {
                            long levelToShow = nextUnlock != null && !updatedNextLevelUnlock ? nextUnlock.max : unlock.max;

                            if (imageDescription != null)
                            {
                                imageDescription.text = String.Format("{0} {1}", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(levelToShow));
                            }
                        }

                        break;

                    case ImprovementUnlockData.Type.Adventure:

                        AdventureData a = Game.instance.data.FindAdventure(unlock.unlock);

                        il.LoadAsync(a.uid);
                        // The secondary text is cleared here on purpose, since repeated adventure
                        // unlocks show only the description.
                        description.text = String.Format(Game.instance.text.GetText("improvement_new_floors"), Utils.FormatTitle(a.name));
                        if (imageDescription != null)
                            imageDescription.text = string.Empty;
                        break;

                    case ImprovementUnlockData.Type.Population:

                        il.LoadAsync("icon_building_townhall");

                        description.text = Game.instance.text.GetText("improvement_new_population");

                        if (imageDescription != null)
                        {
                            // Population max is the running total built in UpdateUnlocksData.
                            imageDescription.text = String.Format("{0} {1}", Game.instance.text.GetText("improvement_new_pop"), Utils.FormatNumber(unlock.max));
                        }

                        break;

                    case ImprovementUnlockData.Type.Building:

                        ImprovementData improvement = Game.instance.data.ImprovementFamilies[unlock.unlock][0];

                        il.LoadAsync("icon_building_" + unlock.unlock);

                        {
                            description.text = String.Format(Game.instance.text.GetText("improvement_new_building_level"), improvement.name);
                        }

                        {
                            long levelToShow = nextUnlock != null && !updatedNextLevelUnlock ? nextUnlock.max : unlock.max;

                            if (imageDescription != null)
                            {
                                imageDescription.text = String.Format("{0} {1}", Game.instance.text.GetText("improvement_new_levels"), Utils.FormatNumber(levelToShow));
                            }
                        }

                        break;

                    case ImprovementUnlockData.Type.Pve:

                        // The tier icon name is built from max, so a max of 3 selects the third
                        // tier's icon.
                        il.LoadAsync("icon_tier" + unlock.max + ".$ns");
                        description.text = Game.instance.text.GetText("improvement_new_city_raid");

                        if (imageDescription != null)
                        {
                            imageDescription.text = String.Format("{0} {1}", Game.instance.text.GetText("level_short"), Utils.FormatNumber(unlock.max));
                        }

                        break;
                }
            }

            // True for every unlock except the hidden townhall hero case.
            return response;
        }

        private void UpdateBoosts()
        {
            // The boost whose uid equals this family; SingleOrDefault throws if two records share
            // it.
            _cityBoost = Game.instance.user.City.boosts.SingleOrDefault(x => x.uid == improvementData.family);

            // The active or inactive label is updated on every tab, before the early return below.
            if (_cityBoost != null && _cityBoost.isActive)
            {
                activeBoostFx.gameObject.SetActive(true);
                buildingTimerContent.gameObject.SetActive(true);
                buildingActiveText.text = Game.instance.text.GetText("building_active");
                buildingActiveText.fontSharedMaterial = buildingActive;
            }
            else
            {
                activeBoostFx.gameObject.SetActive(false);
                buildingTimerContent.gameObject.SetActive(false);
                buildingActiveText.text = Game.instance.text.GetText("building_inactive");
                buildingActiveText.fontSharedMaterial = buildingInactive;
            }

            // The rest fills the boosts tab only.
            if (!buildingBoostsButton.isToggled)
            {
                return;
            }

            bool hasNextLevelInformation = false;

            // A maxed building has no pending level, so no next-level preview is shown.
            if (!isMaxed)
            {
                UpdateUnlocksData();

                foreach (ImprovementUnlockData unlock in _mergedUnlocks)
                {
                    // _mergedUnlocks is sorted by level, highest first; the first entry at the
                    // pending level fills the preview and the loop ends.
                    if (unlock.unlockedAt == improvementData.level)
                    {
                        hasNextLevelInformation = true;

                        nextLevelLevel.text = Utils.FormatNumber(unlock.unlockedAt);
                        nextLevelTitle.text = Game.instance.text.GetText("building_next_unlocks");

                        if (unlock.isNew)
                        {
                            UpdateSpecificUnlock(unlock, null, false, nextLevelImage, nextLevelDescription, nextLevelImageDescription);
                        }
                        else
                        {
                            ImprovementUnlockData nextUnlock = Game.instance.data.FindImprovementUnlocks(improvementData).SingleOrDefault(x => x.type == unlock.type && x.unlock == unlock.unlock);

                            UpdateSpecificUnlock(unlock, nextUnlock, false, nextLevelImage, nextLevelDescription, nextLevelImageDescription);
                        }

                        break;
                    }
                }

            }

            // The boosts shown are those of the last completed step, or of the shown step itself
            // when it is maxed; the very first step has neither while it is pending.
            ImprovementData sharedBuildingData = isMaxed ? improvementData : previousImprovementData;

            // Both boost panels start hidden and are shown below only when their lists are
            // non-empty.
            nextLevelPanel.gameObject.SetActive(!isMaxed && hasNextLevelInformation);
            individualPanel.gameObject.SetActive(false);
            collectivePanel.gameObject.SetActive(false);

            if (sharedBuildingData != null)
            {
                if (sharedBuildingData.individuals.Count > 0)
                {
                    individualPanel.gameObject.SetActive(true);
                    individualTitle.text = Game.instance.text.GetText("instant_title");

                    foreach (RectTransform cc in individualsBoosts)
                    {
                        cc.gameObject.SetActive(false);
                    }

                    // Stops at whichever is shorter, the boost list or the slot array; extra
                    // boosts are not shown.
                    for (int i = 0; i < sharedBuildingData.individuals.Count && i < individualsBoosts.Length; ++i)
                    {
                        // This local named data hides the data property for the rest of the loop.
                        BoostData data = sharedBuildingData.individuals[i];

                        individualsBoosts[i].gameObject.SetActive(true);

                        // The shared header text is overwritten by each boost, so the last boost's
                        // type decides it.
                        switch (data.individualBoostType)
                        {
                            case BoostData.IndividualBoostType.CustomerXp:

                                individualDescription.text = Game.instance.text.GetText("boost_heroes_instant");
                                // The second dot-separated segment of modifies is used as the
                                // customer uid for the portrait.
                                individualsImages[i].LoadAsync(Game.instance.user.FindCustomerByUid(data.modifies.Split('.')[1]).headTextureName);
                                individualsDescriptions[i].text = String.Format("+{0}", Utils.abreviateNumber(data.val));

                                break;

                            case BoostData.IndividualBoostType.PlayerXp:

                                individualDescription.text = Game.instance.text.GetText("boost_xp_title");
                                individualsImages[i].LoadAsync("level_player");
                                individualsDescriptions[i].text = String.Format("+{0}", Utils.abreviateNumber(data.val));

                                break;

                            case BoostData.IndividualBoostType.QuestTime:

                                individualDescription.text = Game.instance.text.GetText("boost_quest_instant");
                                individualsImages[i].LoadAsync("icon_adventure");
                                // Fractions are shown as percentages: a value of 0.25 is displayed
                                // as "25%".
                                individualsDescriptions[i].text = String.Format("{0}%", data.val * 100.0f);

                                break;

                            case BoostData.IndividualBoostType.ResourceQuantity:

                                individualDescription.text = Game.instance.text.GetText("boost_resource_instant");
                                individualsImages[i].LoadAsync(data.modifies);
                                individualsDescriptions[i].text = String.Format("+{0}", Utils.FormatNumber(data.val));

                                break;

                            case BoostData.IndividualBoostType.WorkerXp:

                                individualDescription.text = Game.instance.text.GetText("boost_worker_instant");
                                individualsImages[i].LoadAsync(Game.instance.user.FindWorkerByUid(data.modifies.Split('.')[1]).headTextureName);
                                individualsDescriptions[i].text = String.Format("+{0}", Utils.abreviateNumber(data.val));

                                break;

                            case BoostData.IndividualBoostType.Energy:

                                individualDescription.text = Game.instance.text.GetText("boost_energy_title");
                                individualsImages[i].LoadAsync("icon_energy");
                                individualsDescriptions[i].text = String.Format("{0}%", data.val * 100.0f);

                                break;

                            case BoostData.IndividualBoostType.Upgrade:

                                individualDescription.text = Game.instance.text.GetText("boost_upgrade_instant");
                                individualsImages[i].LoadAsync("icon_upgrade");
                                individualsDescriptions[i].text = String.Format("{0}%", data.val * 100.0f);

                                break;

                            case BoostData.IndividualBoostType.Pve:

                                individualDescription.text = Game.instance.text.GetText("boost_operation_instant");
                                individualsImages[i].LoadAsync("icon_operations");
                                individualsDescriptions[i].text = String.Format("{0}%", data.val * 100.0f);

                                break;
                        }
                    }
                }

                if (sharedBuildingData.collectives.Count > 0)
                {
                    collectivePanel.gameObject.SetActive(true);
                    collectiveTitle.text = Game.instance.text.GetText("boost_title");

                    foreach (RectTransform cc in collectivesBoosts)
                    {
                        cc.gameObject.SetActive(false);
                    }

                    
                    for (int i = 0; i < sharedBuildingData.collectives.Count && i < collectivesBoosts.Length; ++i)
                    {
                        BoostData data = sharedBuildingData.collectives[i];

                        // DisciplineCapacity boosts leave their slot hidden, and the boosts after
                        // them keep their own index, so the row can have gaps.
                        if(data.collectiveBoostType == BoostData.CollectiveBoostType.DisciplineCapacity)
                            continue;

                        collectivesBoosts[i].gameObject.SetActive(true);

                        switch (data.collectiveBoostType)
                        {
                            case BoostData.CollectiveBoostType.CustomerPower:

                                collectivesImages[i].LoadAsync(Game.instance.user.FindCustomerByUid(data.modifies.Split('.')[1]).headTextureName);
                                collectiveDescription.text = Game.instance.text.GetText("boost_heroes_collective");
                                collectivesDescriptions[i].text = String.Format("+{0}%", Utils.FormatNumber(data.val * 100.0f));

                                break;

                            case BoostData.CollectiveBoostType.Discipline:

                                collectivesImages[i].LoadAsync(data.modifies);                                
                                collectiveDescription.text = Game.instance.text.GetText("boost_worker_collective");
                                collectivesDescriptions[i].text = String.Format("+{0}", Utils.FormatNumber(data.val));

                                break;

                            case BoostData.CollectiveBoostType.PlayerXp:

                                collectivesImages[i].LoadAsync("level_player");
                                collectiveDescription.text = Game.instance.text.GetText("boost_xp_title");
                                collectivesDescriptions[i].text = String.Format("+{0}", Utils.FormatNumber(data.val));

                                break;

                            case BoostData.CollectiveBoostType.QuestTime:

                                collectivesImages[i].LoadAsync("icon_adventure");
                                collectiveDescription.text = Game.instance.text.GetText("boost_quest_collective");
                                collectivesDescriptions[i].text = String.Format("{0}%", data.val * 100.0f);

                                break;

                            case BoostData.CollectiveBoostType.ResourceRate:

                                // The first underscore-separated segment of modifies is used as
                                // the resource image name.
                                collectivesImages[i].LoadAsync(data.modifies.Split('_')[0]);
                                collectiveDescription.text = Game.instance.text.GetText("boost_resource_collective");
                                collectivesDescriptions[i].text = String.Format("+{0}", Utils.FormatNumber(data.val));

                                break;

                            case BoostData.CollectiveBoostType.WorkerXp:

                                collectivesImages[i].LoadAsync(Game.instance.user.FindWorkerByUid(data.modifies.Split('_')[0]).headTextureName);
                                collectiveDescription.text = Game.instance.text.GetText("boost_xp_title");
                                collectivesDescriptions[i].text = String.Format("+{0}", Utils.FormatNumber(data.val));

                                break;

                            case BoostData.CollectiveBoostType.Upgrade:

                                collectivesImages[i].LoadAsync("icon_upgrade");
                                collectiveDescription.text = Game.instance.text.GetText("boost_upgrade_collective");
                                collectivesDescriptions[i].text = String.Format("{0}%", data.val * 100.0f);

                                break;

                            case BoostData.CollectiveBoostType.Pve:

                                collectivesImages[i].LoadAsync("icon_operations");
                                collectiveDescription.text = Game.instance.text.GetText("boost_operation_collective");
                                collectivesDescriptions[i].text = String.Format("{0}%", data.val * 100.0f);

                                break;
                        }
                    }
                }
            }
        }

        private void UpdateTopInvestors()
        {

            // Nothing is requested unless the investors tab is on.
            if ( !buildingTopInvestorsButton.isToggled )
            {
                return;
            }

            // Old rows are cleared right away, so an empty list shows while the answer is pending.
            Utils.DestroyChildren(investorsContent, true);

            // Cycling is blocked until the answer arrives, so the rows cannot land on a different
            // building.
            nextBuilding.interactable = false;
            prevBuilding.interactable = false;

            // The answer comes back through OnGetTopInvestors, which Initialize registered.
            Game.instance.ServerSend("command", "GetTopInvestors", "family", improvementData.family);
            
        }

        private void OnGetTopInvestors(object eventHandler, NetworkEventDispatcher.EventArgs args)
        {
            // Cycling is unlocked again on any answer, including one with no list.
            nextBuilding.interactable = true;
            prevBuilding.interactable = true;

            var topInvestors = (args.evt as GetTopInvestors).topInvestors;

            if (topInvestors != null)
            {
                int ii = 1;

                // More than five investors scroll from the top; fewer are centred, as in
                // UpdateUnlocks.
                if (topInvestors.Count > 5)
                {
                    investorsLayout.childAlignment = TextAnchor.UpperLeft;
                    investorsContent.anchoredPosition = Vector2.zero;
                    investorsContent.pivot = new Vector2(0, 1);
                    investorsScroll.value = 1;
                }
                else if (investorsLayout.childAlignment != TextAnchor.MiddleCenter)
                {
                    investorsLayout.childAlignment = TextAnchor.MiddleCenter;
                    investorsContent.anchoredPosition = new Vector2(0, -(this.rectTransform.rect.height - investorsContent.rect.height) / 2);
                    investorsContent.pivot = new Vector2(0, 0.5f);
                    investorsScroll.value = 0.5f;

                }

                // Rows follow the order of the response, and the rank shown counts up from 1.
                foreach (Dictionary<string, object> investor in topInvestors)
                {
                    DetailBuildingInvestorControl control = Clone<DetailBuildingInvestorControl>(investorPrefab, false);
                    control.SetParent(investorsContent);

                    // The investor's "id" is matched against city members; an unknown id leaves
                    // the prefab's name and mayor badge untouched.
                    var split = Game.instance.user.City.members.SingleOrDefault(x => x.id == investor["id"] as string);

                    if (split != null)
                    {
                        control.username.text = split.name;
                        // The current player's name uses its own material so it stands out from
                        // other members.
                        control.username.fontSharedMaterial = split.id == Game.instance.user.Id ? control.cityPlayer : control.cityMember;
                        control.mayorImage.gameObject.SetActive(split.id == Game.instance.user.City.mayorId);
                    }

                    // The "a" entry is unboxed straight to long, which throws if the boxed value
                    // has any other type.
                    control.amount.text = Utils.abreviateNumber((long)investor["a"]);
                    control.rank.text = String.Format("{0}. ", Utils.FormatNumber(ii));
                    ii++;
                }
            }

            // Re-arms the request guard checked in OnUpdateUI.
            _canUpdateInvestor = true;
        }

        private void UpdateImprovement()
        {
            if (improvementData != null)
            {
                // The crown marks the mayor's pick, the same condition that gives the price
                // discount.
                mayorCrownImage.gameObject.SetActive(_isMayorPick);

                string title = Utils.FormatTitle(Game.instance.data.FindImprovementName(improvementData, false));

                buildingNameTxt.text = title;

                // The class label is chosen by family id. A family not listed here keeps the
                // label's previous text.
                switch (improvementData.family)
                {
                    case "townhall":

                        // The townhall shows its own name as the class label.
                        buildingClassTxt.text = title;

                        title = Game.instance.user.City.GetName();
                        break;

                    case "tavern":

                        buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("quest_building"));
                        break;

                    case "traininghall":
                    case "temple":
                    case "magicschool":
                    case "hunterslodge":
                    case "fightersguild":
                    case "thiefhideout":
                    case "fountain":
                    case "cathedral":
                    case "warcollege":
                    case "port":
                    case "theater":

                        buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("hero_building"));

                        break;

                    case "park":
                    case "forge":
                    case "market":
                    case "tradersquare":
                    case "sorcerertower":
                    case "guildhouse":
                    case "minerguild":

                        buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("worker_building"));

                        break;

                    case "ironmine":
                    case "sawmill":
                    case "tannery":
                    case "garden":
                    case "foundry":
                    case "finewoods":
                    case "textile":
                    case "gemcutters":
                    case "refinery":
                    case "manabeacon":

                        buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("resource_building"));

                        break;

                    case "castle":

                        buildingClassTxt.text = Utils.FormatTitle(Game.instance.text.GetText("module_special"));

                        break;

                    default:
                        break;
                }

                buildingProgress.gameObject.SetActive(true);

                if (!isMaxed)
                {
                    // For a pending step at level 6, this shows 5 as completed and 6 as next.
                    buildingLevel.text = (improvementData.level - 1).ToString();
                    buildingNextLevel.text = improvementData.level.ToString();

                    buildingProgress.gameObject.SetActive(true);
                    buildingProgress.minValue = 0;
                    buildingProgress.maxValue = 1;
                    // Progress within the pending step only: 500 invested out of 2000 fills a
                    // quarter.
                    buildingProgress.value = (float)currentInvestment / (float)maxInvestment;
                    buildingProgressFill.LoadAsync("meter_fill_green");
                    maxLevelText.text = string.Empty;
                    nextLevelText.text = string.Empty;
                    progressText.text = String.Format("{0} <color=#DDDDDD>/ {1}", Utils.FormatNumber(currentInvestment), Utils.FormatNumber(maxInvestment));
                }
                else
                {
                    buildingLevel.text = improvementData.level.ToString();
                    buildingNextLevel.text = Game.instance.text.GetText("building_level_capped");
                    nextLevelText.text = string.Empty;
                    progressText.text = string.Empty;

                    // The next level's uid replaces the last two characters with the next level as
                    // two digits: "tavern07" at level 7 becomes "tavern08".
                    string uid = improvementData.uid.Substring(0, improvementData.uid.Length - 2) + String.Format("{0:D2}", improvementData.level + 1);

                    // A further level exists, but it is not pending yet, so the bar shows full in
                    // gray.
                    if (Game.instance.data.Improvements.ContainsKey(uid))
                    {
                        buildingProgress.minValue = 0;
                        buildingProgress.maxValue = 1;
                        buildingProgress.value = 1;
                        buildingProgressFill.LoadAsync("meter_fill_gray");
                        maxLevelText.text = string.Empty;

                        ImprovementData nextData = Game.instance.data.Improvements[uid];
                        // A non-null result names the building and level that must be reached
                        // first; it is shown under the blocked text.
                        ImprovementData next = Game.instance.user.City.GetNextStepToUnlock(nextData);

                        if (next != null)
                        {
                            buildingNextLevel.text = string.Empty;
                            nextLevelText.text = Game.instance.text.GetText("building_level_blocked") + String.Format("\n<size=-5>{0}", String.Format(Game.instance.text.GetText("building_parent"),
                                                                                                                        Game.instance.data.FindImprovementName(next, true), next.level));
                        }
                    }
                    else
                    {
                        // No further level exists at all, so the bar is hidden and the max-level
                        // text is shown.
                        buildingProgress.gameObject.SetActive(false);
                        maxLevelText.text = Game.instance.text.GetText("max_level");
                    }
                }

                // Rebuilds the text meshes now, so the new strings are laid out this frame.
                buildingLevel.ForceMeshUpdate();
                nextLevelText.ForceMeshUpdate();
                progressText.ForceMeshUpdate();
            }
        }

        private void OnShadowLoaded(LoadResult res)
        {
            // Detached first, so a failed load also leaves the handler unregistered.
            _loadingShadowRef.OnAsyncResult -= OnShadowLoaded;

            if (res != LoadResult.Ok)
            {   
                return;
            }

            // The shadow instance is parented without keeping world position, so it takes the
            // root's layout.
            GameObject asset = _loadingShadowRef.Instanciate<GameObject>();

            asset.transform.SetParent(buildingImageShadowRoot, false);
          
        }

        private void OnUpgradeLoaded(LoadResult result)
        {
            // Detached first, matching the single += in the data setter.
            _loadingUpgradeRef.OnAsyncResult -= OnUpgradeLoaded;

            if (result != LoadResult.Ok)
            {
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(_loadingUpgradeRef.GetAsset<GameObject>());


            go.transform.SetParent(buildingUpgradeRoot, false);
            // The instance takes the root's layer so it renders like the rest of the panel.
            go.layer = buildingUpgradeRoot.gameObject.layer;

            // Kept for the invest and level-up triggers; it is null if the model has no Animator.
            _upgradeAnimator = go.GetComponent<Animator>();

            if (_upgradeAnimator != null)
                _upgradeAnimator.SetTrigger(IDLE_TRIGGER_NAME);
        }


        #endregion

        #region Investiment

        private void UpdateInvestment()
        {
            // Every control is enabled first; UpdateSliderState then disables the gold pay button
            // if the user cannot afford the price.
            if (improvementData != null)
            {
                investGoldButton.interactable = true;
                investGemsButton.interactable = true;

                investmentGoldButton.interactable = true;
                investmentGemsButton.interactable = true;


                investmentSlider.interactable = true;

                // Read once, since the property recomputes its tier lookups on every access.
                long minimum = minimumInvestment;

                if (!isMaxed)
                {
                    // The minimum is cut to what remains: with 1950 of 2000 invested and a minimum
                    // of 100, the minimum becomes 50.
                    minimum = currentInvestment + minimum > maxInvestment ? maxInvestment - currentInvestment : minimum;
                }

                investmentSlider.minValue = Convert.ToSingle(minimum);
                // When not maxed, the range ends at the remaining amount but never below the
                // minimum; a maxed step uses maxInvestment as the range end.
                investmentSlider.maxValue = !isMaxed ? Mathf.Max(investmentSlider.minValue, maxInvestment - currentInvestment) : maxInvestment;

                // Passing 1 sends the value through UpdateSlider's rounding and clamping, which
                // resets the slider to its low end.
                UpdateSlider(1);

                // Brings the toggles and the visible pay button in line with _isGold.
                investGoldButton.isToggled = _isGold;
                investGemsButton.isToggled = !_isGold;
                investmentGoldButton.gameObject.SetActive(_isGold);
                investmentGemsButton.gameObject.SetActive(!_isGold);
            }
        }
        private void UpdateSlider(float f)
        {
            // The snapping step, the same minimum used for the slider's range.
            long minimum = minimumInvestment;

            // A zero range means there is nothing to invest, so the value and buttons are left
            // alone.
            if (investmentSlider.maxValue != 0)
            {
                // The value is snapped with Utils.MRound against the minimum and clamped into the
                // slider range. Assigning it raises onValueChanged again when it differs, which
                // re-enters this method with the snapped value.
                float finalValue = Math.Max(investmentSlider.minValue, Math.Min(investmentSlider.maxValue, Utils.MRound(f, minimum)));
                investmentSlider.value = finalValue;
                UpdateSliderState();
            }
        }

        private void UpdateSliderState()
        {
            if (_isGold)
            {
                // The mayor's pick pays a discounted price: 1000 gold with a discount of 0.2 costs
                // 800.
                float investment = _isMayorPick ? Utils.RealRound(investmentSlider.value * (1 - Game.instance.data.constants.cityMayorPickDiscount)) : investmentSlider.value;

                // The gold button is enabled only when the user has at least the discounted price.
                investmentGoldButton.interactable = Game.instance.user.Gold >= investment;
                investmentGoldButton.text = Utils.abreviateNumber(investment);


                if (investmentGoldButton.interactable)
                {
                    // The material is switched only while the button is enabled, so a disabled
                    // button keeps its current look.
                    investmentGoldButton.buttonText.fontSharedMaterial = _isMayorPick ? mayorPickDiscountMat : goldInvestmentMat;
                }
            }
            else
            {
                // The gems button stays enabled; TriggerPayGems checks the gem balance when it is
                // pressed.
                investmentGemsButton.interactable = true;

                // The gem price is converted from the discounted gold amount.
                investmentGemsButton.text = Utils.abreviateNumber(City.GemsCostForGoldInvestment(Convert.ToInt64(_isMayorPick ? Utils.RealRound(investmentSlider.value * (1 - Game.instance.data.constants.cityMayorPickDiscount)) : investmentSlider.value)));
                investmentGemsButton.buttonText.fontSharedMaterial = _isMayorPick ? mayorPickDiscountMat : gemsInvestmentMat;
            }

            addedInvestmentSlider.minValue = 0;
            addedInvestmentSlider.maxValue = 1;
            // Projected fill after paying: (500 + 100) / 2000 gives 0.3.
            addedInvestmentSlider.value = (currentInvestment + investmentSlider.value) / maxInvestment;
        }

        private void UpdateUnlocksData()
        {
            // Rebuilt from scratch from static data on every call, so it always reflects the
            // current level.
            _unlocks.Clear();

            // Walks the family's steps up to and including the shown level, in the order the
            // family list holds them.
            foreach (ImprovementData upData in Game.instance.data.ImprovementFamilies[improvementData.family].Where(x => x.level <= improvementData.level))
            {
                foreach (ImprovementUnlockData unlock in Game.instance.data.FindImprovementUnlocks(upData))
                {
                    // An earlier entry with the same type and unlock makes this one a repeat;
                    // otherwise it is the unlock's first appearance and is marked new.
                    if (_unlocks.ContainsKey(unlock.type))
                    {
                        ImprovementUnlockData lastData = _unlocks[unlock.type].LastOrDefault(x => x.unlock == unlock.unlock);

                        if (lastData != null)
                        {
                            long max = unlock.max;

                            if (lastData.type == ImprovementUnlockData.Type.Population || lastData.type == ImprovementUnlockData.Type.Resource)
                            {
                                // Population and resource amounts add up over levels: a rate of 10
                                // at level 2 and 5 at level 4 gives entries of 10 and 15. Other
                                // types keep each step's own max.
                                max = (long)(lastData.max + unlock.max);
                            }

                            _unlocks[unlock.type].Add(new ImprovementUnlockData(unlock.type, unlock.unlock, max, upData.level, false));
                        }
                        else
                        {
                            _unlocks[unlock.type].Add(new ImprovementUnlockData(unlock.type, unlock.unlock, unlock.max, upData.level, true));
                        }
                        
                    }
                    else
                    {
                        _unlocks.Add(unlock.type, new List<ImprovementUnlockData>() { new ImprovementUnlockData(unlock.type, unlock.unlock, unlock.max, upData.level, true) });
                    }
                }
            }

            _mergedUnlocks.Clear();

            foreach (List<ImprovementUnlockData> data in _unlocks.Select(x => x.Value))
            {
                _mergedUnlocks.AddRange(data);
            }

            // Highest level first; List.Sort is not stable, so the order of entries within the
            // same level is not fixed.
            _mergedUnlocks.Sort((x, y) => y.unlockedAt.CompareTo(x.unlockedAt));
        }
        #endregion

        #region User Actions Interaction

        private void TriggerGold()
        {
            // Acts only when the gold toggle does not already report itself on; it switches the
            // currency, rebuilds the range and price, and turns the gems toggle off.
            if (!investGoldButton.isToggled)
            {
                _isGold = true;

                UpdateInvestment();

                investGemsButton.isToggled = false;
            }
        }

        private void TriggerGems()
        {
            // Mirror of TriggerGold for gems.
            if (!investGemsButton.isToggled)
            {
                _isGold = false;

                UpdateInvestment();

                investGoldButton.isToggled = false;
            }
        }

        private void TriggerPayGold()
        {
            // Sends the snapped slider amount as gold, with no gem prediction; isMaxed tells the
            // server whether the shown step was still pending.
            _command.Send(new object[] { "command", "CityInvestment", "improvement", improvementData.uid, "amount", Convert.ToInt64(investmentSlider.value), "useGems", false, "gemsPrediction", 0, "isMaxed", isMaxed });
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_CollectCoins);
            Game.instance.fxManager.BuildingDetailInvest(buildingImage.gameObject);

            // The invest animation plays on both animators as soon as the command is sent.
            animator.SetTrigger(INVEST_TRIGGER_NAME);

            if (_upgradeAnimator != null)
                _upgradeAnimator.SetTrigger(INVEST_TRIGGER_NAME);
        }

        private void TriggerPayGems()
        {
            // The balance check uses the gem cost of the undiscounted slider amount.
            long inGems = City.GemsCostForGoldInvestment(Convert.ToInt64(investmentSlider.value));

            if (Game.instance.user.Gems >= inGems)
            {
                confirmControl.gameObject.SetActive(true);
                // The command is sent only when the user confirms in the dialog.
                confirmControl.Init(result =>
                {
                    if (result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
                    {
                        // The prediction is recomputed from the slider value at confirm time and
                        // sent alongside useGems.
                        _command.Send(new object[] { "command", "CityInvestment", "improvement", improvementData.uid, "amount", Convert.ToInt64(investmentSlider.value), "useGems", true, "gemsPrediction", City.GemsCostForGoldInvestment(Convert.ToInt64(investmentSlider.value)), "isMaxed", isMaxed });
                        Game.instance.fxManager.BuildingDetailInvest(buildingImage.gameObject);

                        animator.SetTrigger(INVEST_TRIGGER_NAME);

                        if (_upgradeAnimator != null)
                            _upgradeAnimator.SetTrigger(INVEST_TRIGGER_NAME);
                    }
                });
            }
            else
            {
                // Not enough gems: the missing-gems popup is shown instead of the dialog.
                PopupUtils.MissingGemsShow(false);
            }
        }

        private void NextBuilding()
        {
            // Wraps around the list. A building missing from the list jumps to the first one, and
            // First throws if the list is empty. With three entries, index 2 goes to index 0.
            int index = buildingsData.IndexOf(improvementData);

            if (index == -1)
            {
                data = buildingsData.First();
            }
            else if (index == (buildingsData.Count - 1))
            {
                data = buildingsData.First();
            }
            else
            {
                data = buildingsData.ElementAt(index + 1);
            }

            // A confirmation left open would otherwise apply to the new building.
            confirmControl.gameObject.SetActive(false);
        }

        private void PreviousBuilding()
        {
            // Wraps around like NextBuilding: index 0 goes to the last entry.
            int index = buildingsData.IndexOf(improvementData);

            if (index == -1)
            {
                data = buildingsData.First();
            }
            else if (index == 0)
            {
                data = buildingsData.Last();
            }
            else
            {
                data = buildingsData.ElementAt(index - 1);
            }

            confirmControl.gameObject.SetActive(false);
        }

        private void UpdateBuildingsData()
        {
            // Pending next steps come first, then the current step of each family that has no
            // pending step.
            buildingsData.Clear();
            foreach (string uid in Game.instance.user.City.nextImprovementsUid)
            {
                buildingsData.Add(Game.instance.data.Improvements[uid]);
            }

            foreach (string curUid in Game.instance.user.City.currentImprovementsUid)
            {
                ImprovementData currentImprovement = Game.instance.data.Improvements[curUid];

                // Keeps one entry per family; SingleOrDefault throws if two entries already share
                // a family.
                if (buildingsData.SingleOrDefault(x => x.family == currentImprovement.family) == null)
                {
                    buildingsData.Add(currentImprovement);
                }
            }
        }

        private void OnExit()
        {
            // Closes the panel through the window manager, which leads to Shutdown.
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        #endregion

        #region Events

        private void OnCityChange(object sender, EventArgs e)
        {
            // Every cached figure is invalidated, so the properties below recompute from the new
            // city state.
            _previousInvestment = 0;
            _currentInvestment = 0;
            _maxInvestment = 0;

            // The step is still pending: the figures are refreshed in place without rebuilding the
            // unlock rows.
            if (Game.instance.user.City.nextImprovementsUid.Contains(improvementData.uid))
            {
                // The slider restarts at the minimum, and its range ends at what is left to
                // invest.
                investmentSlider.maxValue = maxInvestment - currentInvestment;
                investmentSlider.value = minimumInvestment;

                UpdateSliderState();
    
                UpdateBuildingsData();
                UpdateImprovement();
                 UpdateBoosts();
            }
            else
            {
                // The step is no longer pending; if the family has a new next step, the building
                // has levelled up.
                ImprovementData newData = Game.instance.user.City.GetNextFamilyImprovementData(improvementData.family);

                if (newData != null)
                {                  
                    // Switching data reloads the art for the new step before the level-up effect
                    // and animations play.
                    data = newData;

                    Game.instance.fxManager.BuildingDetailLevelUp(buildingLevelImage.gameObject);

                    animator.SetTrigger(LEVEL_UP_TRIGGER_NAME);

                    if (_upgradeAnimator != null)
                        _upgradeAnimator.SetTrigger(LEVEL_UP_TRIGGER_NAME);

                }
                else if (!isMaxed)
                {
                    // The step is no longer pending, no next step exists, and isMaxed is still
                    // false, so the whole panel is redrawn.
                    UpdateUI();
                }
                else
                {
                    // Already maxed: only the boost state can have changed.
                    UpdateBoosts();
                }
            }
        }

        private void OnBoostsChange(object sender, CallbackArg e)
        {
            // Any change to the city's boosts, or to a single boost, rebuilds the boost panels and
            // the active state.
            UpdateBoosts();
        }

        #endregion

        /// <summary>
        /// Public so it can be bound to a slider click event; it plays the generic click sound.
        /// </summary>
        public void PlaySoundOnSliderClick()
        {
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
        }
    }
}
