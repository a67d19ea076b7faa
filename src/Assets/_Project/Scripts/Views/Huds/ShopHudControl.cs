/*
 * Builds the workshop HUD. Start clones the crafting-slot, module-option and resource-quantity
 * panels from prefabs, subscribes to user, level-loading and module-selection events, and sets the
 * button labels; OnDestroy removes the same subscriptions and destroys those clones. Changes to
 * the tutorial flag, level, gold, tutorial-invest progress and loaded level all lead to
 * UpdateVisibleButtons, which chooses between the city button and the tutorial invest button.
 * Quest and invitation changes refresh the tavern and city notification dots. Selecting a module
 * swaps the crafting slots for the module options panel and hides the navigation notifications,
 * and deselecting swaps them back.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bellanor
{
    public class ShopHudControl : Control
    {
        public RectTransform TavernContent;
        public ButtonController TavernButton;
        public RectTransform CityContent;
        public ButtonController CityButton;
        public CraftingSlotsControl craftingSlotsControlPrefabs;
        private CraftingSlotsControl craftingSlotsControl;
        public ModuleOptionsControl moduleOptionsControlPrefab;
        private ModuleOptionsControl moduleOptionsControl;
        public Image tavernNotification;
        public Image cityNotification;
        public ResourcesQuantityControl resourcesQuantityPrefab;
        private ResourcesQuantityControl resourcesQuantityControl;
        public ButtonController TutInvestButton;
        public TextMeshProUGUI topLabel;
        public TextMeshProUGUI btnLabel;
        public TextMeshProUGUI progressLabel;
        /// <summary>
        /// One command sender is created per HUD and reused for every tutorial invest click.
        /// </summary>
        ServerCommand _serverCmd = new ServerCommand();

        protected override void Start()
        {
            base.Start();
            TavernButton.onClick.AddListener(OnTavern);
            CityButton.onClick.AddListener(OnCity);

            craftingSlotsControl = Clone(craftingSlotsControlPrefabs);
            craftingSlotsControl.SetParent(this);

            moduleOptionsControl = Clone(moduleOptionsControlPrefab);
            // The options panel starts hidden and is shown only through OnModuleSelected.
            moduleOptionsControl.gameObject.SetActive(false);
            moduleOptionsControl.SetParent(this);

            resourcesQuantityControl = Clone(resourcesQuantityPrefab);
            resourcesQuantityControl.SetParent(this);

            // Run once now so the buttons match the current user state before any change event
            // fires.
            UpdateVisibleButtons();

            Game.instance.user.Tutorials.Flag1.onChange += OnUpdateUi;
            Game.instance.user.Level.onChange           += OnUpdateUi;

            Game.instance.user.Gold.onChange             += OnUpdateUi;
            Game.instance.user.TutorialInvest.onChange   += OnUpdateUi;

            Game.instance.user.Quests.onChildChange     += OnQuestsChanges;
            Game.instance.user.invitations.onChange     += OnInvitationsChange;

            LoadingManager.instance.OnCurrentLoadedLevelChanged += UpdateVisibleButtons;
            GameModule.OnModuleSelected += OnModuleSelected;
            GameModule.OnModuleDeselected += OnModuleDeselected;

            UpdateTavernNotification();
            UpdateCityNotification();

            CityButton.text = Game.instance.text.GetText("city");
            // The tavern label is the name of the first improvement in the "tavern" family, not a
            // text key.
            TavernButton.text = Game.instance.data.FindImprovementName(Game.instance.data.ImprovementFamilies["tavern"][0]);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            TavernButton.onClick.RemoveListener(OnTavern);
            CityButton.onClick.RemoveListener(OnCity);

            Destroy(craftingSlotsControl);
            Destroy(moduleOptionsControl);
            Destroy(resourcesQuantityControl);

            // Each handler added in Start is removed here, so events raised after this HUD is
            // destroyed no longer reach it.
            Game.instance.user.Tutorials.Flag1.onChange -= OnUpdateUi;
            Game.instance.user.Level.onChange           -= OnUpdateUi;

            Game.instance.user.Gold.onChange      -= OnUpdateUi;
            Game.instance.user.TutorialInvest.onChange   -= OnUpdateUi;

            Game.instance.user.Quests.onChildChange -= OnQuestsChanges;
            Game.instance.user.invitations.onChange -= OnInvitationsChange;

            GameModule.OnModuleSelected -= OnModuleSelected;
            GameModule.OnModuleDeselected -= OnModuleDeselected;

            LoadingManager.instance.OnCurrentLoadedLevelChanged -= UpdateVisibleButtons;
        }

        void OnUpdateUi(object sender, CallbackArg e)
        {
            UpdateVisibleButtons();
        }

        /// <summary>
        /// The Bulk completion time has no event subscribed here, so the time-based part of the
        /// tavern dot is re-evaluated only on enable and on quest changes.
        /// </summary>
        protected override void OnEnable()
        {
            UpdateTavernNotification();
            UpdateCityNotification();
        }

        /// <summary>
        /// There are three outcomes: if the city can't be reached, the whole city area is hidden;
        /// if it can be reached but isn't unlocked, the invest button replaces the city button; if
        /// it is unlocked, the city button shows and is interactable unless ForceCanotGoInCity is
        /// set.
        /// </summary>
        void UpdateVisibleButtons()
        {
            TavernButton.interactable = Game.instance.user.CanGoInTavern();
            if (Game.instance.user.CanGoInCity())
            {
                CityContent.gameObject.SetActive(true);
                if (!Game.instance.user.UnlockedCity())
                {
                    CityButton.gameObject.SetActive(false);
                    CityButton.interactable = false;
                    TutInvestButton.gameObject.SetActive(true);
                    // Removing before adding keeps exactly one listener on the invest button,
                    // because this method runs again on every gold, level or tutorial change.
                    TutInvestButton.onClick.RemoveListener(OnTutInvestClick);
                    TutInvestButton.onClick.AddListener(OnTutInvestClick);
                    topLabel.text = Game.instance.text.GetText("tutorial_invest_label");
                    btnLabel.text = Utils.FormatNumber(Game.instance.data.Constants.cityUnlockInvestStep);
                    // Shows the amount invested so far against the total, e.g. 300 invested of
                    // 1000 gives "300/1000".
                    progressLabel.text = string.Format("{0}/{1}", Game.instance.user.TutorialInvest, Game.instance.data.Constants.cityUnlockInvestTotal);
                    // The button is enabled only when gold covers one investment step. With a step
                    // of 500, 499 gold leaves it disabled and 500 enables it.
                    TutInvestButton.interactable = Game.instance.user.Gold >= Game.instance.data.Constants.cityUnlockInvestStep;
                }
                else
                {
                    CityButton.gameObject.SetActive(true);
                    CityButton.interactable = !Game.instance.user.ForceCanotGoInCity;
                    TutInvestButton.gameObject.SetActive(false);
                    TutInvestButton.onClick.RemoveListener(OnTutInvestClick);
                }
            }
            else
            {
                CityContent.gameObject.SetActive(false);
            }
        }

        void OnQuestsChanges(object sender, CallbackArg e)
        {
            UpdateTavernNotification();
        }

        /// <summary>
        /// The dot is lit when any quest is in state "done", or when a Bulk exists that isn't in
        /// state None and whose local completion time is earlier than the local clock.
        /// </summary>
        void UpdateTavernNotification()
        {
            tavernNotification.gameObject.SetActive( (Game.instance.user.Quests.Where(x => x.State == "done").Count() > 0) || (Game.instance.user.Bulk != null && Game.instance.user.Bulk.localCompleteAt < System.DateTime.Now && Game.instance.user.Bulk.currentState != Bulk.State.None ));
        }

        void OnInvitationsChange(object sender, CallbackArg e)
        {
            UpdateCityNotification();
        }
        void UpdateCityNotification()
        {
            cityNotification.gameObject.SetActive((Game.instance.user.invitations.Count > 0));
        }

        void OnTavern()
        {
            // The click is ignored unless the tavern is reachable and the views report idle, so a
            // second transition can't start while one is running.
            if (Game.instance.user.CanGoInTavern() && Game.instance.views.IsIdle())
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoTavern);
                Game.instance.gameMachine.TransitionTo<StateTavern>();
            }
        }

        void OnCity()
        {
            if (Game.instance.user.CanGoInCity() && Game.instance.views.IsIdle())
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoCity);
                Game.instance.gameMachine.TransitionTo<StateCity>();
            }
        }

        void OnTutInvestClick()
        {
             // Nothing changes locally here. The invest label, progress and button refresh only
             // through the TutorialInvest and Gold change events subscribed in Start.
             _serverCmd.Send("command","TutorialInvest");
        }

        void OnModuleSelected(GameModule gameModule)
        {
            // A module with no module payload is ignored, so the crafting slots stay visible.
            if (gameModule.module != null)
            {
                moduleOptionsControl.data = gameModule;
                ViewNavigation view = Game.instance.views.GetLayoutView<ViewNavigation>();
                if (view != null && view.notificationsControl != null)
                {
                    view.notificationsControl.gameObject.SetActive(false);
                }
                moduleOptionsControl.gameObject.SetActive(true);
                craftingSlotsControl.gameObject.SetActive(false);
            }
        }

        void OnModuleDeselected(GameModule gameModule)
        {
            // Unlike selection, this does not check gameModule.module. It always clears the
            // options data and brings the crafting slots back.
            moduleOptionsControl.data = null;
            ViewNavigation view = Game.instance.views.GetLayoutView<ViewNavigation>();
            if (view != null && view.notificationsControl != null)
            {
                view.notificationsControl.gameObject.SetActive(true);
            }
            moduleOptionsControl.gameObject.SetActive(false);
            craftingSlotsControl.gameObject.SetActive(true);
        }
    }
}
