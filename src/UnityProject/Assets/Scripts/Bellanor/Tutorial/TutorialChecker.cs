/*
 * Defines the tutorial steps: each checker clones a Tutorial asset into _tutorial and reports
 * through StartTutorial whether it played or skipped that tutorial, and through TutorialFinished
 * whether it has completed. The other base methods forward to that Tutorial and do nothing, or
 * return false, while none exists. TimeDelayTutorial supplies the common flow: clone the named
 * asset, finish at once when AlreadyCompleted holds, steer the player to a required layout, wait
 * timeToStart seconds unless it is the session's first tutorial, then Play with the data's flag
 * index. Its subclasses set the asset name and override hooks to toggle Force* switches on the
 * user, while sell_item and name_city wait on events instead.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Layout that TimeDelayTutorial.StartTutorial requires before playing; for Inn, City and Chest
    /// it also starts a state transition when no UI layer is open.
    /// </summary>
    public enum ForceTutorialArea
    {
        None,
        ForceWorkshop,
        ForceInn,
        ForceCity,
        ForceChest
    }

    /// <summary>
    /// Holds at most one cloned Tutorial in _tutorial, so every query below can be called before
    /// StartTutorial has created it.
    /// </summary>
    public abstract class TutorialChecker
    {
        public string name;
        protected Tutorial _tutorial;

        /// <summary>
        /// Supplies the flag index given to Tutorial.Play and SetFlag; TimeDelayTutorial plays with
        /// index 0 when it is null, and Tutorial.Finish records no flag for 0.
        /// </summary>
        public TutorialData data { get; set; }

        public abstract bool StartTutorial(bool first);
        public abstract bool TutorialFinished();

        public bool CanReset()
        {
            return _tutorial != null && _tutorial.repeatingTutorial;
        }

        /// <summary>
        /// Besides destroying the clone, clears the navigation controller's tutorial reference,
        /// which Tutorial.PlayInternal sets, so the controller is not left holding a destroyed
        /// object.
        /// </summary>
        public void Destroy()
        {
            if (_tutorial != null)
            {
                Game.instance.DestroyObject(_tutorial.gameObject);
                _tutorial = null;
            }
            // The navigation view is looked up only when a WindowManager exists.
            if (WindowManager.instance != null)
            {
                ViewNavigation viewNavigation = Game.instance.views.GetLayoutView<ViewNavigation>();
                if (viewNavigation != null)
                    viewNavigation.tutorialController.tutorial = null;
            }
        }

        public void PlayHelp()
        {
            if (_tutorial != null)
            {
                _tutorial.PlayHelpSequence();
            }
        }

        public bool SequencePlaying()
        {
            if (_tutorial != null)
                return _tutorial.IsPlaying();
            return false;
        }

        public void TutorialReset()
        {
            if (_tutorial != null)
                _tutorial.Reset();
        }

        public bool HasFollowUpTriggerTutorial()
        {
            if (_tutorial != null)
                return _tutorial.hasFollowUpTriggerTutorial;
            return false;
        }

        public bool HasPlayedIntro()
        {
            if (_tutorial != null)
                return _tutorial.HasPlayedIntro();
            return false;
        }
    }

    /// <summary>
    /// Generic timed checker keyed by _tutorialName; Tutorial.InstantiateOutroTutorial also creates
    /// it directly through SetName when no subclass matches an outro's name.
    /// </summary>
    public class TimeDelayTutorial : TutorialChecker
    {
        protected string _tutorialName;
        protected bool _alreadyCompleted;
        protected ForceTutorialArea _forceTutorialArea;

        /// <summary>
        /// Set when the asset is cloned, so the delay counts from the first call that got past the
        /// transition check, not from each retry.
        /// </summary>
        System.DateTime _startTime;

        /// <summary>
        /// Ensures sequencePlaying is forced on only once, although StartTutorial may run many
        /// times before the delay elapses.
        /// </summary>
        bool setSequencePlayingOnce;

        public void SetName(string name)
        {
            _tutorialName = name;
        }

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // During a view transition nothing happens, not even the clone, so the delay timer
            // starts only afterwards.
            if (Game.instance.views.IsInTransition())
                return false;

	        // Unity's overloaded test on the component is also true once the GameObject was
	        // destroyed, for example by Tutorial.Finish, so a fresh clone is made and the timer
	        // restarts.
	        if (!_tutorial)
	        {
	            _tutorial = Game.instance.assets.CloneGameObject<Tutorial>(_tutorialName);
	            _tutorial.name = _tutorialName;

                _startTime = System.DateTime.Now;
	        }

            // A step the player already did is flagged and finished at once; returning true
            // reports it as started, and TutorialFinished then returns true through
            // _alreadyCompleted.
            if (AlreadyCompleted())
            {
                _alreadyCompleted = true;
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
	        }

            // Returning false keeps the tutorial waiting. Example: with ForceInn while the city
            // layout is shown and no window layer is open, the state machine moves to the tavern
            // and this call returns false; a later call finds LayoutTavern and continues.
            switch (_forceTutorialArea)
            {
                case ForceTutorialArea.None:
                    break;
                case ForceTutorialArea.ForceWorkshop:
                    if (!(Game.instance.views.layout is LayoutWorkshop))
                        return false;
                    break;
                case ForceTutorialArea.ForceInn:
                    if (!(Game.instance.views.layout is LayoutTavern))
                    {
                        if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
                            Game.instance.gameMachine.TransitionTo<StateTavern>();
                        return false;
                    }
                    break;
				case ForceTutorialArea.ForceCity:
					if (!(Game.instance.views.layout is LayoutCity))
					{
						if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
							Game.instance.gameMachine.TransitionTo<StateCity>();
						return false;
					}
				break;
				case ForceTutorialArea.ForceChest:
					// A chest tutorial accepts either the chest or the tavern layout and redirects
					// to the tavern otherwise.
					if (!((Game.instance.views.layout is LayoutChest) || (Game.instance.views.layout is LayoutTavern)))
					{
						if (WindowManager.instance.stacksManager.currentLayer == WindowStacksManager.UILayer.None)
							Game.instance.gameMachine.TransitionTo<StateTavern>();
						return false;
					}
				break;

            }

            // CanStartTutorial is consulted only after the area check, so its conditions are read
            // in the required layout.
            if (!CanStartTutorial())
                return false;

            // We need to hide gameplay elements from the beginning,
            // if we want to prevent some popping in weird behaviour.
            if (_tutorial.intro.Count > 0 && !setSequencePlayingOnce)
            {
                _tutorial.sequencePlaying = true;
                setSequencePlayingOnce = true;
            }

            // Elapsed time is wall-clock seconds since the clone. Example: timeToStart 2.0 with
            // 1.5 s elapsed gives false, unless firstTutorialOfSession, which plays at once.
            bool canStart = (System.DateTime.Now - _startTime).TotalSeconds > _tutorial.timeToStart || firstTutorialOfSession;
            if (canStart)
            {
                // Without data the tutorial plays with flag 0, so its Finish neither records
                // completion nor destroys the object.
                if (data != null)
                {
                    _tutorial.Play(data.index, data.hideObjectivesPanel);
                }
                else
                {
                    _tutorial.Play(0, false);
                }

                // Runs only after Play, so subclass switches are set only once the tutorial is
                // actually shown.
                OnStartTutorial();
                return true;
            }
            return false;
        }

        /// <summary>
        /// AlreadyCompleted is checked on every call, so a step the player completes outside the
        /// tutorial also ends it and triggers OnFinishTutorial.
        /// </summary>
        public override bool TutorialFinished()
        {
            if (_alreadyCompleted)
                return true;

	        // Sampled before the branch below may call Finish, so the data-less destroy only
	        // follows a finish that had already happened; the return re-reads IsFinished to
	        // include a finish made in this call.
	        bool finished = _tutorial.IsFinished;

            if (AlreadyCompleted())
            {
                _alreadyCompleted = true;
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                OnFinishTutorial();
            }
            else if (finished)
            {
                OnFinishTutorial();
            }

            // With no data the flag was 0, so Finish left the GameObject alive; it is destroyed
            // here instead.
            if (finished && data == null)
                Game.instance.DestroyObject(_tutorial.gameObject);

            return _tutorial.IsFinished;
        }

        /// <summary>
        /// Subclass hook called right after Tutorial.Play.
        /// </summary>
        protected virtual void OnStartTutorial()
        {
        }

        /// <summary>
        /// Subclass hook called whenever TutorialFinished sees completion, including an
        /// AlreadyCompleted skip.
        /// </summary>
        protected virtual void OnFinishTutorial()
        {
        }

        /// <summary>
        /// Returning true skips the tutorial in both StartTutorial and TutorialFinished.
        /// </summary>
        protected virtual bool AlreadyCompleted()
        {
            return false;
        }

        /// <summary>
        /// Last gate before the delay and Play; false keeps StartTutorial returning false.
        /// </summary>
        protected virtual bool CanStartTutorial()
        {
            return true;
        }
    }

    // ==== Bellanor Tutorials ========================================

    //==================================================================

    public class crafting_knife : TimeDelayTutorial
    {
        public crafting_knife()
        {
            _tutorialName = "TutorialCraftFirstItem";
        }

        protected override void OnStartTutorial()
        {
            // Lets the player craft while this tutorial runs.
            Game.instance.user.ForceCanCraft = true;
        }
    }

    //==================================================================

    public class collect_knife : TimeDelayTutorial
    {
        public collect_knife()
        {
            _tutorialName = "TutorialCollectKnife";
        }
    }

    //==================================================================

    public class unlock_craftingSlot : TimeDelayTutorial
    {
        public unlock_craftingSlot()
        {
            _tutorialName = "TutorialUnlockCraftSlot";
        }

        protected override void OnStartTutorial()
        {
            // Slot unlocking is enabled only for the tutorial's duration; the finish hook switches
            // it back.
            Game.instance.user.ForceCanUnlockCraftingSlot = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanUnlockCraftingSlot = false;
        }

    }

    //==================================================================

    public class sell_item : TutorialChecker
    {
        /// <summary>
        /// Set by OnAiInShop; until then StartTutorial clones the asset but returns false.
        /// </summary>
        bool _garrethInShop;

        public sell_item()
        {
            // Subscribes to the static arrival event at construction, so an arrival before the
            // first StartTutorial is still recorded.
            VisitorAI.onAiArrivedInShop += OnAiInShop;
        }

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
	        if (!_tutorial)
	        {
	            _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialSellItem");
	            _tutorial.name = "TutorialSellItem";
	        }

            // Once a visitor has arrived, the tutorial plays and the user is limited to clicking
            // the visitor, with crafting blocked until TutorialFinished sees the finish.
            if (_garrethInShop)
            {
                _tutorial.Play(data.index, data.hideObjectivesPanel);
                Game.instance.user.ForceCanClickOnVisitor = true;
                Game.instance.user.ForceCanotCraft = true;
            }

            return _garrethInShop;
        }

        void OnAiInShop()
        {
            // Unsubscribes itself so only the first arrival counts.
            VisitorAI.onAiArrivedInShop -= OnAiInShop;
            _garrethInShop = true;
        }

        public override bool TutorialFinished()
        {
            // Crafting is unblocked as soon as the finish is seen.
            if (_tutorial.IsFinished)
                Game.instance.user.ForceCanotCraft = false;
            return _tutorial.IsFinished;
        }
    }

    //==================================================================

    public class unlock_shortsword : TimeDelayTutorial
    {
        public unlock_shortsword()
        {
            _tutorialName = "TutorialUnlockShortSword";
        }
        protected override bool AlreadyCompleted()
        {
            // Owning a shortsword item counts as already done.
            return Game.instance.user.FindInventoryItemByUid("shortsword") != null;
        }
    }

    //==================================================================

    public class crafting_shortsword : TimeDelayTutorial
    {
        public crafting_shortsword()
        {
            _tutorialName = "TutorialCraftShortSword";
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceSelectItem = "shortsword";
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceSelectItem = null;
        }

        protected override bool CanStartTutorial()
        {
            // Waits until the first crafting slot holds no item, that is, its Uid value is null.
            return Game.instance.user.Slots[0].Uid.value == null;
        }

    }

    //==================================================================

    public class collect_shortsword : TimeDelayTutorial
    {
        public collect_shortsword()
        {
            _tutorialName = "TutorialCollectShortSword";
        }
        protected override bool CanStartTutorial()
        {
            Slot slot = Game.instance.user.FindSlotByIndex(0);
            // Starts only when slot 0 holds a shortsword marked done; a missing slot also gives
            // false.
            if (slot != null && slot.Uid == "shortsword" && slot.Done == true)
            {
                return true;
            }
            return false;
        }
    }

    //==================================================================

    public class collect_resource : TimeDelayTutorial
    {
        /// <summary>
        /// _iron and _ironBin are resolved in OnStartTutorial; _collected is what TutorialFinished
        /// reports, so completion comes from stored iron rising, not from the tutorial's own state.
        /// </summary>
        Resource _iron;

        bool _collected;

        GameModule _ironBin;

        public collect_resource()
        {
            _tutorialName = "TutorialCollectResource";
        }

        protected override void OnStartTutorial()
        {
            // Requires the workshop layout and an iron resource with at least one bin, since
            // Bins[0] is looked up as a module in the shop view.
            ViewShop viewShop = Game.instance.views.GetLayout<LayoutWorkshop>().ViewShop; 

            _iron = Game.instance.user.FindResourceByUid("iron");
            _iron.Stored.onChange += IronStoredOnChange;

            _ironBin = viewShop.FindGameModule(_iron.Bins[0].Id);

            Game.instance.user.ForceCanCollectResource = true;
            _ironBin.ResourceBubble.FadeIn();
        }

        /// <summary>
        /// Finishes on the first change that increases stored iron. Example: 10 to 12 unsubscribes
        /// and finishes; 12 to 10 is ignored. Both values are unboxed as long.
        /// </summary>
        void IronStoredOnChange(object sender, CallbackArg e)
        {
            FieldArg fieldArg = e as FieldArg;
            if (fieldArg != null)
            {
                if ((long)fieldArg.valueNew > (long)fieldArg.valueOld)
                {
                    _iron.Stored.onChange -= IronStoredOnChange;
                    _tutorial.Finish();
                    _collected = true;
                }
            }
        }

        public override bool TutorialFinished()
        {
            return _collected;
        }

        void OnStoreIron()
        {
            _tutorial.Finish();
            _ironBin.ResourceBubble.onStoreResource -= OnStoreIron;
            _collected = true;
        }
    }

    //==================================================================

    public class unlock_worker_slot : TimeDelayTutorial
    {
        public unlock_worker_slot()
        {
            _tutorialName = "TutorialUnlockWorkerSlot";
        }

        protected override void OnStartTutorial()
        {
            // Marks the blacksmith worker as seen and sets its flag locally and on the server
            // before hiring is enabled.
            WorkerData blacksmithData = Game.instance.data.workers["blacksmith"];
            Game.instance.recentUnlockManager.workers.SetSeen(blacksmithData);
            Game.instance.user.Flags.SetFlag(blacksmithData.flag, true);
            Game.instance.ServerSend("command","SetFlag", "flag",blacksmithData.flag, "value",true);

            Game.instance.user.ForceCanHireWorker = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanHireWorker = false;
        }
    }

    //==================================================================

    public class hire_worker : TimeDelayTutorial
    {
        public hire_worker()
        {
            _tutorialName = "TutorialHireWorker";
        }

        /// <summary>
        /// Having a carpenter employee counts as done; the result is latched in _alreadyCompleted,
        /// so once true it stays true.
        /// </summary>
        protected override bool AlreadyCompleted()
        {
            foreach(Employee employee in Game.instance.user.Employees)
            {
                if (employee.Uid == "carpenter")
                {
                    _alreadyCompleted = true;
                    break;
                }
            }
            return _alreadyCompleted;
        }

        protected override void OnFinishTutorial()
        {
            // Removes the windows of the fullscreen stack when the tutorial finishes.
            WindowManager.instance.stacksManager.fullscreenStack.RemoveAllWindow(0);
        }
    }
	
    //==================================================================

    public class purchase_workstation : TimeDelayTutorial
    {
        public purchase_workstation()
        {
            _tutorialName = "TutorialBuyWorkstation";
        }
        
        protected override void OnStartTutorial()
        {
            // Restricts buying to the woodworking module at a forced position with free gems.
            Game.instance.user.ForceCanBuyModules = true;
            Game.instance.user.ForceModulePosition = true;
            Game.instance.user.ForcedModuleToBuy = "woodworking";
            Game.instance.user.ForceModuleFreeGems = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanBuyModules = false;
            Game.instance.user.ForcedModuleToBuy = null;
            Game.instance.user.ForceModuleFreeGems = false;
        }
    }

    //==================================================================

    public class purchase_bin : TimeDelayTutorial
    {
        public purchase_bin()
        {
            _tutorialName = "TutorialBuyWoodBin";
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanBuyModules = true;
            Game.instance.user.ForceModulePosition = true;
            Game.instance.user.ForceModuleFlip = false;
            // Fixes the wood bin purchase at grid position (27, 25), unflipped.
            Game.instance.user.ForcedModulePosition = new Vector2i(27, 25);
            Game.instance.user.ForcedModuleToBuy = "wood";
            Game.instance.user.ForceModuleFreeGems = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanBuyModules = false;
            Game.instance.user.ForcedModuleToBuy = null;
            Game.instance.user.ForceModuleFreeGems = false;
        }
    }

    //==================================================================

    public class crafting_walkingstick : TimeDelayTutorial
    {
        public crafting_walkingstick()
        {
            _tutorialName = "TutorialCraftWalkingstick";
        }
        
        protected override bool CanStartTutorial()
        {
            // Like crafting_shortsword, waits for an empty first slot before forcing the
            // walkingstick selection.
            return Game.instance.user.Slots[0].Uid.value == null;
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceSelectItem = "walkingstick";
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceSelectItem = null;
        }

    }

	//==================================================================

	public class player_level_2 : TimeDelayTutorial
	{
		public player_level_2()
		{
			_tutorialName = "TutorialPlayerLevel2";
		}
	}

    //==================================================================

    public class shop_expansion : TimeDelayTutorial
    {
        public shop_expansion()
        {
            _tutorialName = "TutorialShopExpansion";
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanUpgradeShop = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanUpgradeShop = false;
        }
    }

    //==================================================================

    public class upgrade_inventory : TimeDelayTutorial
    {
        public upgrade_inventory()
        {
            _tutorialName = "TutorialBuyWardrobe";
        }

        protected override void OnStartTutorial()
        {
            // Forces the wardrobe at the same fixed position as the wood bin, at no gem cost.
            Game.instance.user.ForceModulePosition = true;
            Game.instance.user.ForceModuleFreeGems = true;
            Game.instance.user.ForcedModulePosition = new Vector2i(27, 25);
            Game.instance.user.ForcedModuleToBuy = "wardrobe";
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanBuyModules = false;
            Game.instance.user.ForceModuleFreeGems = false;
            Game.instance.user.ForcedModuleToBuy = null;
        }
    }



    public class name_player : TimeDelayTutorial
    {
        public name_player()
        {
            _tutorialName = "TutorialNamePlayer";
        }

        protected override bool CanStartTutorial()
        {
            // Waits until no window layer is open, since this tutorial opens its own popup.
            return WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;
        }

        /// <summary>
        /// Kept so NamePlayer can clear or close the popup when the server answers.
        /// </summary>
        private AlertPopupControl _popup;
		protected override void OnStartTutorial()
		{
            // add a callback
            Game.instance.serverEventDispatcher.AddListener<PlayerNameEvent>(NamePlayer);

            // create popup
            _popup = PopupUtils.TextInputPopupShow(
                Game.instance.text.GetText("ask_name_title"), 
                Game.instance.text.GetText("ask_name_prompt"), 
                string.Empty,
                Game.instance.text.GetText("ask_name_3char"),
                Game.instance.text.GetText("ok"),
                Game.instance.IsAsianLanguage() ? 10 : 20
            );


            // The popup stays open after OK; NamePlayer closes it on a successful rename or clears
            // it for another attempt.
            _popup.config.closeOnAction = false;

            // Revalidates on every edit: the trimmed name must pass the profanity check and have 3
            // to 20 characters, or 3 to 10 when IsAsianLanguage(v) holds. Example: "  Bo  " trims
            // to 2 characters, so OK stays disabled and the rules text shows.
            _popup.inputField.onValueChanged.AddListener(value =>
            {
                string v = value.Trim();

                //check for profanity filter
                if (!Utils.ContainsProfanityWord(v))
                {
                    bool isValid = v.Length >= 3 && !(v.Length > (Game.instance.IsAsianLanguage(v) ? 10 : 20));
                    _popup.positiveButton.interactable = isValid;
                    _popup.inputRules.gameObject.SetActive(!isValid);
                }
                else
                {
                    _popup.positiveButton.interactable = false;
                    _popup.inputRules.gameObject.SetActive(true);

                    // Every edit that leaves the name profane pushes this error again.
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_profanity"), InfoPanel.MessageType.Error);
                }
            });

            
            // OK starts disabled because the field starts empty, which fails the 3-character
            // minimum.
            _popup.positiveButton.interactable = false;
            _popup.inputRules.gameObject.SetActive(true);
            _popup.positiveButton.onClick.AddListener(() =>
            {
                // Only sends the rename command; the result arrives through the PlayerNameEvent
                // listener added above.
                Game.instance.ServerSend("command", "RenamePlayer", "name", _popup.inputField.text.Trim());
            });
        }

        /// <summary>
        /// On failure the field is cleared and OK disabled so a new name must be typed; on success
        /// the fullscreen popup is removed and the tutorial finished, which records its flag.
        /// </summary>
        void NamePlayer(object sender, NetworkEventDispatcher.EventArgs e)
        {
            PlayerNameEvent playerNameEvent = e.evt as PlayerNameEvent;

            if (!playerNameEvent.isSuccess)
            {
                _popup.inputField.text = string.Empty;
                _popup.positiveButton.interactable = false;
            }
            else
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                _tutorial.Finish();               
            }
        }
        
        protected override bool AlreadyCompleted()
        {
            // Any non-empty player name counts as done.
            return !string.IsNullOrEmpty(Game.instance.user.PlayerName);
        }
    }

    /// <summary>
    /// Waits for a city name instead of a timer and reopens the city finder popup until one is set.
    /// </summary>
    public class name_city : TutorialChecker
    {
        bool _alreadyCompleted;
        CityFinderControl _popup;

        public name_city()
        {
        }

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // already have a city
            _alreadyCompleted = !string.IsNullOrEmpty(Game.instance.user.City.name) && Game.instance.user.City.name != " ";
            // A name that is neither empty nor a single space counts as done; the asset is still
            // cloned so SetFlag and Finish can record the flag.
            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            // Requires the join_city tutorial's flag, the city state with no transition or window
            // layer, and an empty city name. A single-space name fails both this check and the one
            // above, so the checker keeps waiting.
            TutorialData tutorialData = Game.instance.data.tutorials["join_city"];
            bool canStart = !Game.instance.views.IsInTransition()
                && !Game.instance.user.IsTransitionningToCity
                && string.IsNullOrEmpty(Game.instance.user.City.name)
                && Game.instance.gameMachine.InIn<StateCity>()
                && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None
                && Game.instance.user.Tutorials.HasFlag(tutorialData.index);

            if (canStart)
            {
                // Only the first clone subscribes to name changes and opens the popup; later
                // successful checks just call Play again.
                if (!_tutorial)
                {
                    CreateTuto();
                    StartTuto();
                }

                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return canStart;
        }

        public override bool TutorialFinished()
        {
            if (_alreadyCompleted)
                return true;

            bool finished = _tutorial.IsFinished;
            if (finished)
            {
                // On finish, sends a mayor vote for the player's own id and a minimum city level
                // of 1.
                Game.instance.ServerSend("command", "VoteForMayor", "memberId", Game.instance.user.Id);
                Game.instance.ServerSend("command", "SetCityMinLevel", "minLevel", 1);
            }
            else if (!Game.instance.views.IsInTransition() 
                && Game.instance.gameMachine.InIn<StateCity>()
                && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None)
            {
                // An unfinished tutorial in the city with no window open means the popup is gone,
                // so it is reopened and the intro marked unplayed to show it again.
                OpenCityFinderPopup();
                _tutorial.ResetIntroSequence();
            }

            return finished;
        }

        void CreateTuto()
        {
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialNameCity");
                _tutorial.name = "TutorialNameCity";
            }
        }

        void StartTuto()
        {
            Game.instance.user.City.name.onChange += OnNameCityEvent;
           
            OpenCityFinderPopup();
        }

        private void OpenCityFinderPopup()
        {
            // Each call clones a new popup; tutorial mode depends on whether the user's local join
            // time has already passed.
            _popup = Control.Clone(WindowManager.instance.PopupsControls.cityFinderPrefab);
            _popup.SwitchToCreateCityTab();
            _popup.SetTutorialMode(Game.instance.user.canJoinCityLocalAt <= System.DateTime.Now);
            // Both handlers are removed in OnPopupDestroyed, so reopened popups do not keep
            // calling into this checker.
            _popup.onTryToExit += OnTryToExitPopup;
            _popup.onDestroy += OnPopupDestroyed;
            WindowManager.instance.SetFullScreenWindow(_popup);
        }

        void OnPopupDestroyed()
        {
            _popup.onDestroy -= OnPopupDestroyed;
            _popup.onTryToExit -= OnTryToExitPopup;
        }

        void OnTryToExitPopup()
        {
            _tutorial.ResetIntroSequence();
            _popup.SwitchToCreateCityTab();
        }

        void OnNameCityEvent(object sender, CallbackArg e)
        {
            // Runs on every name change; only a real name, not empty and not a single space,
            // unsubscribes, closes the popup and finishes.
            if (Game.instance.user.City.name != " " && !string.IsNullOrEmpty(Game.instance.user.City.name))
            {
                Game.instance.user.City.name.onChange -= OnNameCityEvent;
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                _tutorial.Finish();
            }
        }
    }
}
