/*
 * Drives the city-management card for the mayor: a minimum player level with +/- buttons,
 * hold-to-repeat and a private toggle, a cyclic picker for the mayor's preferred building family
 * with a confirm cooldown, and a city emblem picker. Start fills every label from
 * Game.instance.user.City and wires all handlers. Update then advances held +/- presses at a fixed
 * rate and counts the confirm cooldown down on the button. The minimum level is kept only in the
 * label text and is sent to the server once, in OnDestroy, if any handler set
 * minPlayerLevelHasChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DetailShopkeeperMayorControl : Control
    {
        public TextMeshProUGUI cityName;
        public Text asianFallbackName;
        public TextMeshProUGUI minPlayerLevelTitle;
        public TextMeshProUGUI minPlayerLevelText;

        public ButtonController addButton;
        public LongPress addLongPress;

        public ButtonController minusButton;
        public LongPress minusLongPress;

        public TextMeshProUGUI privateTitle;
        public ButtonToggleController privateButton;

        public TextMeshProUGUI preferredBuildingTitle;
        public TextMeshProUGUI preferredBuilding;
        public TextMeshProUGUI percentOffInvestments;

        public ImageLoader buildingImage;

        public ButtonController leftArrowButton;
        public ButtonController rightArrowButton;
        public ButtonController confirmButton;
        public Image timeIcon;

        public TextMeshProUGUI cityEmblemTitle;
        public ImageLoader cityEmblem;
        public ButtonController cityEmblemApplyButton;
        public ButtonController emblemLeftArrowButton;
        public ButtonController emblemRightArrowButton;

        /// <summary>
        /// One command object serves both the mayor-pick confirm and the minimum-level send made on
        /// destroy.
        /// </summary>
        private ServerCommand _command = new ServerCommand();

        /// <summary>
        /// Candidate buildings for the mayor's pick; the arrow buttons cycle through it by
        /// _mayorPickIndex, and UpdateBuildingsData fills it.
        /// </summary>
        List<ImprovementData> _buildingsData = new List<ImprovementData>();

        private bool minPlayerLevelHasChanged = false;
        /// <summary>
        /// The pick currently stored on the city. It stays null when the city has none, which keeps
        /// confirm enabled for any building shown.
        /// </summary>
        private ImprovementData _mayorPick;
        /// <summary>
        /// Can become -1 when the stored pick is not in _buildingsData, and the arrow handlers then
        /// do nothing.
        /// </summary>
        private int _mayorPickIndex;
        private bool _showTimer;
        /// <summary>
        /// The building on screen; confirm is enabled only when it differs from _mayorPick.
        /// </summary>
        private ImprovementData _shownPick;
        private long _currentEmblem;

        /// <summary>
        /// Repeat rate while a +/- button is held: 10 per second gives one step every 0.1 s.
        /// </summary>
        float _pointsPerSeconds = 10;
        /// <summary>
        /// _timer and _lastTimer are shared by both long presses and reset to 0 when either press
        /// ends.
        /// </summary>
        float _timer;
        float _lastTimer;
        bool _addLongPress = false;
        bool _minusLongPress = false;

        /// <summary>
        /// The label text is the only storage for this value.
        /// </summary>
        long minPlayerLevel
        {
            get
            {
                // Any text that does not parse as a number reads as 0, the same value that means
                // private.
                try
                {
                    return Convert.ToInt64(minPlayerLevelText.text);
                } catch
                {
                    return 0;
                }
            }
            set
            {
                // Writes only on a change, so setting the same value leaves the label untouched.
                if (minPlayerLevel != value)
                {
                    minPlayerLevelText.text = value.ToString();
                }
            }
        }

        // Use this for initialization
        override protected void Start()
        {
            base.Start();

            // Setup buttons events
            addButton.onClick.AddListener(OnAdd);
            // A long press removes the button's click listener at its start and restores it at its
            // end, so only Update's repeat steps change the value during a hold.
            addLongPress.onLongPressStart += OnAddLongPressStart;
            addLongPress.onLongPressEnd += OnAddLongPressEnd;
            minusButton.onClick.AddListener(OnMinus);
            minusLongPress.onLongPressStart += OnMinusLongPressStart;
            minusLongPress.onLongPressEnd += OnMinusLongPressEnd;
            privateButton.onToggled += OnPrivate;

            leftArrowButton.onClick.AddListener(OnLeftArrow);
            rightArrowButton.onClick.AddListener(OnRightArrow);
            confirmButton.onClick.AddListener(OnConfirm);

            
            confirmButton.text = Game.instance.text.GetText("confirm");
            _currentEmblem = Game.instance.user.City.emblem;
            cityEmblemApplyButton.onClick.AddListener(OnCityEmblemApply);
            emblemLeftArrowButton.onClick.AddListener(OnEmblemLeftArrow);
            emblemRightArrowButton.onClick.AddListener(OnEmblemRightArrow);
            cityEmblemApplyButton.text = Game.instance.text.GetText("confirm");
            cityEmblemTitle.text = Game.instance.text.GetText("city_emblem");

            // Only the stored emblem is shown through this callback; the call with nulls draws it
            // once at start.
            Game.instance.user.City.emblem.onChange += OnCityEmblemChanged;
            OnCityEmblemChanged(null, null);


            // Title
            minPlayerLevelTitle.text = Game.instance.text.GetText("min_player_level");
            privateTitle.text = Game.instance.text.GetText("private");
            preferredBuildingTitle.text = Game.instance.text.GetText("mayors_choice");
            // The discount constant is a fraction, scaled to a percent for the format string: 0.1
            // shows 10.
            percentOffInvestments.text = string.Format(Game.instance.text.GetText("mayor_percent_off_investments"), Game.instance.data.constants.cityMayorPickDiscount * 100);

            // Name
            if (Game.instance.IsAsianLanguage(Game.instance.user.City.name))
            {
                cityName.text = string.Empty;
                asianFallbackName.text = Game.instance.user.City.name;
            }
            else
            {
                cityName.text = Game.instance.user.City.name;
                asianFallbackName.text = string.Empty;
            }
            
            // Min level
            minPlayerLevelText.text = Game.instance.user.City.minLevel.ToString();

            // Private
            privateButton.isToggled = Game.instance.user.City.minLevel == 0;
            privateButton.text = privateButton.isToggled ? Game.instance.text.GetText("on") : Game.instance.text.GetText("off");
            addButton.interactable = !privateButton.isToggled;
            minusButton.interactable = !privateButton.isToggled;

            // Preferred building
            UpdateBuildingsData();

            // Without a stored pick, the else branch shows the first candidate and leaves confirm
            // enabled.
            if (!string.IsNullOrEmpty(Game.instance.user.City.mayorPick))
            {
                // Update image
                buildingImage.LoadAsync("icon_building_" + Game.instance.user.City.mayorPick);

                // Update text name
                _mayorPick = Game.instance.user.City.GetNextFamilyImprovementData(Game.instance.user.City.mayorPick);
                if (_mayorPick == null)
                {
                    _mayorPick = Game.instance.user.City.GetImprovementData(Game.instance.user.City.mayorPick);
                    if (_mayorPick != null)
                    {
                        preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(_mayorPick, true));
                        _mayorPickIndex = _buildingsData.IndexOf(_mayorPick);
                    }
                }
                else
                {
                    preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(_mayorPick, true));
                    _mayorPickIndex = _buildingsData.IndexOf(_mayorPick);
                }

                _shownPick = _mayorPick;

                // Check if activate for the cooldown
                DateTime cooldown = Utils.FromUnixTime(Game.instance.user.City.mayorLastPick + Game.instance.data.constants.cityMayorPickCooldown * 1000).ToLocalTime();
                UpdateButtons(cooldown <= DateTime.Now);
            }
            else
            {
                _mayorPickIndex = 0;

                // Update text name
                ImprovementData data = _buildingsData[_mayorPickIndex];
                preferredBuilding.text = Game.instance.data.FindImprovementName(data, true);

                // Update image
                buildingImage.LoadAsync("icon_building_" + data.family);

                UpdateButtons(true);
            }
        }

        private void OnConfirm()
        {
            // The family of the building on screen is sent, not its specific level.
            _command.Send("command", "SetCityMayorPick", "family", _buildingsData[_mayorPickIndex].family);
            // Stamping the pick time locally starts the cooldown countdown in Update at once.
            Game.instance.user.City.mayorLastPick.Set(Utils.NowUnixTime());
            UpdateButtons(false);
        }

        private void OnLeftArrow()
        {
            if (_mayorPickIndex != -1)
            {
                _mayorPickIndex--;

                // Wraps from the first candidate to the last; the right arrow mirrors this, going
                // from the last back to index 0.
                if (_mayorPickIndex < 0)
                {
                    _mayorPickIndex = _buildingsData.Count - 1;
                }

                _shownPick = _buildingsData[_mayorPickIndex];

                buildingImage.LoadAsync("icon_building_" + _shownPick.family);
                preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(_shownPick, true));

                confirmButton.interactable = _mayorPick == null || _shownPick != _mayorPick;
            }
        }

        private void OnRightArrow()
        {
            if (_mayorPickIndex != -1)
            {
                _mayorPickIndex++;

                if (_mayorPickIndex >= _buildingsData.Count)
                {
                    _mayorPickIndex = 0;
                }

                _shownPick = _buildingsData[_mayorPickIndex];

                buildingImage.LoadAsync("icon_building_" + _shownPick.family);
                preferredBuilding.text = Utils.FormatTitle(Game.instance.data.FindImprovementName(_shownPick, true));

                confirmButton.interactable = _mayorPick == null || _shownPick != _mayorPick;
            }
        }

        /// <summary>
        /// false locks the picker and shows the time icon. Update then shows the remaining time on
        /// confirm and calls this with true once the cooldown has passed.
        /// </summary>
        public void UpdateButtons(bool activate)
        {
            confirmButton.interactable = activate && (_mayorPick == null || _shownPick != _mayorPick);
            leftArrowButton.interactable = activate;
            rightArrowButton.interactable = activate;
            _showTimer = !activate;
            timeIcon.gameObject.SetActive(!activate);
        }

        override protected void OnDestroy()
        {
            // Remove events
            addButton.onClick.RemoveListener(OnAdd);
            addLongPress.onLongPressStart -= OnAddLongPressStart;
            addLongPress.onLongPressEnd -= OnAddLongPressEnd;
            minusButton.onClick.RemoveListener(OnMinus);
            minusLongPress.onLongPressStart -= OnMinusLongPressStart;
            minusLongPress.onLongPressEnd -= OnMinusLongPressEnd;
            privateButton.onToggled -= OnPrivate;
            leftArrowButton.onClick.RemoveListener(OnLeftArrow);
            rightArrowButton.onClick.RemoveListener(OnRightArrow);
            emblemLeftArrowButton.onClick.RemoveListener(OnEmblemLeftArrow);
            emblemRightArrowButton.onClick.RemoveListener(OnEmblemRightArrow);
            cityEmblemApplyButton.onClick.RemoveListener(OnCityEmblemApply);
            
            Game.instance.user.City.emblem.onChange -= OnCityEmblemChanged;

            // Level changes are batched, so however many taps or repeat steps happened, one
            // SetCityMinLevel carries the final value.
            if (minPlayerLevelHasChanged)
            {
                _command.Send("command", "SetCityMinLevel", "minLevel", minPlayerLevel);
                Game.instance.user.City.minLevel.Set(minPlayerLevel);
            }
        }

        private void OnAdd()
        {
            minPlayerLevel += 1;
            // Clamps to the fame cap: at a cap of 50, a tap from 50 goes to 51 and comes back to
            // 50.
            if (minPlayerLevel > Game.instance.data.constants.maximumFameLevel)
            {
                minPlayerLevel = Game.instance.data.constants.maximumFameLevel;
            }
            minPlayerLevelHasChanged = true;
        }

        private void OnMinus()
        {
            minPlayerLevel -= 1;
            // Stepping down never goes below 1 here; only the private toggle can set 0.
            if (minPlayerLevel < 1)
            {
                minPlayerLevel = 1;
            }
            minPlayerLevelHasChanged = true;
        }

        private void OnPrivate()
        {
            if (privateButton.isToggled)
            {
                privateButton.text = Game.instance.text.GetText("on");
                addButton.interactable = false;
                minusButton.interactable = false;
                // Writes City.minLevel at once and also marks the change, so OnDestroy sends 0 or
                // 1 to the server as well.
                Game.instance.user.City.minLevel.Set(0);
                minPlayerLevel = 0;
            }
            else
            {
                addButton.interactable = !privateButton.isToggled;
                minusButton.interactable = !privateButton.isToggled;
                privateButton.text = Game.instance.text.GetText("off");
                Game.instance.user.City.minLevel.Set(1);
                minPlayerLevel = 1;
            }
            minPlayerLevelHasChanged = true;
        }

        private void OnAddLongPressStart()
        {
            _addLongPress = true;
            // While the hold lasts, OnAdd runs only from Update's repeat loop.
            addButton.onClick.RemoveListener(OnAdd);
        }
        private void OnAddLongPressEnd()
        {
            _addLongPress = false;
            _timer = 0;
            _lastTimer = 0;
            addButton.onClick.AddListener(OnAdd);
        }

        private void OnMinusLongPressStart()
        {
            _minusLongPress = true;
            minusButton.onClick.RemoveListener(OnMinus);
        }
        private void OnMinusLongPressEnd()
        {
            _minusLongPress = false;
            _timer = 0;
            _lastTimer = 0;
            minusButton.onClick.AddListener(OnMinus);
        }

        /// <summary>
        /// Takes every next-improvement first, then adds a current improvement only when no entry
        /// of its family is in the list yet.
        /// </summary>
        void UpdateBuildingsData()
        {
            _buildingsData.Clear();
            foreach (var uid in Game.instance.user.City.nextImprovementsUid)
            {
                _buildingsData.Add(Game.instance.data.Improvements[uid]);
            }

            foreach (var uid in Game.instance.user.City.currentImprovementsUid)
            {
                ImprovementData currentImprovement = Game.instance.data.Improvements[uid];

                // SingleOrDefault throws if two already-added entries share this family.
                if (_buildingsData.SingleOrDefault(x => x.family == currentImprovement.family) == null)
                {
                    _buildingsData.Add(currentImprovement);
                }
            }
        }

        private void OnCityEmblemChanged(object sender, CallbackArg e)
        {
            // The asset names are 1-based and two digits wide: emblem 0 loads clan_emblem_01 and
            // emblem 9 loads clan_emblem_10.
            cityEmblem.LoadAsync(string.Format("clan_emblem_{0:D2}", Game.instance.user.City.emblem + 1));
        }

        private void OnEmblemLeftArrow()
        {
            // Emblem browsing spans 0 to cityEmblems inclusive and wraps at both ends; it changes
            // only the preview until Apply.
            _currentEmblem--;
            if (_currentEmblem < 0)
            {
                _currentEmblem = Game.instance.data.Constants.cityEmblems;
            }
            RefreshEmblem();
        }
        private void OnEmblemRightArrow()
        {
            _currentEmblem++;
            if (_currentEmblem > Game.instance.data.Constants.cityEmblems)
            {
                _currentEmblem = 0;
            }
            RefreshEmblem();
        }
        private void RefreshEmblem()
        {
            cityEmblem.LoadAsync(string.Format("clan_emblem_{0:D2}", _currentEmblem + 1));
        }

        private void OnCityEmblemApply()
        {
            // Sends the previewed emblem index; the stored emblem's image changes only when
            // City.emblem raises onChange.
            Game.instance.ServerSend("command", "ChangeCityEmblem", "emblem", _currentEmblem);
        }

        private void Update()
        {
            if (_addLongPress)
            {
                _timer += Time.deltaTime;
                // Steps are counted from time not yet consumed. With duration 0.1 and 0.16 s
                // pending, Convert.ToInt64 rounds 1.6 to 2 steps, and _lastTimer moves 0.2 s
                // forward.
                float duration = 1.0f / _pointsPerSeconds;
                long iterations = Convert.ToInt64((_timer - _lastTimer) / duration);
                for (int i = 0; i < iterations; i++)
                {
                    OnAdd();
                }
                if (iterations > 0)
                {
                    // Moves forward by whole steps only, so the leftover time carries into the
                    // next frame.
                    _lastTimer += iterations * duration;
                }
            }
            else if (_minusLongPress)
            {
                _timer += Time.deltaTime;
                float duration = 1.0f / _pointsPerSeconds;
                long iterations = Convert.ToInt64((_timer - _lastTimer) / duration);
                for (int i = 0; i < iterations; i++)
                {
                    OnMinus();
                }
                if (iterations > 0)
                {
                    _lastTimer += iterations * duration;
                }
            }
            
            // Check the cooldown
            DateTime cooldown = Utils.FromUnixTime(Game.instance.user.City.mayorLastPick + Game.instance.data.constants.cityMayorPickCooldown * 1000).ToLocalTime();
            if (_showTimer)
            {
                if (cooldown > DateTime.Now)
                {
                    confirmButton.text = Bellanor.Utils.FormatTimeSpan(cooldown - DateTime.Now);
                } else
                {
                    confirmButton.text = Game.instance.text.GetText("confirm");
                    // Restores the label and unlocks the picker once the cooldown has passed.
                    UpdateButtons(true);
                }
            }
        }

    }
}
