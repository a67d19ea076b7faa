/*
 * Drives the screen shown after a PvP fight. The caller feeds the fight result through
 * UpdateHeroVictories and the log through SetBattleLog. Start then wires the buttons, fills the
 * versus and stats panels in UpdateUI, and starts a state machine that Update ticks each frame.
 * The machine may first animate the honor total and rank change, then waits for Continue. After
 * that it shows, as they apply, the run-finished coin popup, the new-rank popup and the
 * reward-progress popup, and finally removes the window. Replay from the battle log stops the
 * machine and closes the window instead.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using Bellanor;
using TMPro;

namespace Bellanor
{
    public class PvPResultPopupControl : Control
    {
        /// <summary>
        /// Fired after the window is removed, when the player picks replay in the battle log.
        /// </summary>
        public Action onReplay { get; set; }
        public Animation anim;
        public RectTransform content;
        public TextMeshProUGUI title;
        public Image topTextUnderline;
        public RectTransform fxPanel;
        public ButtonController battleLogButton;
        public Color victoryColor;
        public Color defeatColor;

        public Material victoryMat;
        public Material defeatMat;

        public ButtonController leftArrowButton;
        public ButtonController rightArrowButton;

        public RectTransform versusPanel;
        public TextMeshProUGUI userTopText;
        public TextMeshProUGUI userName;
        public TextMeshProUGUI userCityName;
        public TextMeshProUGUI userLevel;
        public Text asianFallbackUserName;
        public Text asianFallbackUserCityName;
        public ImageLoader userShield;
        /// <summary>
        /// Indexed by duel order in UpdateHeroVictories and by team slot in UpdateUI, which loads
        /// five entries. The target arrays are used the same way.
        /// </summary>
        public ImageLoader[] userHeroes;
        public Image[] userHeroesWinIcons;
        public ButtonController userShopkeeperButton;
        public TextMeshProUGUI targetTopText;
        public TextMeshProUGUI targetName;
        public TextMeshProUGUI targetCityName;
        public TextMeshProUGUI targetLevel;
        public Text asianFallbackTargetName;
        public Text asianFallbackTargetCityName;
        public ImageLoader targetShield;
        public ImageLoader[] targetHeroes;
        public Image[] targetHeroesWinIcons;
        public ButtonController targetShopkeeperButton;

        public RectTransform statsPanel;
        public ImageLoader leagueImage;
        public TextMeshProUGUI leagueName;
        public TextMeshProUGUI leagueRank;
        public TextMeshProUGUI nextRankHonorRequirement;
        public TextMeshProUGUI honorGainedText;
        public TextMeshProUGUI honorDelta;
        public TextMeshProUGUI totalHonorText;
        public TextMeshProUGUI totalHonor;
        public RectTransform rankVariationPanel;
        public TextMeshProUGUI rankVariationText;
        public ImageLoader rankVariationArrow;
        public TextMeshProUGUI streakRewardText;
        public ButtonController infoButton;
        public TextMeshProUGUI streakRewardAmount;

        public ButtonController continueButton;
        public RectTransform attemptsLeftPanel;
        /// <summary>
        /// One marker per free life. UpdateHeroVictories indexes it up to pvpArenaFreeLives, so it
        /// needs at least that many entries.
        /// </summary>
        public Image[] lossMarkers;
        public TextMeshProUGUI attemptsLeftText;

        public Material desaturate;

        public PvPRankingsControl pvpRankingsPrefab;
        public PvPResultLogsControl pvpResultLogsPrefab;
        public PvPRewardProgressControl rewardProgressPrefab;

        /// <summary>
        /// _replayFight and _isExiting are set by button handlers and polled by the Idle and
        /// StartTween states.
        /// </summary>
        bool _replayFight = false;
        bool _isPlayerWinner;
        /// <summary>
        /// Honor change from the fight. It stays 0 unless the mode's numeric value is 0, and a 0
        /// here makes Init skip the honor tween.
        /// </summary>
        long _eloDelta;
        bool _eloRankChanged;
        long _currentEloRank;
        /// <summary>
        /// Level entries for the rank after and before the fight, looked up by rank index in
        /// UpdateUI.
        /// </summary>
        PvPEloLevelData _currentEloRankData;
        PvPEloLevelData _oldEloRankData;
        /// <summary>
        /// Reused for every GetUserInfo request; its isInCall flag blocks overlapping requests from
        /// OnTarget.
        /// </summary>
        ServerCommand _requireUserInfoCommand = new ServerCommand();

        /// <summary>
        /// Created in UpdateUI at the old honor value and started by StartTween.
        /// </summary>
        TextTweener totalHonorTweener;
        List<PvPLogControl.PvPLogData> _logDataList = new List<PvPLogControl.PvPLogData> ();

        Machine pvpResultMachine;
        bool _isExiting = false;
        /// <summary>
        /// Free lives left, starting from the pre-fight value and lowered by one on a loss.
        /// </summary>
        long _lives;

        protected override void Start()
        {
            base.Start();

            continueButton.onClick.AddListener(OnContinue);
            rightArrowButton.onClick.AddListener(OnRight);
            leftArrowButton.onClick.AddListener(OnLeft);
            targetShopkeeperButton.onClick.AddListener(OnTarget);
            infoButton.onClick.AddListener(OnInfo);
            battleLogButton.onClick.AddListener(OnBattleLog);

            continueButton.text = Game.instance.text.GetText("continue");
            attemptsLeftText.text = Game.instance.text.GetText("losses");

            userTopText.text = Game.instance.text.GetText("pvp_you");
            targetTopText.text = Game.instance.text.GetText("pvp_target");

            totalHonorText.text = Game.instance.text.GetText("pvp_your_honor");

            battleLogButton.text = Game.instance.text.GetText("pvp_battle_log");

            // UpdateUI reads _eloDelta. If UpdateHeroVictories has not run before Start, the old
            // honor and rank are computed as if nothing had changed.
            UpdateUI();

            pvpResultMachine = new PvPResultMachine("PvPResultMachine", this);
            // Update ticks the machine only once it has started, and Init picks the next state on
            // its first tick.
            pvpResultMachine.TransitionTo<Init>();
        }

        protected override void OnDestroy()
        {
            continueButton.onClick.RemoveListener(OnContinue);
            rightArrowButton.onClick.RemoveListener(OnRight);
            leftArrowButton.onClick.RemoveListener(OnLeft);
            targetShopkeeperButton.onClick.RemoveListener(OnTarget);
            battleLogButton.onClick.RemoveListener(OnBattleLog);

            base.OnDestroy();
        }

        public void UpdateHeroVictories(PvpAttackResultEvent atkevt, long livesBeforeFight, long streakBeforeFight)
        {
            _lives = livesBeforeFight;
            // Only mode value 0 carries an honor change. Other modes keep 0, so honor and rank
            // stay as they are.
            _eloDelta = (int)PvPManager.mode == 0 ? (long)atkevt.data["eloDelta"] : 0;
            int winCount = 0;

            // Each entry holds an event name and a data dictionary; null entries are skipped.
            foreach (Dictionary<string, object> eventDict in atkevt.events)
            {
                if(eventDict != null)
                {
                    string eventName = eventDict["event"] as string;
                    Dictionary<string, object> dataDict = eventDict["data"] as Dictionary<string, object>;

                    switch(eventName)
                    {
                        case "AttackEvent":
                            // The flag is the negation of the event's value. When the event
                            // reports success as false, the user's hero in this slot gets the
                            // desaturate material and the target's win icon is shown. When it
                            // reports true, the reverse happens.
                            bool success = !(bool)dataDict["success"];

                            if (success)
                            {
                                userHeroes[winCount].SetMaterial(desaturate);
                                targetHeroes[winCount].SetMaterial(null);
                                userHeroesWinIcons[winCount].gameObject.SetActive(false);
                                targetHeroesWinIcons[winCount].gameObject.SetActive(true);
                            }
                            else
                            {
                                userHeroes[winCount].SetMaterial(null);
                                targetHeroes[winCount].SetMaterial(desaturate);
                                userHeroesWinIcons[winCount].gameObject.SetActive(true);
                                targetHeroesWinIcons[winCount].gameObject.SetActive(false);
                            }
                            // The slot advances once per AttackEvent, so duel order fixes which
                            // hero pair each result marks.
                            winCount++;
                            break;
                        case "EndEvent":
                            // A winner value of 0 means the player won.
                            bool isWinner = (long)dataDict["winner"] == 0;

                            if(isWinner)
                            {
                                if((int)PvPManager.mode == 0)
                                {
                                    // The streak is set from the pre-fight value instead of
                                    // incremented, so repeating the call with the same arguments
                                    // gives the same streak.
                                    Game.instance.user.PvPStreak.Set(streakBeforeFight + 1);
                                }
                                fxPanel.gameObject.SetActive(true);
                                title.fontSharedMaterial = victoryMat;
                                title.text = Game.instance.text.GetText("pvp_victory");
                                topTextUnderline.color = victoryColor;
                                honorGainedText.text = Game.instance.text.GetText("pvp_honor_gained");
                                Game.instance.soundManager.PlaySound(eSoundId.eSFX_PvpVictory);
                            }
                            else
                            {
                                if((int)PvPManager.mode == 0)
                                {
                                    Game.instance.user.PvPStreak.Set(streakBeforeFight);
                                }
                                fxPanel.gameObject.SetActive(false);
                                title.fontSharedMaterial = defeatMat;
                                title.text = Game.instance.text.GetText("pvp_defeat");
                                topTextUnderline.color = defeatColor;
                                honorGainedText.text = Game.instance.text.GetText("pvp_honor_loss");
                                Game.instance.soundManager.PlaySound(eSoundId.eSFX_PvpFailure);
                                // Only this branch spends a life, and the marker loop below reads
                                // the lowered count.
                                _lives--;
                            }

                            // Markers appear only after at least one life is gone. Example: with 3
                            // free lives, a loss from 3 leaves 2, so markers 0 and 1 are hidden
                            // and marker 2 is shown.
                            if((int)PvPManager.mode == 0 && _lives < Game.instance.data.constants.pvpArenaFreeLives)
                            {
                                attemptsLeftPanel.gameObject.SetActive(true);

                                for(int i = 0; i < Game.instance.data.constants.pvpArenaFreeLives; i++)
                                {
                                    if(i < _lives)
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
                                attemptsLeftPanel.gameObject.SetActive(false);
                            }

                            _isPlayerWinner = isWinner;
                            break;
                    }
                }
            }
        }

        public void SetBattleLog(List<PvPLogControl.PvPLogData> logDataList)
        {
            _logDataList = logDataList;
        }

        void UpdateUI()
        {
            // Ranked starts on the stats page with an arrow to the versus page; Casual shows only
            // the versus page.
            rightArrowButton.gameObject.SetActive(PvPManager.mode == PvPManager.Mode.Ranked);
            versusPanel.gameObject.SetActive(PvPManager.mode == PvPManager.Mode.Casual);
            statsPanel.gameObject.SetActive(PvPManager.mode == PvPManager.Mode.Ranked);
            SetPlayerInfo();

            PvPTarget target = PvPManager.target;
            SetPlayerInfo(target);

            // Assumes both teams have five slots and both hero image arrays have at least five
            // entries.
            for (int i = 0; i < 5; i++)
            {
                userHeroes[i].LoadAsync(Game.instance.user.PvPTeam[i].hero.headTextureName);
                targetHeroes[i].LoadAsync(target.pvpTeam[i].headTextureName);
            }

            // The stored honor already includes the result, so the pre-fight value is found by
            // subtracting the delta. Example: honor 1250 with a delta of +30 gives 1220. The ranks
            // for both values are compared to decide whether the rank animation runs.
            long oldElo = (long)Game.instance.user.PvPElo - _eloDelta;
            long oldRank = Game.instance.user.GetPvpRankByElo(oldElo);

            _currentEloRank = Game.instance.user.GetPvpRankByElo((long)Game.instance.user.PvPElo);
            _eloRankChanged = !(oldRank == _currentEloRank);
            // Ranks are used directly as indexes into pvpEloLevels.
            _oldEloRankData = Game.instance.data.pvpEloLevels[System.Convert.ToInt32(oldRank)];
            _currentEloRankData = Game.instance.data.pvpEloLevels[System.Convert.ToInt32(_currentEloRank)];

            // A positive delta gets an explicit plus sign; zero and negative values use the
            // default formatting.
            honorDelta.text = _eloDelta > 0 ? string.Format("+{0}", _eloDelta) : _eloDelta.ToString();
            totalHonor.text = oldElo.ToString();
            totalHonorTweener = new TextTweener(totalHonor, oldElo);

            // Ranks are zero-based, so one is added for the icon name and for the displayed
            // number.
            leagueImage.LoadAsync(string.Format("icon_rank{0}.$ns", oldRank + 1));
            leagueName.text = Utils.FormatTitle(Game.instance.text.GetItemNameByUid(_oldEloRankData.league));
            leagueRank.text = (oldRank + 1).ToString();
            nextRankHonorRequirement.text = string.Format("{0}+", _oldEloRankData.elo);

            rankVariationPanel.gameObject.SetActive(false);
            streakRewardText.text = string.Format("{0} ({1}/{2})", Game.instance.text.GetText("pvp_streak_reward"), 
                Game.instance.user.PvPStreak, (long)Game.instance.data.constants.pvpMaxArena);
            // coinLevel is treated as one-based when indexing pvpCoinLevels. The amount is for the
            // current streak at the old rank.
            streakRewardAmount.text = Game.instance.data.pvpCoinLevels[_oldEloRankData.coinLevel - 1].GetCoinReward((int)(long)Game.instance.user.PvPStreak).ToString();

            // When the streak has reached the maximum, Continue is relabelled to end the run.
            if((long)Game.instance.user.PvPStreak == Game.instance.data.constants.pvpMaxArena)
            {
                continueButton.text = Game.instance.text.GetText("complete_run");
            }
        }

        /// <summary>
        /// With no argument it fills the user's side; otherwise it fills the target's side.
        /// </summary>
        void SetPlayerInfo(PvPTarget target = null)
        {
            if (target != null)
            {
                // A name detected as Asian-language text goes to the fallback Text field and the
                // TextMeshPro field is emptied, so one field of each pair shows the name. The city
                // follows the same rule.
                if(Game.instance.IsAsianLanguage(target.name))
                {
                    targetName.text = string.Empty;
                    asianFallbackTargetName.text = target.name;
                }
                else
                {
                    targetName.text = target.name;
                    asianFallbackTargetName.text = string.Empty;
                }
                if(Game.instance.IsAsianLanguage(target.city))
                {
                    targetCityName.text = string.Empty;
                    asianFallbackTargetCityName.text = target.city;
                }
                else
                {
                    targetCityName.text = target.city;
                    asianFallbackTargetCityName.text = string.Empty;
                }
                targetLevel.text = target.level.ToString();
                long targetRank = target.pvpRank;
                // The target's shield comes from its PvP rank, while the user's comes from the
                // season rank stat below.
                targetShield.LoadAsync(Game.instance.data.GetLevelIconName(targetRank));
            }
            else
            {
                if(Game.instance.IsAsianLanguage(Game.instance.user.Name))
                {
                    userName.text = string.Empty;
                    asianFallbackUserName.text = Game.instance.user.Name;
                }
                else
                {
                    userName.text = Game.instance.user.Name;
                    asianFallbackUserName.text = string.Empty;
                }
                if(Game.instance.IsAsianLanguage((string)Game.instance.user.City.name))
                {
                    userCityName.text = string.Empty;
                    asianFallbackUserCityName.text = (string)Game.instance.user.City.name;
                }
                else
                {
                    userCityName.text = (string)Game.instance.user.City.name;
                    asianFallbackUserCityName.text = string.Empty;
                }
                userLevel.text = Game.instance.user.Level.ToString();
                long userRank = Game.instance.user.AchievementStats.pvpSeasonRank.value;
                userShield.LoadAsync(Game.instance.data.GetLevelIconName(userRank));
            }
        }

        /// <summary>
        /// OnRight and OnLeft switch between the stats and versus pages and swap which arrow is
        /// visible.
        /// </summary>
        void OnRight()
        {
            leftArrowButton.gameObject.SetActive(true);
            rightArrowButton.gameObject.SetActive(false);
            versusPanel.gameObject.SetActive(true);
            statsPanel.gameObject.SetActive(false);
        }

        void OnLeft()
        {
            leftArrowButton.gameObject.SetActive(false);
            rightArrowButton.gameObject.SetActive(true);
            versusPanel.gameObject.SetActive(false);
            statsPanel.gameObject.SetActive(true);
        }

        void OnContinue()
        {
            // Only sets a flag, which the Idle or StartTween state picks up on the next machine
            // tick.
            _isExiting = true;
        }

        void OnBattleLog()
        {
            // Ignored while the window animation plays, as OnInfo is.
            if(!anim.isPlaying)
            {
                PvPResultLogsControl logsPopup = Clone(pvpResultLogsPrefab, false);

                foreach(PvPLogControl.PvPLogData logData in _logDataList)
                {
                    // Marks each shared log entry with the Result type before handing it to the
                    // logs popup.
                    logData.type = PvPLogControl.Type.Result;
                    logsPopup.AddLog(logData);
                }

                // Picking replay in the logs popup calls OnReplay on this window.
                logsPopup.onReplay += OnReplay;

                WindowManager.instance.SetPopupWindow(logsPopup, false);
            }
        }

        void OnTarget()
        {
            // Ignores taps while a request is still pending.
            if(_requireUserInfoCommand.isInCall)
            {
                return;
            }

            PvPTarget target = PvPManager.target;

            //add check if player name different from user's name
            if (!string.IsNullOrEmpty(target.playerName) && Game.instance.user.PlayerName.value != target.playerName.ToLower())
            {
                // No request is sent for a target without a player name, or whose lower-cased name
                // equals the user's. The listener is added just before sending and removed by the
                // handler, so each request is handled once.
                Game.instance.serverEventDispatcher.AddListener<GetUserInfoEvent>(OnUserInfoEvent);

                _requireUserInfoCommand.Send(
                    "command", "GetUserInfo",
                    "playername", target.playerName.ToLower()
                );
            }
        }

        void OnUserInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            // Unsubscribes first, so later GetUserInfoEvents do not open the detail view again.
            Game.instance.serverEventDispatcher.RemoveListener<GetUserInfoEvent>(OnUserInfoEvent);
            GetUserInfoEvent evt = e.evt as GetUserInfoEvent;

            // An empty id means no user came back, and nothing is shown.
            if(!string.IsNullOrEmpty(evt.id))
            {
                WorldMember member = new WorldMember();
                member.id = evt.id;
                member.UpdateFrom(evt.data);

                ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                viewDetail.shopkeeper = member;

                viewDetail.ViewShow();
            }
        }

        void OnInfo()
        {
            if(!anim.isPlaying)
            {
                PvPRankingsControl rankingsPopup = Clone(pvpRankingsPrefab, true);

                WindowManager.instance.SetPopupWindow(rankingsPopup);
            }
        }

        void OnExit()
        {
            // Removes the top popup window; reached from ExitResult or OnReplay.
            WindowManager.instance.RemovePopupWindow();
        }

        void Update()
        {
            // Ticks the machine only after it exists and has started.
            if (pvpResultMachine != null && pvpResultMachine.started)
            {
                pvpResultMachine.Update();
            }
        }

        void OnReplay()
        {
            // The flag is set before closing so that Idle stops the machine instead of running the
            // end popups.
            _replayFight = true;
            OnExit();

            Bellanor.Utils.Fire(onReplay);
        }

        #region PvPResultMachine State

        /// <summary>
        /// Gives the states access to the popup through context.
        /// </summary>
        public class PvPResultMachine : Machine
        {
            public PvPResultPopupControl context { get; private set; }

            public PvPResultMachine(string name, PvPResultPopupControl context) : base(name)
            {
                this.context = context;
            }
        }

        /// <summary>
        /// Base for all states here. context needs the owning machine to be a PvPResultMachine.
        /// </summary>
        public class PvPResultState : State
        {
            public PvPResultPopupControl context
            {
                get
                {
                    return (Machine as PvPResultMachine).context;
                }
            }
        }

        class Init : PvPResultState
        {

            public Init()
            {
            }

            protected override State.Result Update()
            {
                // A zero delta leaves nothing to animate.
                if(context._eloDelta != 0)
                {
                    return State.Result.TransitionTo(new StartTween());
                }
                else
                {
                    return State.Result.TransitionTo(new Idle());
                }
            }
        }

        class Idle : PvPResultState
        {

            public Idle()
            {
            }

            protected override State.Result Update()
            {
                // Replay takes precedence over Continue: the machine stops without the end-of-run
                // popups.
                if(context._replayFight)
                {
                    return State.Result.Stop;
                }
                else if(context._isExiting)
                {
                    return State.Result.TransitionTo(new FinishedRunPopup());
                }
                return State.Result.Continue;
            }
        }

        class FinishedRunPopup : PvPResultState
        {
            bool _finishedRun;
            bool _shownPopup;
            EventPopupControl _popup;
            bool _closedPopup;

            public FinishedRunPopup()
            {
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                // Hides the result content before any end popup, even when none follows.
                context.content.gameObject.SetActive(false);
                // The run ends in mode value 0 when no lives remain or the streak is a nonzero
                // multiple of pvpMaxArena. Example: with a maximum of 10, a streak of 10 or 20
                // ends the run, and a streak of 0 does not.
                _finishedRun = (int)PvPManager.mode == 0 && 
                    (context._lives == 0 || 
                     ((long)Game.instance.user.PvPStreak != 0L && ((long)Game.instance.user.PvPStreak) % Game.instance.data.constants.pvpMaxArena == 0L));
            }

            protected override State.Result Update()
            {
                if(_finishedRun)
                {
                    if(!_shownPopup)
                    {
                        // The reward is computed from the current streak before the streak is
                        // reset to 0 below. The other order would compute the reward for a streak
                        // of 0.
                        _popup = PopupUtils.PvpCoinsRewardPopup((int)Game.instance.data.pvpCoinLevels[context._currentEloRankData.coinLevel - 1].GetCoinReward((int)(long)Game.instance.user.PvPStreak));
                        _popup.onExit += OnClosePopup;
                        _shownPopup = true;
                        Game.instance.user.PvPStreak.Set(0);
                    }
                }
                else
                {
                    return State.Result.TransitionTo(new NewRankPopup());
                }

                // Each popup state creates its popup once, then waits for the popup's onExit to
                // set _closedPopup before moving on.
                if(_closedPopup)
                {
                    return State.Result.TransitionTo(new NewRankPopup());
                }

                return State.Result.Continue;
            }

            private void OnClosePopup()
            {
                // Unsubscribes so the handler runs only once.
                _popup.onExit -= OnClosePopup;
                _closedPopup = true;
            }
        }

        class NewRankPopup : PvPResultState
        {
            bool _newRankAch;
            bool _shownPopup;
            EventPopupControl _popup;
            bool _closedPopup;

            public NewRankPopup()
            {
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                int currentPvpRank = Game.instance.user.GetPvpRankByElo((long)Game.instance.user.PvPElo);
                int maxPvpRank = Game.instance.user.GetPvpRankByElo((long)Game.instance.user.AchievementStats.pvpMaxElo);

                // Compares ranks rather than raw honor, so gaining honor within the best rank
                // already reached shows no popup.
                _newRankAch = currentPvpRank > maxPvpRank;
            }

            protected override State.Result Update()
            {
                if (_newRankAch)
                {
                    // Records the new best honor so that rank does not trigger the popup again. It
                    // runs on each tick while the popup is open.
                    Game.instance.user.AchievementStats.pvpMaxElo.Set((long)Game.instance.user.PvPElo);

                    if (!_shownPopup)
                    {
                        _popup = PopupUtils.PvpNewRankPopup(context._currentEloRankData);
                        _popup.onExit += OnClosePopup;
                        _shownPopup = true;
                    }
                }
                else
                {
                    return State.Result.TransitionTo(new RewardPopup());
                }

                if (_closedPopup)
                {
                    return State.Result.TransitionTo(new RewardPopup());
                }

                return State.Result.Continue;
            }

            private void OnClosePopup()
            {
                _popup.onExit -= OnClosePopup;
                _closedPopup = true;
            }
        }

        class RewardPopup : PvPResultState
        {
            bool _playerWon;
            bool _shownPopup;
            EventPopupControl _popup;
            bool _closedPopup;

            public RewardPopup()
            {
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                // The progress popup appears only for a Ranked win.
                _playerWon = context._isPlayerWinner && PvPManager.mode == PvPManager.Mode.Ranked;
            }

            protected override State.Result Update()
            {
                if (_playerWon)
                {
                    if(!_shownPopup)
                    {
                        // The reward uid is the bag of the rank that matches the user's honor
                        // after the fight.
                        _popup = PopupUtils.PvpRewardProgressPopup(context.rewardProgressPrefab,
                            new PvPRewardProgressControl.RewardData((Game.instance.data.pvpEloLevels[Game.instance.user.GetPvpRankByElo((long)Game.instance.user.PvPElo)].bag)));
                        _popup.onExit += OnClosePopup;
                        _shownPopup = true;
                    }
                }
                else
                {
                    return State.Result.TransitionTo(new ExitResult());
                }

                if(_closedPopup)
                {
                    return State.Result.TransitionTo(new ExitResult());
                }

                return State.Result.Continue;
            }

            private void OnClosePopup()
            {
                _popup.onExit -= OnClosePopup;
                _closedPopup = true;
            }
        }

        class ExitResult : PvPResultState
        {
            public ExitResult()
            {
            }

            protected override State.Result Update()
            {
                // Stops the machine. The window is removed in TransitionOut when this state is
                // left, not in Update.
                return State.Result.Stop;
            }

            protected override void TransitionOut(State next)
            {
                context.OnExit();
                base.TransitionOut(next);
            }
        }

        class StartTween : PvPResultState
        {
            public StartTween()
            {
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                // Animates the honor total from the pre-fight value to the stored one over one
                // second.
                context.totalHonorTweener.TweenTo((long)Game.instance.user.PvPElo, 1.0, TweenerEasing.Linear);
            }

            protected override State.Result Update()
            {
                // When the rank changed, the rank display updates as the tweened value crosses the
                // boundary. Going up, that is the new rank's honor requirement; going down, it is
                // at or below the old rank's requirement. Example: a threshold of 1250 and a tween
                // from 1220 to 1260 update the rank once the counter reads 1250.
                if(context._eloRankChanged)
                {
                    if(context._eloDelta > 0)
                    {
                        if (context.totalHonorTweener.Current >= context._currentEloRankData.elo)
                        {
                            UpdateRank();
                            return State.Result.TransitionTo(new Idle());
                        }
                    }
                    else
                    {
                        if(context.totalHonorTweener.Current <= context._oldEloRankData.elo)
                        {
                            UpdateRank();
                            return State.Result.TransitionTo(new Idle());
                        }
                    }
                }

                // Continue cuts the wait short, and Idle then moves on to the end popups.
                if(context._isExiting)
                {
                    return State.Result.TransitionTo(new Idle());
                }

                // Ends the state when the tween finishes without crossing a boundary.
                if (!context.totalHonorTweener.IsTweening)
                {
                    return State.Result.TransitionTo(new Idle());
                }

                return State.Result.Continue;
            }

            /// <summary>
            /// Switches the league name, number, icon and requirement to the new rank, and shows
            /// the rank-up or rank-down badge chosen by the sign of the delta.
            /// </summary>
            private void UpdateRank()
            {
                context.leagueRank.text = (context._currentEloRank + 1).ToString();
                context.leagueName.text = Utils.FormatTitle(Game.instance.text.GetItemNameByUid(context._currentEloRankData.league));
                context.leagueImage.LoadAsync(string.Format("icon_rank{0}.$ns", (context._currentEloRank + 1)));

                context.rankVariationPanel.gameObject.SetActive(true);
                context.rankVariationText.text = context._eloDelta > 0 ? 
                    Game.instance.text.GetText("pvp_rank_up") : Game.instance.text.GetText("pvp_rank_down");
                context.rankVariationText.fontSharedMaterial = context._eloDelta >= 0 ? 
                    context.victoryMat : context.defeatMat;
                context.nextRankHonorRequirement.text = string.Format("{0}+", context._currentEloRankData.elo);

                context.rankVariationArrow.LoadAsync(context._eloDelta > 0 ? "arrow_boost_buff.$ns" : "arrow_boost_debuff.$ns");

                if (context._eloDelta > 0)
                {
                    context.rankVariationText.text = Game.instance.text.GetText("pvp_rank_up");
                    context.rankVariationText.fontSharedMaterial = context.victoryMat;
                    context.rankVariationArrow.LoadAsync("arrow_boost_buff.$ns");
                }
                else
                {
                    context.rankVariationText.text = Game.instance.text.GetText("pvp_rank_down");
                    context.rankVariationText.fontSharedMaterial = context.defeatMat;
                    context.rankVariationArrow.LoadAsync("arrow_boost_debuff.$ns");
                }

            }

        }

        #endregion
    }
}
