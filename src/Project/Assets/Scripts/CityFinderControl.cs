/*
 * Drives a three-tab city finder window: browsing joinable cities, creating a city and answering
 * invitations. Start wires every button, input field and tab toggle to handlers, requests an
 * unfiltered city list, and raises three player HUD counters. OnDestroy undoes each of those
 * registrations and lowers the same counters. Server replies arrive through OnCitiesEvent, which
 * fills the join list. Tab toggles and invitation changes both lead to OnUpdateUI, which refreshes
 * whichever tab is showing. Creating a city runs through OnCreate, which checks the join cooldown,
 * profanity, loyalty and active PvE before CreateCity sends the commands.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class CityFinderControl : Control
    {
        public Button clickCatcher;
        public ButtonController exitButton, applyButton;
        public TextMeshProUGUI topTitle;

        public TextMeshProUGUI emptyJoinCityListText;
        public TextMeshProUGUI emptyInvitationsListText;

        public ListView joinCityListView, invitationsListView;

        public ButtonsToggleController tabTogglesController;

        public ButtonToggleController joinCityTabButton, createCityTabButton,invitationTabButton;

        public RectTransform joinCityContent, createCityContent,invitationContent;
        public TextMeshProUGUI bottomText;

        public ButtonController plusReqLevelButton, minusReqLevelButton;
        public InputField reqLevelInput;
        public TextMeshProUGUI reqLevelText;
        public TextMeshProUGUI reqLevelTitle;

        public InputField nameFilterInput;
        public TextMeshProUGUI nameFilterText;
        public TextMeshProUGUI nameFilterTitle;
        public TextMeshProUGUI nameFilterPlaceholder;
        public ButtonController applyFilterButton;

        public InputField createCityNameInput;
        public TextMeshProUGUI createCityRequirement;
        public TextMeshProUGUI createCityName;
        public TextMeshProUGUI createCityNamePlaceholder;

        public ButtonController plusMinPlayerLevelButton, minusMinPlayerLevelButton;
        public TextMeshProUGUI minPlayerLevelText;
        public InputField minPlayerLevelInput;
        public ButtonToggleController privateButton;
        public ButtonController createCityButton;
        public Image invitesNotification;
        public Font defaultFont;
        public CityFinderItemControl cityFinderItemPrefab;

        /// <summary>
        /// When true, OnExit fires onTryToExit instead of closing the window. SetTutorialMode sets
        /// it, and CreateCity clears it so that creating a city really closes the window.
        /// </summary>
        private bool _isTutorial;
        /// <summary>
        /// Created in Start and reused for every GetCities, RenameCity and CreateCity request, so
        /// none of the handlers may run before Start.
        /// </summary>
        private ServerCommand _command;
        /// <summary>
        /// Set by SwitchToCreateCityTab; Start reads it to pick the first tab and falls back to the
        /// join tab when it is null.
        /// </summary>
        private ButtonToggleController _selectedTab;

        private long _reqLevel;
        /// <summary>
        /// Filter level sent with GetCities. The setter clamps negatives to 0, so pressing minus at
        /// 0 gives -1, which is stored as 0. It also writes the value to reqLevelText.
        /// </summary>
        private long reqLevel
        {
            get
            {
                return _reqLevel;
            }
            set
            {
                if (value < 0)
                    _reqLevel = 0;
                else
                    _reqLevel = value;
                reqLevelText.text = reqLevel.ToString();
            }
        }

        private string _nameFilter;
        /// <summary>
        /// The setter keeps the text inside the input field when Game.instance.IsAsianLanguage
        /// accepts it. Otherwise it empties the field and shows the text on the separate
        /// nameFilterText label. The getter always returns the stored string.
        /// </summary>
        private string nameFilter
        {
            get
            {
                return _nameFilter;
            }
            set
            {
                _nameFilter = value;
                if (Game.instance.IsAsianLanguage(_nameFilter))
                {
                    nameFilterInput.text = _nameFilter;
                }
                else
                {
                    nameFilterInput.text = string.Empty;
                    nameFilterText.text = _nameFilter;
                }
            }
        }
        private long _minPlayerLevel = 1;

        /// <summary>
        /// Values below 1 become 0 while the private toggle is on and 1 while it is off. For
        /// example, minus at 1 with private off gives 0, which is stored as 1; an empty edit also
        /// gives 0, which becomes 1.
        /// </summary>
        private long minPlayerLevel
        {
            get
            {

                return _minPlayerLevel;
            }
            set
            {
                if (value < 1)
                {
                    if(privateButton.isToggled)
                        _minPlayerLevel = 0;
                    else
                        _minPlayerLevel = 1;
                }
                else
                    _minPlayerLevel = value;
                minPlayerLevelText.text = minPlayerLevel.ToString();
            }
        }

        private string _createdCityName;
        /// <summary>
        /// Same split as nameFilter: the name stays in the input field or moves to the
        /// createCityName label. OnUpdateUI and OnCreate read the stored value.
        /// </summary>
        private string createdCityName
        {
            get
            {
                return _createdCityName;
            }
            set
            {
                _createdCityName = value;
                if (Game.instance.IsAsianLanguage(_createdCityName))
                {
                    createCityNameInput.text = _createdCityName;
                }
                else
                {
                    createCityNameInput.text = string.Empty;
                    createCityName.text = createdCityName;
                }
            }
        }

        /// <summary>
        /// Order matters at the end: the tab toggle is applied first, then UpdateVisibility shows
        /// the matching content and calls OnUpdateUI for it.
        /// </summary>
        protected override void Start()
        {
            base.Start();
            // the rows of both lists, as the prefab set them
            joinCityListView.itemPrefab = invitationsListView.itemPrefab = cityFinderItemPrefab;
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
            Game.instance.serverEventDispatcher.AddListener<GetCitiesEvent>(OnCitiesEvent);
            _command = new ServerCommand();
            // The first request carries no name or level filter. OnApply later resends it with
            // both filters.
            _command.Send("command", "GetCities");
            topTitle.text = Game.instance.text.GetText("city_finder");
            applyButton.text = Game.instance.text.GetText("apply");
            clickCatcher.onClick.AddListener(OnExit);
            applyButton.onClick.AddListener(OnApply);
            exitButton.onClick.AddListener(OnExit);
            createCityButton.onClick.AddListener(OnCreate);
            plusReqLevelButton.onClick.AddListener(OnPlusReqLevel);
            minusReqLevelButton.onClick.AddListener(OnMinusReqLevel);
            plusMinPlayerLevelButton.onClick.AddListener(OnPlusMinPlayerLevel);
            minusMinPlayerLevelButton.onClick.AddListener(OnMinusPlayerLevel);
            reqLevelInput.onEndEdit.AddListener(OnEndEditReqLevel);
            nameFilterInput.onValueChanged.AddListener(OnNameValueChanged);
            nameFilterInput.onEndEdit.AddListener(OnEndEditNameFilter);
            createCityNameInput.onEndEdit.AddListener(OnEndEditCreateCityName);
            createCityNameInput.onValidateInput += Utils.FilterEmoji;
            nameFilterInput.onValidateInput += Utils.FilterEmoji;

            createCityNameInput.onValueChanged.AddListener(OnCityNameChanged);
            minPlayerLevelInput.onEndEdit.AddListener(OnEndEditMinPlayerLevel);
            // createCityNameInput gets two value-changed listeners. One swaps the placeholder, the
            // other enables the create button.
            createCityNameInput.onValueChanged.AddListener(OnValueChangedInputCreateCityName);

            // The limit is chosen once, from the current language, whereas the create-button
            // checks apply 10 or 20 per entered name.
            createCityNameInput.characterLimit = Game.instance.IsAsianLanguage()?10:20;

            createCityRequirement.text = Game.instance.text.GetText("city_name_requirement");
            privateButton.onToggled += OnPrivate;
            joinCityTabButton.onToggled += UpdateVisibility;
            createCityTabButton.onToggled += UpdateVisibility;
            invitationTabButton.onToggled += UpdateVisibility;

            joinCityTabButton.text = Game.instance.text.GetText("city_finder_join_tab");
            createCityTabButton.text = Game.instance.text.GetText("city_finder_create_tab");
            invitationTabButton.text = Game.instance.text.GetText("city_finder_invitation_tab");


            reqLevelTitle.text = Game.instance.text.GetText("city_finder_req_level_title");
            nameFilterTitle.text = Game.instance.text.GetText("city_finder_name_filter_title");
            reqLevelText.text = reqLevel.ToString();
            nameFilterPlaceholder.text = Game.instance.text.GetText("city_finder_insert_name");
            createCityNamePlaceholder.text = Game.instance.text.GetText("city_finder_insert_name");
            privateButton.text = Game.instance.text.GetText("off");
            // The private toggle's starting state decides whether the min-level buttons start out
            // usable. OnPrivate keeps them in step afterwards.
            plusMinPlayerLevelButton.interactable = !privateButton.isToggled;
            minusMinPlayerLevelButton.interactable = !privateButton.isToggled;
            Game.instance.user.invitations.onChange += OnMemberChange;
            Game.instance.user.invitations.onChildChange += OnMemberChange;
            // These three counters are incremented here and decremented in OnDestroy, so each
            // window opened must be destroyed exactly once to keep them balanced.
            Game.instance.playerHud.shortMenu++;
            Game.instance.playerHud.showGemsMode++;
            Game.instance.playerHud.showGoldMode++;
            tabTogglesController.OnToggle(_selectedTab != null ? _selectedTab : joinCityTabButton);
            UpdateVisibility();
        }

        /// <summary>
        /// Removes the same listeners Start added. It then closes the ViewCityFinder view if one
        /// exists and fires onDestroy before the base cleanup.
        /// </summary>
        protected override void OnDestroy()
        {
            Game.instance.serverEventDispatcher.RemoveListener<GetCitiesEvent>(OnCitiesEvent);
            clickCatcher.onClick.RemoveListener(OnExit);

            applyButton.onClick.RemoveListener(OnApply);
            exitButton.onClick.RemoveListener(OnExit);
            createCityButton.onClick.RemoveListener(OnCreate);
            plusReqLevelButton.onClick.RemoveListener(OnPlusReqLevel);
            minusReqLevelButton.onClick.RemoveListener(OnMinusReqLevel);
            plusMinPlayerLevelButton.onClick.RemoveListener(OnPlusMinPlayerLevel);
            minusMinPlayerLevelButton.onClick.RemoveListener(OnMinusPlayerLevel);
            reqLevelInput.onEndEdit.RemoveListener(OnEndEditReqLevel);
            nameFilterInput.onEndEdit.RemoveListener(OnEndEditNameFilter);
            createCityNameInput.onEndEdit.RemoveListener(OnEndEditCreateCityName);
            minPlayerLevelInput.onEndEdit.RemoveListener(OnEndEditMinPlayerLevel);
            createCityNameInput.onValidateInput -= Utils.FilterEmoji;
            nameFilterInput.onValidateInput -= Utils.FilterEmoji;
            nameFilterInput.onValueChanged.RemoveListener(OnNameValueChanged);
            createCityNameInput.onValueChanged.RemoveListener(OnCityNameChanged);
            createCityNameInput.onValueChanged.RemoveListener(OnValueChangedInputCreateCityName);
            privateButton.onToggled -= OnPrivate;
            joinCityTabButton.onToggled -= UpdateVisibility;
            createCityTabButton.onToggled -= UpdateVisibility;
            invitationTabButton.onToggled -= UpdateVisibility;
            Game.instance.user.invitations.onChange -= OnMemberChange;
            Game.instance.user.invitations.onChildChange -= OnMemberChange;
            Game.instance.playerHud.shortMenu--;
            Game.instance.playerHud.showGemsMode--;
            Game.instance.playerHud.showGoldMode--;
            var _view = Game.instance.views.GetView<ViewCityFinder>();
            if (_view != null)
            {
                _view.ViewClose();
            }
            Utils.Fire(onDestroy);
            base.OnDestroy();
        }

        /// <summary>
        /// Takes effect only if called before Start runs, because Start is the only reader of
        /// _selectedTab.
        /// </summary>
        public void SwitchToCreateCityTab()
        {
            _selectedTab = createCityTabButton;
        }

        /// <summary>
        /// Invitation changes refresh the UI only while the invitation tab is open, so
        /// invitesNotification is not updated from here on the other tabs.
        /// </summary>
        private void OnMemberChange(object sender, CallbackArg e)
        {
            if (invitationTabButton.isToggled)
            {
                OnUpdateUI();
            }
        }

        /// <summary>
        /// Rebuilds the join list from scratch on each reply, including replies to OnApply. Each
        /// candidate dictionary becomes a City through UpdateFrom and Init(null), with its id taken
        /// from the "_id" key. Every row gets index 0 and no invitation.
        /// </summary>
        private void OnCitiesEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            joinCityListView.DeleteAll();
            var evt = e.evt as GetCitiesEvent;
            if (evt.candidates != null && evt.candidates.Count > 0)
            {
                emptyJoinCityListText.text = string.Empty;
                foreach (System.Collections.Generic.Dictionary<string, object> c in evt.candidates)
                {
                    var city = new City();
                    city.UpdateFrom(c);
                    city.Init(null);
                    city.id = c["_id"] as string;
                    joinCityListView.AddItem(new CityFinderItemControl.Info(city, 0, null));
                }
            }
            else
            {
                // Shown both when candidates is null and when it is empty.
                emptyJoinCityListText.text = Game.instance.text.GetText("no_available_city_found");
            }
        }

        /// <summary>
        /// Updates the invite badge, then only the tab that is currently toggled. The join tab
        /// needs nothing here because OnCitiesEvent fills it.
        /// </summary>
        private void OnUpdateUI()
        {
            invitesNotification.gameObject.SetActive(Game.instance.user.invitations.Count > 0);
            if (invitationTabButton.isToggled)
            {
                bottomText.text = string.Empty;
                // Invitations are synced in place rather than rebuilt. Rows whose invitation has
                // left the user's list are deleted first, collected in toRemove so the ListView is
                // not changed while it is being enumerated.
                var toRemove = new System.Collections.Generic.List<CityFinderItemControl.Info>();
                foreach (CityFinderItemControl.Info item in invitationsListView.Items)
                {
                    if (!Game.instance.user.invitations.Contains(item.invitation))
                        toRemove.Add(item);
                }
                foreach (var item in toRemove)
                {
                    invitationsListView.DeleteItem(item);
                }
                // New rows are numbered on from the surviving row count. With 2 rows left and 1
                // new invite, the new row gets index 2.
                int count = invitationsListView.ItemCount;
                foreach(var invite in Game.instance.user.invitations)
                {
                    if (!invitationsListView.HasItem(x => invite == (x as CityFinderItemControl.Info).invitation))
                    {
                        invitationsListView.AddItem(new CityFinderItemControl.Info(null, count, invite));
                        count++;
                    }
                }
                emptyInvitationsListText.text = Game.instance.user.invitations.Count == 0 ? Game.instance.text.GetText("no_invites") : string.Empty;
            }
            else if (createCityTabButton.isToggled)
            {
                // The warning appears only after a previous join (lastJoin > 0). The cooldown
                // constant is read as seconds, since it is the seconds argument of
                // TimeSpan(0,0,s).
                bottomText.text = Game.instance.user.lastJoin > 0 ? string.Format(Game.instance.text.GetText("create_city_warning"),Utils.FormatTimeSpan(new System.TimeSpan(0,0,Game.instance.data.constants.cityJoinCooldown))) : string.Empty;
                // This check uses the untrimmed name and a fixed 6 to 20 range, unlike the edit
                // handlers, which trim the name and allow 10 or 20.
                createCityButton.interactable = !string.IsNullOrEmpty(createdCityName) && createdCityName.Length >= 6 && createdCityName.Length <= 20;
            }
        }

        private void OnApply()
        {
            // The reply arrives through OnCitiesEvent, which replaces the join list.
            _command.Send("command", "GetCities", "name", nameFilter, "minLevel", reqLevel);
        }

        private void OnCreate()
        {
            // While the local join cooldown is running, the only action allowed is renaming: the
            // user's city must have no name and the user must have joined before. Otherwise the
            // remaining cooldown time is shown.
            if (Game.instance.user.canJoinCityLocalAt > System.DateTime.Now)
            {
                if (string.IsNullOrEmpty((string)Game.instance.user.City.name) && (long)Game.instance.user.lastJoin > 0)
                {
                    if (!Utils.ContainsProfanityWord(createdCityName))
                        _command.Send("command", "RenameCity", "cityName", createdCityName.Trim());
                    else
                        Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_profanity"), InfoPanel.MessageType.Error);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("warning_join_cooldown"), Utils.FormatTimeSpan(Game.instance.user.canJoinCityLocalAt - System.DateTime.Now)), InfoPanel.MessageType.Error);
                }
            }
            else
            {

                // When the cooldown has passed, a confirmation is needed if leaving costs loyalty
                // (at least 2 members and a positive ratio) or a PvE event is still running
                // (pveUid set and pveEnd later than the current Unix time).
                var loyaltyRatio = System.Convert.ToSingle(Game.instance.user.City.loyaltyRatio);
                bool hasLoyalty = Game.instance.user.City.members.Count >= 2 && loyaltyRatio > 0;
                bool pveIsActive = !string.IsNullOrEmpty((string)Game.instance.user.City.pveUid) && Utils.NowUnixTime() < (long)Game.instance.user.City.pveEnd;

                // The profanity check returns before any popup, so a rejected name never reaches
                // the confirmation.
                if (Utils.ContainsProfanityWord(createdCityName))
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_profanity"), InfoPanel.MessageType.Error);
                    return;
                }
                if (hasLoyalty || pveIsActive)
                {
                    string message = string.Empty;
                    if(hasLoyalty){
                        // Converted to a percentage of the residual investment. For example, a
                        // constant of 0.5 with a ratio of 0.4 gives 0.5*100*0.4 = 20, shown
                        // rounded to one decimal.
                        var investments = Game.instance.data.constants.cityResidualInvestOnLeave * 100 * loyaltyRatio;
                        message = string.Format(Game.instance.text.GetText("create_city_investments"), Utils.RoundToPrecision(investments, 1));
                    }
                    if (pveIsActive)
                    {
                        // When both apply, the PvE notice is appended after a line break.
                        message = $"{message}{(hasLoyalty ? "\n" : string.Empty)}{Game.instance.text.GetText("city_change_no_pve")}";
                    }
                    PopupUtils.ConfirmPopupShow(Game.instance.text.GetText("create_city_title"),
                            message, Game.instance.text.GetText("create"),
                            Game.instance.text.GetText("cancel"), () => {
                                CreateCity();
                            });
                }
                else
                {
                    CreateCity();
                }
            }
        }

        /// <summary>
        /// Sends two requests: CreateCity through _command, then SetCityMinLevel with the current
        /// minPlayerLevel through Game.instance.ServerSend.
        /// </summary>
        private void CreateCity()
        {
            // Cleared before OnExit so that the exit removes the window instead of firing
            // onTryToExit.
            _isTutorial = false;
            OnExit();
            _command.Send("command", "CreateCity", "cityName", createdCityName.Trim());
            Game.instance.ServerSend("command", "SetCityMinLevel", "minLevel", minPlayerLevel);
        }

        /// <summary>
        /// Turning private on locks both level buttons and sets the level to 0, which the setter
        /// keeps while private is on. Turning it off unlocks them and resets the level to 1.
        /// </summary>
        private void OnPrivate()
        {
            if (privateButton.isToggled)
            {
                privateButton.text = Game.instance.text.GetText("on");
                plusMinPlayerLevelButton.interactable = false;
                minusMinPlayerLevelButton.interactable = false;
                minPlayerLevel = 0;

            }
            else
            {
                plusMinPlayerLevelButton.interactable = !privateButton.isToggled;
                minusMinPlayerLevelButton.interactable = !privateButton.isToggled;
                privateButton.text = Game.instance.text.GetText("off");
                minPlayerLevel = 1;
            }
        }

        /// <summary>
        /// The setter keeps the result from dropping below its floor.
        /// </summary>
        private void OnMinusPlayerLevel()
        {
            minPlayerLevel--;
        }

        private void OnPlusMinPlayerLevel()
        {
            minPlayerLevel++;
        }

        private void OnMinusReqLevel()
        {
            reqLevel--;
        }

        private void OnPlusReqLevel()
        {
            reqLevel++;
        }

        /// <summary>
        /// This and the three handlers below take BaseEventData and clear the display label while
        /// an interactable field is selected, so the label text and the field text do not overlap.
        /// </summary>
        public void OnSelectReqLevel(BaseEventData eventData)
        {
            if (reqLevelInput.interactable)
                reqLevelText.text = string.Empty;
        }

        public void OnSelectNameFilter(BaseEventData eventData)
        {
            if (nameFilterInput.interactable)
                nameFilterText.text = string.Empty;
        }

        public void OnSelectCreateCityName(BaseEventData eventData)
        {
            if (createCityNameInput.interactable)
                createCityName.text = string.Empty;
        }

        public void OnSelectMinPlayerLevel(BaseEventData eventData)
        {
            if (minPlayerLevelInput.interactable)
                minPlayerLevelText.text = string.Empty;
        }

        /// <summary>
        /// With canJoinCity false, only the create tab stays usable. The click catcher is turned
        /// on, and exits go through onTryToExit.
        /// </summary>
        public void SetTutorialMode(bool canJoinCity)
        {
            _isTutorial = true;
            clickCatcher.gameObject.SetActive(true);
            if (!canJoinCity)
            {
                joinCityTabButton.interactable = false;
                invitationTabButton.interactable = false;
            }
        }

        private void OnEndEditReqLevel(string arg0)
        {
            // An empty entry counts as 0. Other text goes through Convert.ToInt64, which throws on
            // non-numeric input. The field is then emptied, because the value is displayed on
            // reqLevelText.
            reqLevel = string.IsNullOrEmpty(arg0) ? 0 : System.Convert.ToInt64(arg0);
            reqLevelInput.text = string.Empty;
        }

        private void OnNameValueChanged(string arg0)
        {
            if (!string.IsNullOrEmpty(arg0))
            {
                nameFilterPlaceholder.text = string.Empty;
            }
            else
            {
                nameFilterPlaceholder.text = Game.instance.text.GetText("city_finder_insert_name");
            }
        }

        /// <summary>
        /// Stores the filter and then updates the placeholder for the final text.
        /// </summary>
        private void OnEndEditNameFilter(string arg0)
        {
            nameFilter = arg0;
            OnNameValueChanged(arg0);
        }


        private void OnValueChangedInputCreateCityName(string text)
        {
            if(!string.IsNullOrEmpty(text))
            {
                var trimmedName = text.Trim();
                // Non-empty input only: the trimmed name must have 6 characters and at most 10
                // when IsAsianLanguage accepts it, otherwise 20. For example, "  Avalon  " trims
                // to 6 characters and enables the button. Clearing the field leaves the button as
                // it was.
                createCityButton.interactable = trimmedName.Length >= 6 && (trimmedName.Length <= (Game.instance.IsAsianLanguage(trimmedName) ? 10 : 20));
            }
        }
        private void OnCityNameChanged(string arg0)
        {
            if (!string.IsNullOrEmpty(arg0))
            {
                createCityNamePlaceholder.text = string.Empty;
            }
            else
            {
                createCityNamePlaceholder.text = Game.instance.text.GetText("city_finder_insert_name");
            }
        }

        /// <summary>
        /// Repeats the length rule on the committed name, so it also runs when the field is left
        /// empty. An empty name trims to length 0, which disables the button.
        /// </summary>
        private void OnEndEditCreateCityName(string arg0)
        {
            createdCityName = arg0;
            OnCityNameChanged(arg0);
            var trimmedName = createdCityName.Trim();
            createCityButton.interactable = trimmedName.Length >= 6 && (trimmedName.Length <= (Game.instance.IsAsianLanguage(trimmedName) ? 10 : 20));
        }

        private void OnEndEditMinPlayerLevel(string arg0)
        {
            // Same parsing as OnEndEditReqLevel. Here 0 is then raised to 1 unless private is on.
            minPlayerLevel = string.IsNullOrEmpty(arg0) ? 0 : System.Convert.ToInt64(arg0);
            minPlayerLevelInput.text = string.Empty;
        }

        /// <summary>
        /// Called on every tab toggle. Each content panel follows its own toggle, then the newly
        /// visible tab is refreshed.
        /// </summary>
        private void UpdateVisibility()
        {
            joinCityContent.gameObject.SetActive(joinCityTabButton.isToggled);
            createCityContent.gameObject.SetActive(createCityTabButton.isToggled);
            invitationContent.gameObject.SetActive(invitationTabButton.isToggled);
            OnUpdateUI();
        }

        /// <summary>
        /// In tutorial mode, closing is left to whoever handles onTryToExit. Otherwise the current
        /// full-screen window is removed.
        /// </summary>
        private void OnExit()
        {
            if (_isTutorial)
            {
                Utils.Fire(onTryToExit);
            }
            else
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();
            }
        }

        /// <summary>
        /// onTryToExit is fired by OnExit in tutorial mode, and onDestroy is fired from OnDestroy.
        /// </summary>
        public System.Action onTryToExit, onDestroy;
    }
}
