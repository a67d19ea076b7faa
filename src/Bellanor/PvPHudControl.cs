/*
 * Drives the PvP arena HUD: the player's league, trophies, prices, free-run lives, the opponent
 * card, the battle log and the Animator flags for each screen. Outside code sets the public mode
 * property. A nested state machine, polled on every Fsm-priority scheduler tick, notices the
 * change, moves to the matching state, and that state's TransitionIn calls UpdateUI to refresh the
 * whole panel. Button clicks never change mode directly; they only fire the onSearch, onDisplay,
 * onAccept, onBack and onSpeed callbacks. Start raises player HUD counters and registers
 * listeners, and OnDestroy undoes them, using _gemsModeCounter to balance the gems counter that
 * Idle moves up and down.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PvPHudControl : Control
    {
        /// <summary>
        /// Bool parameter names on the Animator. UpdateUI sets them per mode, so they must match
        /// the controller's parameters exactly.
        /// </summary>
        public const string     ANIM_PARAM_SEARCH_MODE = "SearchMode";
        public const string     ANIM_PARAM_EDIT_MODE   = "EditMode";
        public const string     ANIM_PARAM_FOUND_OPPONENT = "FoundOpponent";
        public const string     ANIM_PARAM_FIGHT_MODE = "FightMode";

        public ButtonController cancelButton;
        
        // Idle Panel
        public TMPro.TextMeshProUGUI bannerTitle;
        public RectTransform leftPanel;
        public TMPro.TextMeshProUGUI leagueName;
        public ImageLoader leagueImage;
        public ButtonController leagueImageButton;
        public TMPro.TextMeshProUGUI leagueRank;
        public TMPro.TextMeshProUGUI trophiesAmount;
        public TMPro.TextMeshProUGUI description;
        public Slider prizeSlider;
        public TMPro.TextMeshProUGUI prizeTitle;
        public TMPro.TextMeshProUGUI prizeGoal;
        public ImageLoader prizeImage;    
        public RectTransform lossesBackground;
        public RectTransform lossesPanel;
        public TMPro.TextMeshProUGUI lossesText;
        /// <summary>
        /// Indexed from 0 up to pvpArenaFreeLives - 1 in UpdateUI, so the array needs at least that
        /// many entries.
        /// </summary>
        public Image[] lossMarkers;
        public ButtonController rankedMatchButton;
        public ButtonController rankedFreeMatchButton;
        public ConfirmGemsPurchaseControl confirmControl;
        public ButtonController casualMatchButton;
        public TMPro.TextMeshProUGUI casualMatchdescription;
        
        public TMPro.TextMeshProUGUI targetTopText;
        public TMPro.TextMeshProUGUI targetName;
        public TMPro.TextMeshProUGUI targetCityName;
        public ImageLoader targetCityEmblem;
        public TMPro.TextMeshProUGUI targetHonor;
        public TMPro.TextMeshProUGUI targetLevel;
        public ImageLoader targetLevelIcon;

        /// <summary>
        /// Legacy Text fields that show the opponent's name and city when IsAsianLanguage is true
        /// for them; the matching TextMeshPro field is blanked at the same time.
        /// </summary>
        public Text asianFallbackTargetName;
        public Text asianFallbackTargetCityName;

        public TMPro.TextMeshProUGUI userName;
        public TMPro.TextMeshProUGUI userCityName;
        public ImageLoader userCityEmblem;
        public TMPro.TextMeshProUGUI userHonor;
        public TMPro.TextMeshProUGUI userLevel;
        public ImageLoader userLevelIcon;

        public Text asianFallbackUserName;
        public Text asianFallbackUserCityName;

        public ButtonController startFightButton;
        public ButtonController newOpponentButton;

        public RectTransform goldContent;
        public TMPro.TextMeshProUGUI playerGoldText;
        public TMPro.TextMeshProUGUI searchingText;
        
        public ButtonController skipMatchButton;

        public HoldController speedHold;
        public ButtonController speedButton;
        public ImageLoader speedImage;

        public PvPLogsControl logsControl;

        public Animator animator;

        public PvPRankingsControl pvpRankingsPrefab;

        public TMPro.TextMeshProUGUI battlePhaseText;

        public Material buttonGreenMaterial;
        public Material buttonYellowMaterial;
        public Sprite buttonGreenUp;
        public Sprite buttonYellowUp;
        public Sprite buttonGreenDown;
        public Sprite buttonYellowDown;
        public Sprite buttonDisabledUp;

        /// <summary>
        /// Pressed and disabled sprites for the free ranked button. They are built in Start before
        /// the first UpdateUI and swapped in according to whether a run is already under way.
        /// </summary>
        private SpriteState _ssButtonGreen;
        private SpriteState _ssButtonYellow;

        /// <summary>
        /// Level data for the player's current Elo rank. UpdateUI caches it, and OnRankedMatch
        /// reads runCost from it, so UpdateUI must run before the ranked button can be used.
        /// </summary>
        private PvPEloLevelData _currentPvPEloLevelData;

        /// <summary>
        /// Net amount this control has added to playerHud.showGemsMode. Start adds 1, Idle
        /// subtracts 1 on entry and adds 1 on exit, and OnDestroy subtracts whatever remains so the
        /// shared counter ends where it began.
        /// </summary>
        private int _gemsModeCounter;

        private PvPHudMachine _machine;

        /// <summary>
        /// Screen the HUD is showing. Outside code sets it, and the state machine reacts to it on
        /// the next tick.
        /// </summary>
        public enum Mode
        {
            Idle,
            Edit,
            Search,
            WaitAck,
            Fight
        }

        public Mode mode { get; set; }

        public Action<bool>     onSearch { get; set; }
        public Action<bool>     onDisplay { get; set; } // true to display casual
        public Action           onAccept { get; set; }
        public Action           onBack { get; set; }
        public Action           onSpeed { get; set; }
        public Action<bool>     onSpeedHold { get; set; }

        /// <summary>
        /// Registration order matters. Texts, the player card and the sprite states are set before
        /// the machine starts, because the first Idle transition calls UpdateUI, which reads all of
        /// them.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            // Prevent usual modes
            Game.instance.playerHud.shortMenu++;
            Game.instance.playerHud.showGoldMode++;
            Game.instance.playerHud.showGemsMode++;
            // Matches the showGemsMode increment above; Idle's TransitionIn takes it back off when
            // the machine enters Idle at the end of Start.
            _gemsModeCounter++;
            
            // UpdateFsm is the only driver of the state machine, so mode changes take effect only
            // on scheduler ticks.
            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

            leagueImageButton.onClick.AddListener(OnRank);
            rankedMatchButton.onClick.AddListener(OnRankedMatch);
            rankedFreeMatchButton.onClick.AddListener(OnDisplay);
            casualMatchButton.onClick.AddListener(OnDisplayCasual);
            newOpponentButton.onClick.AddListener(OnSearch);
            cancelButton.onClick.AddListener(OnCancel);
            startFightButton.onClick.AddListener(OnAccept);
            skipMatchButton.onClick.AddListener(OnCancel);
            speedButton.onClick.AddListener(OnSpeed);

            Game.instance.user.PvPLives.onChange += OnLivesChange;
            Game.instance.serverEventDispatcher.AddListener<PvpSeasonEndEvent>(OnSeasonEnd);

            bannerTitle.text = Game.instance.text.GetText("pvp_banner_title");
            description.text = Game.instance.text.GetText("pvp_description");
            casualMatchdescription.text = Game.instance.text.GetText("pvp_casual_description");
            startFightButton.text = Game.instance.text.GetText("pvp_start_fight");
            newOpponentButton.title = Game.instance.text.GetText("pvp_search_new");
            prizeTitle.text = Game.instance.text.GetText("pvp_league_reward");
            casualMatchButton.title = Game.instance.text.GetText("pvp_casual_match");

            playerGoldText.text = Utils.FormatNumber((long) Game.instance.user.Gold, ',');
            targetTopText.text = Game.instance.text.GetText("pvp_target");

            // No target is passed, so only the user's side of the card is filled; the opponent
            // side waits for WaitAck.
            SetPlayerInfo();

            _ssButtonGreen = new SpriteState()
            {
                pressedSprite = buttonGreenDown,
                disabledSprite = buttonDisabledUp
            };

            _ssButtonYellow = new SpriteState()
            {
                pressedSprite = buttonYellowDown,
                disabledSprite = buttonDisabledUp
            };

            // The machine holds this control so that states can reach it through PvPHudState.hud.
            _machine = new PvPHudMachine("PvPHudMachine", this);
            _machine.TransitionTo(new Idle());
        }

        /// <summary>
        /// Undoes everything Start registered. The shared HUD counters are decremented by the same
        /// amounts, and the gems counter by _gemsModeCounter rather than 1: if the control is
        /// destroyed while in Idle the counter is already 0, while in Fight or Search it is 1.
        /// </summary>
        protected override void OnDestroy()
        {
            leagueImageButton.onClick.RemoveListener(OnRank);
            rankedMatchButton.onClick.RemoveListener(OnRankedMatch);
            rankedFreeMatchButton.onClick.RemoveListener(OnDisplay);
            casualMatchButton.onClick.RemoveListener(OnDisplayCasual);
            newOpponentButton.onClick.RemoveListener(OnSearch);
            cancelButton.onClick.RemoveListener(OnCancel);
            startFightButton.onClick.RemoveListener(OnAccept);
            skipMatchButton.onClick.RemoveListener(OnCancel);
            speedButton.onClick.RemoveListener(OnSpeed);

            Game.instance.user.PvPLives.onChange -= OnLivesChange;
            Game.instance.serverEventDispatcher.RemoveListener<PvpSeasonEndEvent>(OnSeasonEnd);

            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

            _machine.Stop();

            Game.instance.playerHud.shortMenu--;
            Game.instance.playerHud.showGoldMode--;
            Game.instance.playerHud.showGemsMode -= _gemsModeCounter;

        	base.OnDestroy();
        }
            
        /// <summary>
        /// Only Debuff, Buff, Die and Skill stances are added to the battle log; every other stance
        /// is dropped.
        /// </summary>
        public void LogMove(PvPHero hero, PvPHeroView.FightStance stance, object data)
        {
            if (stance == PvPHeroView.FightStance.Debuff ||
                stance == PvPHeroView.FightStance.Buff ||
                stance == PvPHeroView.FightStance.Die ||
                stance == PvPHeroView.FightStance.Skill)
            {
                logsControl.AddLog(hero, stance, data);
            }
        }

        /// <summary>
        /// The phase number picks the text key, so phase 2 reads "pvp_battle_phase_2", then fires
        /// the "Battle" trigger on the Animator.
        /// </summary>
        public void PlayBattle(int phase)
        {
            battlePhaseText.text = Game.instance.text.GetText("pvp_battle_phase_" + phase);
            animator.SetTrigger("Battle");
        }

        public void UpdateForReplay()
        {
            // The same button leaves a replay or skips a live match, so its label follows
            // PvPManager.isInReplay.
            skipMatchButton.text = Game.instance.text.GetText(PvPManager.isInReplay ? "end_replay" : "pvp_skip");
        }

        /// <summary>
        /// Skips ticks until the machine reports it has started, so a tick that arrives early does
        /// nothing.
        /// </summary>
        private void UpdateFsm()
        {
            if (_machine.started)
            {
                _machine.Update();
            }
        }

        /// <summary>
        /// Paid ranked run. The player needs at least runCost gems to see the confirm dialog;
        /// otherwise the missing-gems popup is shown and nothing is sent.
        /// </summary>
        private void OnRankedMatch()
        {
            if(Game.instance.user.Gems >= _currentPvPEloLevelData.runCost)
            {
                confirmControl.gameObject.SetActive(true);
				// Only a Confirm result acts: the streak is reset to 0, a PvpPurchaseRun command
				// goes to the server, and a search is requested the same way the new-opponent
				// button does.
				confirmControl.Init(result =>
				{
					if(result == ConfirmGemsPurchaseControl.DialogResult.Confirm)
				    {
				        Game.instance.user.PvPStreak.Set(0);
				        Game.instance.ServerSend("command", "PvpPurchaseRun");
				        OnSearch();
				    }
			    });
            }
            else
            {
                PopupUtils.MissingGemsShow();
            }
        }

        private void OnSearch()
        {
            // false is passed here as in OnDisplay; only OnDisplayCasual passes true.
            Utils.Fire(onSearch, false);
        }

        private void OnAccept()
        {
            Utils.Fire(onAccept);
        }

        private void OnCancel()
        {
            Utils.Fire(onBack);
        }

        private void OnSpeed()
        {
            Utils.Fire(onSpeed);
        }

        private void OnDisplay()
        {
            Utils.Fire(onDisplay, false);
        }

        private void OnDisplayCasual()
        {
            Utils.Fire(onDisplay, true);
        }

        private void OnLivesChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }
    
        private void OnSeasonEnd(object sender, NetworkEventDispatcher.EventArgs e)
        {
            UpdateUI();
        }

        private void OnRank()
        {
            // Creates a fresh rankings popup from the prefab on each click, and the window manager
            // shows it.
            PvPRankingsControl pvpRankingSystem = Clone(pvpRankingsPrefab);
            WindowManager.instance.SetPopupWindow(pvpRankingSystem);
        }

        /// <summary>
        /// Rebuilds every widget from the current user data and mode. Each state calls it on entry,
        /// and lives changes and season end call it too. The interactable flags set in the middle
        /// can be overridden again by the mode switch further down, for example by Edit.
        /// </summary>
        public void UpdateUI()
        {   
            // Cancel, casual and part of the start-fight rule all depend on HasDonePvPBattle.
            cancelButton.interactable = Game.instance.user.HasDonePvPBattle();

            if (!PvPGround.directToSearch)
            {
                // When PvPGround.directToSearch is set, the searching text is left as it is.
                searchingText.text = string.Empty;
            }

            // Player info
            long pvpRankIndex = Game.instance.user.GetPvpRankByElo((long)Game.instance.user.PvPElo);
            // The rank index from GetPvpRankByElo is 0-based and picks the level data directly.
            // The icon and label add 1, so index 0 loads "icon_rank1.$ns" and shows rank "1".
            _currentPvPEloLevelData = Game.instance.data.pvpEloLevels[Convert.ToInt32(pvpRankIndex)];
            leagueImage.LoadAsync(string.Format("icon_rank{0}.$ns", pvpRankIndex + 1));
            leagueRank.text = (pvpRankIndex + 1).ToString();
            leagueName.text = Utils.FormatTitle(
                Game.instance.text.GetItemNameByUid(_currentPvPEloLevelData.league));
            trophiesAmount.text = Game.instance.user.PvPElo.ToString();
            // Gold above 1,000,000,000 uses the abbreviated form; smaller amounts are printed in
            // full with comma separators.
            playerGoldText.text = Game.instance.user.Gold > 1000000000 ? Utils.abreviateNumber((long)Game.instance.user.Gold) : Utils.FormatNumber((long)Game.instance.user.Gold, ',');

            // The new-opponent price grows with the number of searches: skipBaseCost * PvPSearch,
            // raised to pvpSearchCostPower, then passed to MRound with 100. With base 50, 2
            // searches and power 1.5, the value before MRound is 100^1.5 = 1000. The button can be
            // pressed only if the player's gold covers the price. When PvPSearch is 0 the button
            // keeps its previous text and state.
            if(Game.instance.user.PvPSearch > 0)
            {
                double price = _currentPvPEloLevelData.skipBaseCost * Game.instance.user.PvPSearch;
                price = Math.Pow(price, Game.instance.data.constants.pvpSearchCostPower);
                price = Utils.MRound(price, 100);
                newOpponentButton.text = Utils.FormatNumber(price, ',');

                newOpponentButton.interactable = ((long) Game.instance.user.Gold) >= price;
            }

            // Ranked Match
            rankedMatchButton.text = _currentPvPEloLevelData.runCost.ToString();

            // Reward Panel
            string bag = _currentPvPEloLevelData.bag;
            // The league's bag is both the reward shown and the image key.
            prizeImage.LoadAsync(bag);

            // Free Ranked Match
            if(Game.instance.user.PvPLives > 0)
            {
                // While free lives remain, the free button replaces the paid one. A run already in
                // progress (fewer lives than pvpArenaFreeLives, or a streak above 0) gets the
                // yellow "continue" look with a loss counter; a fresh run gets the green "free"
                // look.
                rankedFreeMatchButton.gameObject.SetActive(true);
                rankedMatchButton.gameObject.SetActive(false);
                if (Game.instance.user.PvPLives < Game.instance.data.constants.pvpArenaFreeLives || Game.instance.user.PvPStreak > 0)
                {
                    rankedFreeMatchButton.spriteState = _ssButtonYellow;
                    rankedFreeMatchButton.sprite = buttonYellowUp;
                    rankedFreeMatchButton.textMaterial = buttonYellowMaterial;
                    rankedFreeMatchButton.titleMaterial = buttonYellowMaterial;
                    startFightButton.title = string.Format(Game.instance.text.GetText("pvp_battle"),
                        Game.instance.user.PvPStreak, Game.instance.data.constants.pvpMaxArena);
                    rankedFreeMatchButton.title = string.Format(Game.instance.text.GetText("pvp_battle"),
                        Game.instance.user.PvPStreak, Game.instance.data.constants.pvpMaxArena);
                    rankedFreeMatchButton.text = Game.instance.text.GetText("continue");

                    lossesBackground.gameObject.SetActive(true);
                    lossesPanel.gameObject.SetActive(true);
                    lossesText.text = Game.instance.text.GetText("losses");

                    // Markers below the remaining lives stay hidden and the rest are shown, so
                    // they count losses. With 3 free lives and 1 left, marker 0 is hidden and
                    // markers 1 and 2 are shown.
                    for( int i = 0; i < Game.instance.data.constants.pvpArenaFreeLives; i++)
                    {
                        if(i < Game.instance.user.PvPLives)
                        {
                            lossMarkers[i].gameObject.SetActive(false);
                        }
                        else
                        {
                            lossMarkers[i].gameObject.SetActive(true);
                        }
                    }
                }
                else
                {
                    rankedFreeMatchButton.spriteState = _ssButtonGreen;
                    rankedFreeMatchButton.sprite = buttonGreenUp;
                    rankedFreeMatchButton.textMaterial = buttonGreenMaterial;
                    rankedFreeMatchButton.titleMaterial = buttonGreenMaterial;
                    startFightButton.title = string.Format(Game.instance.text.GetText("pvp_battle"), 0, Game.instance.data.constants.pvpMaxArena);
                    rankedFreeMatchButton.title = Game.instance.text.GetText("pvp_ranked_match");
                    // The multiplier suffix appears only after at least one run: PvPRuns 2 gives
                    // "x3", and PvPRuns 0 shows just the free text. On Asian languages the text is
                    // prefixed with a style material tag.
                    rankedFreeMatchButton.text = string.Format("{0}{1} {2}",
                        Game.instance.IsAsianLanguage() ? StylesUtils.MATERIAL_WOBLACK : string.Empty,
                        Game.instance.text.GetText("free"),
                        Game.instance.user.PvPRuns >= 1 ? string.Format("x{0}", Game.instance.user.PvPRuns + 1) : string.Empty);

                    lossesBackground.gameObject.SetActive(false);
                }
            }
            else
            {
                // With no free lives, only the paid ranked button is shown, and the losses text
                // becomes a countdown to PvPStartAt. UpdateTimers keeps that countdown current
                // while in Idle or Edit.
                lossesBackground.gameObject.SetActive(true);
                lossesPanel.gameObject.SetActive(false);

                rankedFreeMatchButton.gameObject.SetActive(false);
                rankedMatchButton.gameObject.SetActive(true);
                rankedMatchButton.title = Game.instance.text.GetText("pvp_ranked_match");
                rankedMatchButton.text = _currentPvPEloLevelData.runCost.ToString();
                lossesText.text = string.Format(Game.instance.text.GetText("pvp_free_in"),
                    "<sprite=0> <font=\"Trans800 SDF\" material=Trans800 Gold Outline DarkBlue>" + Utils.FormatTimeSpan(Game.instance.user.PvPStartAt - DateTime.Now));
            }

            prizeSlider.gameObject.SetActive(true);
            prizeGoal.text = string.Format("{0}/{1}", Game.instance.user.PvPBag, Game.instance.user.PvPBagsToWin);
            prizeSlider.maxValue = Game.instance.user.PvPBagsToWin;
            prizeSlider.value = Game.instance.user.PvPBag;

            // The battle log is visible only in Fight mode.
            logsControl.gameObject.SetActive(mode == Mode.Fight);

            rankedMatchButton.interactable = true;
            bool hasLives = Game.instance.user.HasDonePvPBattle();
            // Free ranked can also be started when ForceCanStartPvPBattle is set. Start fight
            // stays pressable during Search and WaitAck even when HasDonePvPBattle is false.
            rankedFreeMatchButton.interactable = hasLives || Game.instance.user.ForceCanStartPvPBattle;
            casualMatchButton.interactable = hasLives;
            startFightButton.interactable = hasLives || mode == Mode.Search || mode == Mode.WaitAck;
            
            // Gold and the new-opponent button exist only for ranked matches, and casual matches
            // clear the start-fight title.
            goldContent.gameObject.SetActive(PvPManager.mode == PvPManager.Mode.Ranked);
            newOpponentButton.gameObject.SetActive(PvPManager.mode == PvPManager.Mode.Ranked);

            if (PvPManager.mode == PvPManager.Mode.Casual)
            {
                startFightButton.title = string.Empty;
            }

            // Idle and Edit set the same animator flags; Edit also locks all three match buttons.
            // WaitAck only raises FoundOpponent and leaves the other flags as they were, and it
            // fills the opponent card from PvPManager.target. Fight only clears Search and raises
            // Fight.
            switch(mode)
            {
                case Mode.Idle:
                    animator.SetBool(ANIM_PARAM_EDIT_MODE, true);
                    animator.SetBool(ANIM_PARAM_SEARCH_MODE, false);
                    animator.SetBool(ANIM_PARAM_FOUND_OPPONENT, false);
                    animator.SetBool(ANIM_PARAM_FIGHT_MODE, false);
                    break;

                case Mode.Edit:
                    animator.SetBool(ANIM_PARAM_EDIT_MODE, true);
                    animator.SetBool(ANIM_PARAM_SEARCH_MODE, false);
                    animator.SetBool(ANIM_PARAM_FOUND_OPPONENT, false);
                    animator.SetBool(ANIM_PARAM_FIGHT_MODE, false);
                    rankedMatchButton.interactable = false;
                    rankedFreeMatchButton.interactable = false;
                    casualMatchButton.interactable = false;
                    break;
                case Mode.WaitAck:
                    searchingText.text = string.Empty;
                    animator.SetBool(ANIM_PARAM_FOUND_OPPONENT, true);
                    SetPlayerInfo(PvPManager.target);
                    break;
                case Mode.Search:
                    searchingText.text = Game.instance.text.GetText("pvp_searching");
                    animator.SetBool(ANIM_PARAM_EDIT_MODE, false);
                    animator.SetBool(ANIM_PARAM_SEARCH_MODE, true);
                    animator.SetBool(ANIM_PARAM_FOUND_OPPONENT, false);
                    animator.SetBool(ANIM_PARAM_FIGHT_MODE, false);
                    break;
                case Mode.Fight:
                    animator.SetBool(ANIM_PARAM_SEARCH_MODE, false);
                    animator.SetBool(ANIM_PARAM_FIGHT_MODE, true);
                    break;
            }
            
            // The speed label and the replay label are refreshed on every UpdateUI, whatever the
            // mode.
            UpdateSpeed();

            UpdateForReplay();
        }

        /// <summary>
        /// With a target, only the opponent side of the card is filled; with null, only the user's
        /// side. For each name and city, whether IsAsianLanguage accepts it decides whether the
        /// TextMeshPro field or its legacy Text fallback holds the string, and the other one is
        /// blanked.
        /// </summary>
        private void SetPlayerInfo(PvPTarget target = null)
        {
            long pvpRank = 0;
            bool isTarget = target != null;
            if (isTarget)
            {
                pvpRank = target.pvpRank;

                if (Game.instance.IsAsianLanguage(target.name))
                {
                    targetName.text = string.Empty;
                    asianFallbackTargetName.text = target.name;
                }
                else
                {
                    targetName.text = target.name;
                    asianFallbackTargetName.text = string.Empty;
                }

                if (Game.instance.IsAsianLanguage(target.city))
                {
                    targetCityName.text = string.Empty;
                    asianFallbackTargetCityName.text = target.city;
                }
                else
                {
                    targetCityName.text = target.city;
                    asianFallbackTargetCityName.text = string.Empty;
                }

                // The emblem index is 0-based and padded to two digits, so emblem 4 loads
                // "clan_emblem_05".
                targetCityEmblem.LoadAsync("clan_emblem_" + (target.emblem + 1).ToString("D2"));
                targetLevelIcon.LoadAsync(Game.instance.data.GetLevelIconName(pvpRank));
                // Ranks above pvpNoIconRanking and up to pvpEpicRanking get the epic level
                // material; every other rank gets the normal one.
                targetLevel.text = string.Format("{0}{1}", ((pvpRank > Game.instance.data.Constants.pvpNoIconRanking && pvpRank <= Game.instance.data.Constants.pvpEpicRanking) ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL), target.level);
                targetHonor.text = target.pvpElo.ToString();
            }
            else
            {
                // The user's rank comes from the season rank in achievement stats, not from the
                // Elo lookup UpdateUI uses.
                pvpRank = Game.instance.user.AchievementStats.pvpSeasonRank;
                if (Game.instance.IsAsianLanguage(Game.instance.user.Name))
                {
                    userName.text = string.Empty;
                    asianFallbackUserName.text = Game.instance.user.Name;
                }
                else
                {
                    userName.text = Game.instance.user.Name;
                    asianFallbackUserName.text = string.Empty;
                }

                if (Game.instance.IsAsianLanguage(Game.instance.user.City.name))
                {
                    userCityName.text = string.Empty;
                    asianFallbackUserCityName.text = Game.instance.user.City.name;
                }
                else
                {
                    userCityName.text = Game.instance.user.City.name;
                    asianFallbackUserCityName.text = string.Empty;
                }

                userCityEmblem.LoadAsync("clan_emblem_" + (Game.instance.user.City.emblem + 1).ToString("D2"));
                userLevelIcon.LoadAsync(Game.instance.data.GetLevelIconName(pvpRank));
                userLevel.text = string.Format("{0}{1}", ((pvpRank > Game.instance.data.Constants.pvpNoIconRanking && pvpRank <= Game.instance.data.Constants.pvpEpicRanking) ? StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL), Game.instance.user.Level);
            }
        }

        private void UpdateSpeed()
        {
            // The label shows PvPManager.speed. The arrow image is named after the multiplier
            // enum, except that x10 reuses the x4 arrow.
            speedButton.text = string.Format("x{0}", PvPManager.speed);
            speedImage.LoadAsync("arrow_" + (PvPManager.speedMult == PvPManager.SpeedMultiplier.x10 ? PvPManager.SpeedMultiplier.x4.ToString():PvPManager.speedMult.ToString())
                + ".$ns");
        }
        
        /// <summary>
        /// Called on every Idle and Edit tick. It redraws the countdown only when no free lives
        /// remain, so the text set by UpdateUI's no-lives branch keeps ticking down.
        /// </summary>
        private void UpdateTimers()
        {
            if(Game.instance.user.PvPLives == 0)
            {
                lossesText.text = string.Format(Game.instance.text.GetText("pvp_free_in"), "<sprite=0> <font=\"Trans800 SDF\" material=Trans800 Gold Outline DarkBlue>" + Utils.FormatTimeSpan(Game.instance.user.PvPStartAt - DateTime.Now));
            }
        }

        #region FSM

        /// <summary>
        /// Machine subclass whose only job is to carry the HUD so that states can reach it.
        /// </summary>
        private class PvPHudMachine : Machine
        {
            public PvPHudControl hudControl;

            public PvPHudMachine(string name, PvPHudControl hudControl) : base(name)
            {
                this.hudControl = hudControl;
            }
        }

        /// <summary>
        /// Base for every HUD state. hud casts the owning machine, so these states only work inside
        /// a PvPHudMachine.
        /// </summary>
        private class PvPHudState : State
        {
            public PvPHudControl hud
            {
                get
                {
                    return ((PvPHudMachine)Machine).hudControl;
                }
            }
        }

        /// <summary>
        /// Idle and Edit count as one span for the gems counter and the settings/rankings flag.
        /// Entering Idle from anything but Edit lowers showGemsMode and forces settings and
        /// rankings on, and leaving to anything but Edit reverses both.
        /// </summary>
        private class Idle : PvPHudState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                if (!(previous is Edit))
                {
                    Game.instance.playerHud.showGemsMode--;
                    hud._gemsModeCounter--;
                    Game.instance.playerHud.forceShowSettingsAndRankings = true;
                }

                hud.UpdateUI();

                // The left panel is shown only when mode is exactly Idle.
                hud.leftPanel.gameObject.SetActive(hud.mode == Mode.Idle);
            }

            /// <summary>
            /// Idle is the hub: it checks mode in a fixed order and moves to the matching state.
            /// Other states usually return here first when mode changes.
            /// </summary>
            protected override Result Update()
            {
                if (hud.mode == Mode.Edit)
                {
                    return Result.TransitionTo(new Edit());
                }

                if (hud.mode == Mode.Search)
                {
                    return Result.TransitionTo(new Search());
                }

                if (hud.mode == Mode.WaitAck)
                {
                    return Result.TransitionTo(new WaitAck());
                }

                if (hud.mode == Mode.Fight)
                {
                    return Result.TransitionTo(new Fight());
                }

                hud.UpdateTimers();

                return Result.Continue;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);

                if (!(next is Edit))
                {
                    Game.instance.playerHud.showGemsMode++;
                    hud._gemsModeCounter++;
                    Game.instance.playerHud.forceShowSettingsAndRankings = false;
                }
            }
        }

        private class Edit : PvPHudState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);
                
                hud.UpdateUI();
            }


            /// <summary>
            /// Any mode other than Edit goes back to Idle, even Search, which Idle then picks up on
            /// the following tick. Coming from Edit, Idle's TransitionIn skips the gems counter
            /// change.
            /// </summary>
            protected override Result Update()
            {
                if (hud.mode != Mode.Edit)
                {
                    return Result.TransitionTo(new Idle());
                }
                
                hud.UpdateTimers();

                return Result.Continue;
            }
        }

        private class Search : PvPHudState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                hud.UpdateUI();
            }

            /// <summary>
            /// Any mode change leaves Search through Idle, which chooses the next state on a later
            /// tick.
            /// </summary>
            protected override Result Update()
            {
                if (hud.mode != Mode.Search)
                {
                    return Result.TransitionTo(new Idle());
                }

                return Result.Continue;
            }
        }

        private class WaitAck : PvPHudState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                hud.UpdateUI();
            }

            /// <summary>
            /// A new search from the found-opponent screen goes straight to Search; every other
            /// change goes through Idle.
            /// </summary>
            protected override Result Update()
            {
                if (hud.mode == Mode.Search)
                {
                    return Result.TransitionTo(new Search());
                }

                if (hud.mode != Mode.WaitAck)
                {
                    return Result.TransitionTo(new Idle());
                }

                return Result.Continue;
            }
        }

        private class Fight : PvPHudState
        {
            /// <summary>
            /// Speed changes are tracked while fighting. The state's own UpdateSpeed sets the
            /// Animator speed, and hud.UpdateSpeed refreshes the speed label and arrow. Both are
            /// subscribed here and removed in TransitionOut, so they stay paired.
            /// </summary>
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                hud.UpdateUI();
                UpdateSpeed();
                hud.speedHold.gameObject.SetActive(true);
                PvPManager.onSpeedChange += UpdateSpeed;
                PvPManager.onSpeedChange += hud.UpdateSpeed;
                hud.searchingText.text = string.Empty;
            }

            protected override Result Update()
            {
                if (hud.mode == Mode.Search)
                {
                    return Result.TransitionTo(new Search());
                }

                if (hud.mode != Mode.Fight)
                {
                    return Result.TransitionTo(new Idle());
                }

                return Result.Continue;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);

                hud.speedHold.gameObject.SetActive(false);
                PvPManager.onSpeedChange -= UpdateSpeed;
                PvPManager.onSpeedChange -= hud.UpdateSpeed;
                // Restores normal Animator speed after the fight and shows the user's Elo, which
                // may have changed in the fight, on the player card.
                hud.animator.speed = 1f;
                hud.userHonor.text = Game.instance.user.PvPElo.ToString();
            }

            /// <summary>
            /// Plays the HUD animations at the same speed multiplier as the battle.
            /// </summary>
            private void UpdateSpeed()
            {
                hud.animator.speed = PvPManager.speed;
            }
        }
        #endregion
    }
}
