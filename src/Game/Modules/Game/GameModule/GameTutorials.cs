/*
 * Defines the game's tutorial steps as small classes. Each one answers, through overrides of
 * TutorialChecker or TimeDelayTutorial, whether its step may start and whether it is done.
 * TimeDelayTutorial subclasses mostly set a prefab name and an optional forced area, then hook
 * AlreadyCompleted, CanStartTutorial, OnStartTutorial and OnFinishTutorial. Direct TutorialChecker
 * subclasses implement StartTutorial and TutorialFinished themselves: they clone a Tutorial prefab
 * the first time they activate and call Play on every activating call. Steps depend on each other
 * through the user's tutorial flags, where a later step tests HasFlag on an earlier step's index.
 * They also share switches on Game.instance.user (ForceSelectHero, ForceCanotGoInTavern, FreeChest
 * and others), which one step sets on start and the same or a later step clears.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Prime31;

namespace Bellanor
{
    /// <summary>
    /// Story-quest step. It waits until a hero with an available quest stands idle in the tavern,
    /// and only after the equip_hero step is flagged. It closes itself at once if any customer
    /// already has a story value above zero.
    /// </summary>
    public class story_quest : TutorialChecker
    {
        /// <summary>
        /// Set on the first StartTutorial call when some customer's Story is above zero.
        /// TutorialFinished reports done straight from it.
        /// </summary>
        bool _alreadyCompleted;
        /// <summary>
        /// First customer found with non-null availableQuestData. It is kept once found, so later
        /// roster changes do not replace it.
        /// </summary>
        Customer _heroForTuto;
        /// <summary>
        /// Set once the roster listener is attached, so the setup block runs only once.
        /// TutorialFinished also uses it to decide whether to detach the listener.
        /// </summary>
        bool _registered;

        /// <summary>
        /// Returns true when the step was activated, or was closed as already completed, on this
        /// call. It returns false when conditions are not met yet, which leaves the step pending
        /// for a later call.
        /// </summary>
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            if (!_registered)
            {
                // Any customer with a positive Story counts as proof the step was done before, for
                // example after a reinstall or on an account that already played.
                _alreadyCompleted = Game.instance.user.Customers.Count(x => (long)x.Story > 0) > 0;

                if (_alreadyCompleted)
                {
                    CreateTuto();
                    // The flag is set before Finish so the step is recorded as done even though it
                    // never played. CreateTuto runs first because both calls need the cloned
                    // Tutorial.
                    _tutorial.SetFlag(data.index);
                    _tutorial.Finish();
                    return true;
                }

                // Rescans whenever the customer collection reports a child change, until a hero is
                // found. The direct call right after covers heroes that already exist at
                // registration.
                Game.instance.user.Customers.onChildChange += CheckHero;
                CheckHero(null, null);
                _registered = true;
            }

            // Reads the equip_hero entry only for its index. This step waits until that tutorial's
            // flag is set.
            TutorialData tuto = Game.instance.data.tutorials["equip_hero"];
            LayoutTavern layout = Game.instance.views.GetLayout<LayoutTavern>();
            ViewTavern tavern = layout != null ? layout.Tavern : null;
            // Needs both a chosen hero and a live tavern view. The hero must be in the tavern and
            // idle, checked by uid, so the tutorial can point at it.
            bool heroPresent = _heroForTuto != null && tavern != null && tavern.IsHeroInTavernAndIdle((string)_heroForTuto.Uid);

            // Every condition must hold on the same call: no view transition, the game machine in
            // StateTavern, no window layer open, equip_hero already flagged, and the hero present.
            bool activate = !Game.instance.views.IsInTransition() && Game.instance.gameMachine.InIn<StateTavern>() && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None && Game.instance.user.Tutorials.HasFlag(tuto.index) && heroPresent;

            if (activate)
            {
                if (!_tutorial)
                {
                    CreateTuto();
                }
                // Play is called on every activating call, not only when the prefab is first
                // cloned.
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return activate;
        }

        /// <summary>
        /// Event handler with the roster-change signature. It is also called directly with nulls,
        /// and it ignores both arguments.
        /// </summary>
        void CheckHero(object sender, CallbackArg e)
        {
            if (_heroForTuto != null)
            {
                return;
            }

            foreach (Customer customer in Game.instance.user.Customers)
            {
                if (customer.availableQuestData != null)
                {
                    _heroForTuto = customer;
                    break;
                }
            }
        }

        /// <summary>
        /// Done when the step was pre-completed or the played tutorial reports IsFinished. On done,
        /// the roster listener is removed, but only if it was attached; the pre-completed path
        /// never attaches it.
        /// </summary>
        public override bool TutorialFinished()
        {
            bool result = _alreadyCompleted;
            result |= _tutorial.IsFinished;

            if (result && _registered)
            {
                Game.instance.user.Customers.onChildChange -= CheckHero;
            }

            return result;
        }

        /// <summary>
        /// Clones the TutorialStoryQuest prefab once. The hero name is filled in only if a hero is
        /// already known at clone time.
        /// </summary>
        void CreateTuto()
        {
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStoryQuest");
                _tutorial.gameObject.name = "TutorialStoryQuest";
                // Intro entries 0 and 2 get their localized text formatted with the hero's name.
                // On the pre-completed path CheckHero has not run yet, so _heroForTuto is still
                // null and the default text stays.
                if (_heroForTuto != null)
                {
                    _tutorial.intro[0].SetCustomText(string.Format(Game.instance.text.GetText(_tutorial.intro[0].eventName), _heroForTuto.data.name));
                    _tutorial.intro[2].SetCustomText(string.Format(Game.instance.text.GetText(_tutorial.intro[2].eventName), _heroForTuto.data.name));
                }
            }
        }
    }

    /// <summary>
    /// Relies entirely on TimeDelayTutorial behaviour. It only names the prefab to clone.
    /// </summary>
    public class unlock_crowstick : TimeDelayTutorial 
    {
        public unlock_crowstick()
        {
            _tutorialName = "TutorialUnlockCrowstick";
        }
    }

    /// <summary>
    /// Tavern-entry step. It forces the tavern to be reachable and finishes as soon as a tavern
    /// layout is created.
    /// </summary>
    public class go_in_inn : TimeDelayTutorial
    {
        public go_in_inn()
        {
            _tutorialName = "TutorialGoInInn";
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanGoInTavern = true;
            // Raises TutorialInvest by one and lowers it by one. The final value is unchanged, so
            // any effect comes from the two assignments through .value, not from the number
            // itself.
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest + 1;
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest - 1;
            // The handler removes itself on the first tavern layout, so it fires at most once per
            // start.
            Game.instance.views.onLayoutCreated += OnLayoutChanged;
        }

        /// <summary>
        /// Finishes the tutorial as soon as the player reaches a tavern layout, whichever way they
        /// got there.
        /// </summary>
        void OnLayoutChanged(object sender, ViewManager.LayoutEvent e)
        {
            if (e.layout is LayoutTavern)
            {
                Game.instance.views.onLayoutCreated -= OnLayoutChanged;
                // Guards against a tutorial that was never cloned or already finished, so Finish
                // is not called twice.
                if (_tutorial != null && !_tutorial.IsFinished)
                {
                    _tutorial.Finish();
                }
            }
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceCanGoInTavern = false;
        }
    }

    public class start_quest : TimeDelayTutorial
    {
        public start_quest()
        {
            _tutorialName = "TutorialStartQuest";
            // Pins this step to the inn area, as speedup_quest and finish_quest do.
            _forceTutorialArea = ForceTutorialArea.ForceInn;
        }

        protected override void OnStartTutorial()
        {
            // Goal 3 is re-pointed at the shinygem reward entry to match the forced reward below.
            _tutorial.goals[3].eventName = "Rewardshinygem";
            // These forced choices make the quest screen preselect the reward "shinygem" and the
            // hero "theor". OnFinishTutorial resets both to null.
            Game.instance.user.ForceSelectQuestReward = "shinygem";
            Game.instance.user.ForceSelectHero = "theor";
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceSelectQuestReward = null;
            Game.instance.user.ForceSelectHero = null;
        }
    }

    public class speedup_quest : TimeDelayTutorial
    {
        public speedup_quest()
        {
            _tutorialName = "TutorialSpeedupQuest";
            _forceTutorialArea = ForceTutorialArea.ForceInn;
        }

        protected override bool AlreadyCompleted()
        {
            // Done when the first quest slot holds a quest whose local completion time is already
            // past. The expression reads index 0 unchecked, so the user's quest list must not be
            // empty when this runs.
            return Game.instance.user.Quests[0].Uid.value != null && (System.DateTime)Game.instance.user.Quests[0].LocalCompleteAt < System.DateTime.Now;
        }

        protected override void OnStartTutorial()
        {
            // Speed-ups are free only while this step runs, and OnFinishTutorial turns them off
            // again.
            Game.instance.user.FreeSpeedUp = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.FreeSpeedUp = false;
        }
    }

    public class finish_quest : TimeDelayTutorial
    {
        public finish_quest()
        {
            _tutorialName = "TutorialFinishQuest";
            _forceTutorialArea = ForceTutorialArea.ForceInn;
            // Quest completion is blocked from the moment this checker is constructed, before the
            // step has started.
            Game.instance.user.CanCompleteQuest = false;
        }

        protected override bool AlreadyCompleted()
        {
            // Used only for its side effect: quest completion is unblocked once the intro has
            // played. It always returns false, so this check never marks the step done.
            Game.instance.user.CanCompleteQuest = _tutorial.HasPlayedIntro();
            return false;
        }

        protected override void OnFinishTutorial()
        {
            // Grants a free chest for the open_chest step that follows. open_chest sets it again
            // on start and clears it on finish.
            Game.instance.user.FreeChest = true;
        }
    }

    public class open_chest : TimeDelayTutorial
    {
        public open_chest()
        {
            _tutorialName = "TutorialOpenChest";
            _forceTutorialArea = ForceTutorialArea.ForceInn;
        }

        protected override bool AlreadyCompleted()
        {
            // Done when an inventory item with uid "ironcap" exists and its Q3 count is above
            // zero.
            var item = Game.instance.user.Inventory.FirstOrDefault(x => x.Uid == "ironcap");
            if (item != null && (long)item.Q3 > 0)
            {
                return true;
            }
            return false;
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.FreeChest = true;
            // Makes the chests button on the navigation control clickable while the step runs.
            Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().chests.interactable = true;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.FreeChest = false;
            // Hero viewing stays unlocked after this step. equip_hero sets the same switch again
            // on start.
            Game.instance.user.ForceCanViewHeroes = true;
        }
    }

    public class equip_hero : TimeDelayTutorial
    {
        public equip_hero()
        {
            _tutorialName = "TutorialEquipHero";
            _forceTutorialArea = ForceTutorialArea.ForceChest;
        }

        /// <summary>
        /// Starts only while the current layout is the tavern.
        /// </summary>
        protected override bool CanStartTutorial()
        {
            ViewLayout state = Game.instance.views.layout;
            return state is LayoutTavern;
        }

        protected override void OnStartTutorial()
        {
            Game.instance.user.ForceCanViewHeroes = true;
            Game.instance.user.ForceSelectHero = "theor";
            Game.instance.user.ForceSelectItem = "ironcap";
            // Refreshes the navigation control so the switches set above take effect in the
            // visible buttons.
            Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().UpdateVisibility();
        }

        protected override void OnFinishTutorial()
        {
            // ForceCanViewHeroes is left on; only the forced hero and item selections are cleared.
            Game.instance.user.ForceSelectHero = null;
            Game.instance.user.ForceSelectItem = null;
        }
    }

    public class repair_townhall : TimeDelayTutorial
    {
        public repair_townhall()
        {
            _tutorialName = "TutorialRepairTownhall";
        }

        protected override bool AlreadyCompleted()
        {
            // Done once TutorialInvest reaches cityUnlockInvestTotal from the game constants.
            // finish_repair uses the identical test.
            return Game.instance.user.TutorialInvest >= Game.instance.data.Constants.cityUnlockInvestTotal;
        }
    }

    public class finish_repair : TimeDelayTutorial
    {
        public finish_repair()
        {
            _tutorialName = "TutorialFinishRepair";
        }

        protected override bool AlreadyCompleted()
        {
            return Game.instance.user.TutorialInvest >= Game.instance.data.Constants.cityUnlockInvestTotal;
        }

    }

    public class claim_gems : TimeDelayTutorial
    {
        public claim_gems()
        {
            _tutorialName = "TutorialClaimGems";
        }

        protected override void OnStartTutorial()
        {
            // Shows the tutorial gem package only while this step runs.
            Game.instance.user.ShowTutorialGemPackage = true;
        }

        protected override bool AlreadyCompleted()
        {
            // Skipped once go_in_city is flagged, so a player already past the city entry step
            // never sees it.
            TutorialData tuto = Game.instance.data.tutorials["go_in_city"];
            return Game.instance.user.Tutorials.HasFlag(tuto.index);
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ShowTutorialGemPackage = false;
        }
    }

    public class go_in_city : TimeDelayTutorial
    {
        public go_in_city()
        {
            _tutorialName = "TutorialGoInCity";
            // City entry is blocked as soon as this checker is constructed. AlreadyCompleted lifts
            // the block once the intro has finished playing.
            Game.instance.user.ForceCanotGoInCity = true;
        }

        protected override void OnStartTutorial()
        {
            // Blocks going back to the tavern. invest_city's OnFinishTutorial clears this again.
            Game.instance.user.ForceCanotGoInTavern = true;
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest + 1;
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest - 1;
        }

        protected override bool AlreadyCompleted()
        {
            // Used only for its side effect: once the intro has played and no sequence is running,
            // the city block is lifted and TutorialInvest is written up and back down. It always
            // returns false.
            if (_tutorial.HasPlayedIntro() && !_tutorial.sequencePlaying)
            {
                Game.instance.user.ForceCanotGoInCity = false;
                Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest + 1;
                Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest - 1;
            }

            return false;
        }
    }

    public class invest_city : TimeDelayTutorial
    {
        public invest_city()
        {
            _tutorialName = "TutorialCityInvest";
        }

        protected override void OnStartTutorial()
        {
            // Restricts building clicks to "ironmine" and keeps the player out of the tavern until
            // the first investment.
            Game.instance.user.ForceBuildingClick = "ironmine";
            Game.instance.user.ForceCanotGoInTavern = true;
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest + 1;
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest - 1;
        }

        protected override bool CanStartTutorial()
        {
            // Waits while a transition to the city is in progress, unless the city layout is
            // already showing.
            return !Game.instance.user.IsTransitionningToCity || Game.instance.views.IsInLayout<LayoutCity>();
        }

        protected override bool AlreadyCompleted()
        {
            // Done after any positive total investment in the city.
            return Game.instance.user.City.totalInvestments > 0;
        }

        protected override void OnFinishTutorial()
        {
            // Releases the tavern block set here and in go_in_city, then clears the forced
            // building.
            Game.instance.user.ForceCanotGoInTavern = false;
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest + 1;
            Game.instance.user.TutorialInvest.value = Game.instance.user.TutorialInvest - 1;
            Game.instance.user.ForceBuildingClick = null;
        }

    }

    public class upgrade_bin : TimeDelayTutorial
    {
        public upgrade_bin()
        {
            _tutorialName = "TutorialUpgradeBin";
            _forceTutorialArea = ForceTutorialArea.ForceWorkshop;
        }

        protected override bool AlreadyCompleted()
        {
            // Every completion check re-forces the upgradable module to "wood01".
            Game.instance.user.ForceCanUpgradeModule = "wood01";
            // Done when any module of family "wood" is above level 1.
            return Game.instance.user.Modules.FirstOrDefault(x => (string)x.Family == "wood" && (long)x.Level > 1) != null;
        }

        protected override void OnFinishTutorial()
        {
            // Resets to string.Empty rather than null, unlike the other forced switches in this
            // file.
            Game.instance.user.ForceCanUpgradeModule = string.Empty;
        }
    }

    public class unlock_temple : TimeDelayTutorial
    {
        public unlock_temple()
        {
            _tutorialName = "TutorialUnlockTemple";
        }

        protected override bool AlreadyCompleted()
        {
            ImprovementData town = Game.instance.user.City.GetImprovementData("townhall");
            // A missing townhall counts as not done. The threshold is level 3;
            // unlock_training_hall uses 6 and unlock_druid uses 7.
            return town != null && town.level >= 3;
        }
    }

    public class unlock_clovis : TimeDelayTutorial
    {
        public unlock_clovis()
        {
            _tutorialName = "TutorialUnlockClovis";
        }

        protected override bool AlreadyCompleted()
        {
            ImprovementData temple = Game.instance.user.City.GetImprovementData("temple");
            // Done at temple level 2 or higher. A missing temple counts as not done.
            return temple != null && temple.level >= 2;
        }
    }

    public class recruit_hero : TimeDelayTutorial
    {
        Customer _hero;
        /// <summary>
        /// Computed once in the constructor by scanning every customer for isLocked. Heroes
        /// unlocked later in the session do not change it.
        /// </summary>
        bool _hasAllHeroes;

        public recruit_hero()
        {
            _tutorialName = "TutorialRecruitHero";
            _hasAllHeroes = true;

            foreach (Customer customer in Game.instance.user.Customers)
            {
                if (customer.isLocked)
                {
                    _hasAllHeroes = false;
                }
            }
        }

        protected override bool CanStartTutorial()
        {
            // Stores the first recruitable customer so OnStartTutorial can use its data. The step
            // waits while none exists or while something is currently selected.
            _hero = Game.instance.user.FirstRecruitableCustomer();
            return _hero != null && !GameModule.hasCurrentSelected;
        }

        protected override bool AlreadyCompleted()
        {
            return _hasAllHeroes;
        }

        protected override void OnStartTutorial()
        {
            // Goal 2 is re-pointed at the chosen hero's miniAsset, and the first intro line is
            // formatted with its name.
            _tutorial.goals[2].eventName = _hero.data.miniAsset;
            _tutorial.intro[0].SetCustomText(string.Format(Game.instance.text.GetText("tutorial_recruit_hero_intro"), _hero.data.name));
        }
    }

    public class unlock_forbidden_meadow : TimeDelayTutorial
    {
        public unlock_forbidden_meadow()
        {
            _tutorialName = "TutorialUnlockForbiddenMeadow";
        }

        protected override bool AlreadyCompleted()
        {
            ImprovementData tavern = Game.instance.user.City.GetImprovementData("tavern");
            // Done at tavern level 2 or higher. A missing tavern counts as not done.
            return tavern != null && tavern.level >= 2;
        }
    }

    public class unlock_training_hall : TimeDelayTutorial
    {
        public unlock_training_hall()
        {
            _tutorialName = "TutorialUnlockTrainingHall";
        }

        protected override bool AlreadyCompleted()
        {
            ImprovementData town = Game.instance.user.City.GetImprovementData("townhall");
            return town != null && town.level >= 6;
        }
    }

    public class go_in_trade : TutorialChecker
    {
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Activates whenever the user's level reaches the level stored in this tutorial's own
            // data entry.
            bool activate = (long)Game.instance.user.Level >= Game.instance.data.tutorials["go_in_trade"].level;

            if (activate)
            {
                if (!_tutorial)
                {
                    _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialGoInTrade");
                    _tutorial.gameObject.name = "TutorialGoInTrade";
                    // Trade access is unlocked, and the navigation refreshed, only when the prefab
                    // is first cloned, not on every replay.
                    Game.instance.user.ForceCanGoInTrade = true;
                    Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().UpdateVisibility();
                }
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return activate;
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }

    public class equip_from_trade : TimeDelayTutorial
    {
        /// <summary>
        /// The go_in_trade tutorial data. Its flag gates this step.
        /// </summary>
        TutorialData tradeTuto;
        /// <summary>
        /// Cached flag state. Once true it stays true, so the flag lookup is skipped afterwards.
        /// </summary>
        bool hasDoneTradeTuto;
        /// <summary>
        /// Position of the first empty equipment slot, in the order the equipment dictionary
        /// enumerates it. It is -1 when all slots are filled.
        /// </summary>
        int equipmentIndex = -1;
        Customer theor;

        public equip_from_trade()
        {
            _tutorialName = "TutorialEquipFromTrade";
            theor = Game.instance.user.FindCustomerByUid("theor");
            tradeTuto = Game.instance.data.tutorials["go_in_trade"];
            hasDoneTradeTuto = Game.instance.user.Tutorials.HasFlag(tradeTuto.index);
        }

        protected override bool CanStartTutorial()
        {
            if (hasDoneTradeTuto || Game.instance.user.Tutorials.HasFlag(tradeTuto.index))
            {
                hasDoneTradeTuto = true;
                equipmentIndex = -1;
                int index = 0;
                // Example: if the first two pairs hold items and the third has a null uid,
                // equipmentIndex becomes 2.
                foreach (KeyValuePair<Customer.EquipmentType, CustomerEquipment> pair in theor.equipments)
                {
                    if (pair.Value.uid.value == null)
                    {
                        equipmentIndex = index;
                        break;
                    }
                    index++;
                }

                // Also requires user level 6 or higher and the hero not being on a quest.
                return (long)Game.instance.user.Level >= 6 && equipmentIndex != -1 && !theor.InQuest;
            }

            return false;
        }

        protected override void OnStartTutorial()
        {
            // Builds the control name the goal points at. With equipmentIndex 2 this gives
            // "DetailHeroEquipmentControl2".
            string path = "DetailHeroEquipmentControl" + equipmentIndex;
            Game.instance.user.ForceFocusHero = "theor";
            _tutorial.goals[2].eventName = path;
        }

        protected override void OnFinishTutorial()
        {
            Game.instance.user.ForceFocusHero = null;
        }
    }

    public class theor_level_2 : TimeDelayTutorial
    {
        Customer theor;

        public theor_level_2()
        {
            _tutorialName = "TutorialTheorLevel2";
            theor = Game.instance.user.FindCustomerByUid("theor");
        }

        protected override bool AlreadyCompleted()
        {
            // Done once the customer with uid "theor", fetched in the constructor, reaches level
            // 2.
            return theor.Level >= 2;
        }
    }

    public class unlock_druid : TimeDelayTutorial
    {
        public unlock_druid()
        {
            _tutorialName = "TutorialUnlockDruid";
        }

        protected override bool AlreadyCompleted()
        {
            ImprovementData town = Game.instance.user.City.GetImprovementData("townhall");
            // Done at townhall level 7 or higher. A missing townhall counts as not done.
            return town != null && town.level >= 7;
        }
    }

    public class unlock_third_worker_slot : TimeDelayTutorial
    {
        public unlock_third_worker_slot()
        {
            _tutorialName = "TutorialUnlockThirdWorkerSlot";
        }

        protected override bool AlreadyCompleted()
        {
            // index is 1-based, so positions 3 and up are the third slot onward. For example, with
            // employees [unlocked, unlocked, locked, unlocked], the fourth passes and the result
            // is true.
            int index = 0;
            foreach (Employee employee in Game.instance.user.Employees)
            {
                index++;
                if (!employee.Locked && index >= 3)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class hire_third_worker : TimeDelayTutorial
    {
        public hire_third_worker()
        {
            _tutorialName = "TutorialHireThirdWorker";
        }

        protected override bool AlreadyCompleted()
        {
            int index = 0;
            foreach (Employee employee in Game.instance.user.Employees)
            {
                index++;
                // Same scan as unlock_third_worker_slot, but it tests for an assigned Worker
                // instead of an unlocked slot.
                if (employee.Worker != null && index >= 3)
                {
                    return true;
                }
            }

            return false;
        }
    }


    public class dialog_options : TutorialChecker
    {
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            ViewDialog dialog = Game.instance.views.GetView<ViewDialog>();
            // Activates when dialog is allowed and the dialog view exists with its dialogControl.
            // The heroDescriptionContent transform must also have no children.
            bool activate = Game.instance.user.CanDialog() && dialog != null && dialog.dialogControl != null && dialog.dialogControl.heroDescriptionContent.childCount == 0;

            if (activate)
            {
                if (!_tutorial)
                {
                    _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialDialog");
                    _tutorial.gameObject.name = "TutorialDialog";
                }
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return activate;
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }

    public class refuse_customer : TutorialChecker
    {
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Driven entirely by the user's triggerRefuseTutorial flag.
            bool activate = Game.instance.user.triggerRefuseTutorial;
            if (activate)
            {
                if (!_tutorial)
                {
                    _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialRefuseCustomer");
                    _tutorial.gameObject.name = "TutorialRefuseCustomer";
                }
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return activate;
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }

    public class join_city : TutorialChecker
    {
        bool _alreadyCompleted;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Recomputed on every call. A non-empty city name or a user level below 10 closes the
            // step at once. For example, a level 7 user without a city gets the step flagged and
            // finished without playing.
            _alreadyCompleted = !string.IsNullOrEmpty(Game.instance.user.City.name) || Game.instance.user.Level < 10;

            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            TutorialData goInTuto = Game.instance.data.tutorials["go_in_city"];
            TutorialData repairTuto = Game.instance.data.tutorials["upgrade_bin"];

            // Beyond the level check, this needs no transition, no window layer open, and both
            // go_in_city and upgrade_bin flagged.
            bool activate = Game.instance.user.Level >= 4 && !Game.instance.views.IsInTransition() && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None &&
                            Game.instance.user.Tutorials.HasFlag(goInTuto.index) && Game.instance.user.Tutorials.HasFlag(repairTuto.index);

            if (activate)
            {
                Game.instance.user.ForceCanJoinCity = true;
                Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().UpdateVisibility();

                ViewLayout layout = Game.instance.views.layout;
                // If the city is not showing, this requests a transition to StateCity and returns
                // false. A later call, once the city layout is up, plays the tutorial.
                if (!(layout is LayoutCity))
                {
                    Game.instance.gameMachine.TransitionTo<StateCity>();
                    return false;
                }
                CreateTuto();
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return activate;
        }

        public override bool TutorialFinished()
        {
            // The pre-completed case reports done even though _tutorial.IsFinished was never
            // awaited.
            if (_alreadyCompleted)
            {
                return true;
            }
            return _tutorial.IsFinished;
        }

        void CreateTuto()
        {
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialJoinCity");
                _tutorial.gameObject.name = "TutorialJoinCity";
            }
        }
    }

    public class boss_quest : TutorialChecker
    {
        bool _alreadyCompleted;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Any adventure with a positive boss value counts as already done.
            _alreadyCompleted = Game.instance.user.AdventureStatuses.Count(x => (long)x.boss > 0) > 0;

            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            bool canBattleBoss;
            ViewQuest view = Game.instance.views.GetView<ViewQuest>();
            QuestControl questControl = view != null ? view.GetQuestControl() : null;
            AdventureData advantureData = questControl != null ? questControl.adventureData : null;
            // Each step of the chain from the quest view to the adventure status may be null. A
            // null anywhere leaves canBattleBoss false.
            AdventureStatus status = advantureData != null ? Game.instance.user.FindAdventureStatusByUid(advantureData.uid) : null;

            canBattleBoss = status != null && status.canBattleBoss;

            TutorialData tutoQuest = Game.instance.data.tutorials["start_quest"];

            // Also requires start_quest to be flagged and the game machine to be in StateTavern.
            bool activate = !Game.instance.views.IsInTransition() && Game.instance.gameMachine.InIn<StateTavern>() && Game.instance.user.Tutorials.HasFlag(tutoQuest.index) && canBattleBoss;

            if (activate)
            {
                CreateTuto();
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return activate;
        }

        public override bool TutorialFinished()
        {
            if (_alreadyCompleted)
            {
                return true;
            }
            return _tutorial.IsFinished;
        }

        void CreateTuto()
        {
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialBossQuest");
                _tutorial.gameObject.name = "TutorialBossQuest";
            }
        }
    }

    public class push_notifications : TutorialChecker
    {
        bool _completed;
        bool _started;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // isFacebook is true whenever BellanorNative.isAmazon is false, whatever the host.
            bool isFacebook = false;
            if (!BellanorNative.isAmazon)
            {
                isFacebook = true;
            }

            // Outside this gate, StartTutorial returns true and TutorialFinished returns true, so
            // the step resolves immediately without showing anything.
            if ((Bootstrap.insideFacebookCanvas) || isFacebook)
            {
                bool isInWorkshop = Game.instance.views.layout is LayoutWorkshop;
                // The popup is offered only while all four of these settings are off. The callback
                // writes six settings.
                bool setting = Game.instance.user.Settings.craftPushNotifications || Game.instance.user.Settings.questPushNotifications
                    || Game.instance.user.Settings.tradePushNotifications || Game.instance.user.Settings.moduleUpgradePushNotifications;

                bool activate = isInWorkshop && Game.instance.user.Level >= 4 && !setting && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None && !Game.instance.views.IsInTransition();

                // _started keeps the popup to one showing per checker instance, even though
                // activate may stay true on later calls.
                if (activate && !_started)
                {
                    _started = true;
                    // Clones the popup template from the popups controls. The callback below runs
                    // with the player's choice.
                    PushNotificationPopupControl popup = Control.Clone<PushNotificationPopupControl>(WindowManager.instance.PopupsControls.PushNotificationPopupControl, false);
                    popup.Init(Game.instance.text.GetText("enable_notification_title", true, true, false),
                                    Game.instance.text.GetText("enable_notification_description", true, true, false),
                                    Game.instance.text.GetText("yes", true, true, false),
                                    (result) => 
                                    {
                                        // Confirm turns all six notification settings on and
                                        // Cancel turns them all off. Any other result leaves them
                                        // as they are, but still completes the step.
                                        if (result == PushNotificationPopupControl.DialogResult.Confirm)
                                        {
                                            Game.instance.user.Settings.SetSetting<bool>("craft_push_notifications", true);
                                            Game.instance.user.Settings.SetSetting<bool>("quest_push_notifications", true);
                                            Game.instance.user.Settings.SetSetting<bool>("trade_push_notifications", true);
                                            Game.instance.user.Settings.SetSetting<bool>("module_upgrade_push_notifications", true);
                                            Game.instance.user.Settings.SetSetting<bool>("pvp_push_notifications", true);
                                            Game.instance.user.Settings.SetSetting<bool>("daily_push_notifications", true);
                                        }
                                        else if(result == PushNotificationPopupControl.DialogResult.Cancel)
                                        {
                                            Game.instance.user.Settings.SetSetting<bool>("craft_push_notifications", false);
                                            Game.instance.user.Settings.SetSetting<bool>("quest_push_notifications", false);
                                            Game.instance.user.Settings.SetSetting<bool>("trade_push_notifications", false);
                                            Game.instance.user.Settings.SetSetting<bool>("module_upgrade_push_notifications", false);
                                            Game.instance.user.Settings.SetSetting<bool>("pvp_push_notifications", false);
                                            Game.instance.user.Settings.SetSetting<bool>("daily_push_notifications", false);
                                        }
                                        // TutorialFinished polls this flag.
                                        _completed = true;
                                    }
                                );

                    WindowManager.instance.SetPopupWindow(popup, false, false);
                }
                return activate;
            }

            return true;
        }

        public override bool TutorialFinished()
        {
            bool isFacebook = false;
            if (!BellanorNative.isAmazon)
            {
                isFacebook = true;
            }

            if ((Bootstrap.insideFacebookCanvas) || isFacebook)
            {
                if (_completed)
                {
                    // Marks the tutorial done by index and name once the popup has been answered.
                    Tutorial.SetTutorialDone(data.index, "push_notifications", true, true);
                }
                return _completed;
            }
            return true;
        }
    }

    public class shop_full_reminder : TutorialChecker
    {
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            // Needs both shop-full flags on the user and a live ViewModules.
            bool activate = Game.instance.user.canPopShopFullTuto && Game.instance.user.startShopFullTuto && Game.instance.views.GetView<ViewModules>() != null;

            if (activate)
            {
                if (!_tutorial)
                {
                    _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialShopFullReminder");
                    _tutorial.gameObject.name = "TutorialShopFullReminder";
                }
                 _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return activate;
        }

        public override bool TutorialFinished()
        {
            if(_tutorial.IsFinished)
            {
                // On a normal finish, the start flag is cleared and the navigation tutorial
                // controller is detached.
                Game.instance.user.startShopFullTuto = false;
                Game.instance.views.GetLayoutView<ViewNavigation>().tutorialController.tutorial = null;
            }

            // If both flags are off, the tutorial is forced to finish and the step reports done,
            // even when it had not finished on its own.
            if(!Game.instance.user.startShopFullTuto && !Game.instance.user.canPopShopFullTuto)
            {
                _tutorial.Finish();
                Game.instance.views.GetLayoutView<ViewNavigation>().tutorialController.tutorial = null;
                return true;
            }

            return _tutorial.IsFinished;
        }
    }

    public class rate_us : TutorialChecker
    {
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            bool isFacebook = false;
            if (!BellanorNative.isAmazon)
            {
                isFacebook = true;
            }

            if (isFacebook)
            {
                bool isInWorkshop = Game.instance.views.layout is LayoutWorkshop;
                TutorialData tuto = Game.instance.data.tutorials["join_city"];
                // Also requires level 5, join_city flagged, the workshop layout, no current
                // selection, no transition, and an application identifier different from the one
                // listed.
                bool activate = Game.instance.user.Level >= 5 && Game.instance.user.Tutorials.HasFlag(tuto.index) && isInWorkshop && !GameModule.hasCurrentSelected && !Game.instance.views.IsInTransition() && !Application.identifier.Equals("com.bellanor.shopheroes");
                if (activate)
                {
                    if (!_tutorial)
                    {
                        _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialRateUs");
                        _tutorial.gameObject.name = "TutorialRateUs";
                    }
                    _tutorial.Play(data.index, data.hideObjectivesPanel);
                    // sequencePlaying is forced on right after Play. TutorialFinished waits for it
                    // to go false before showing the review prompt.
                    _tutorial.sequencePlaying = true;
                }

                return activate;
            }
            
            return true;
        }

        public override bool TutorialFinished()
        {
            bool isFacebook = false;
            if (!BellanorNative.isAmazon)
            {
                isFacebook = true;
            }

            if (isFacebook)
            {
                // Once the sequence stops, the native review prompt is shown through the Prime31
                // EtceteraAndroid plugin, and then the tutorial is finished.
                if (!_tutorial.sequencePlaying)
                {
                    string title = Game.instance.text.GetText("tutorial_rate_us_title");
                    string message = Game.instance.text.GetText("tutorial_rate_us_message");

                    // The review prompt is reset before asking. The three buttons get uppercased
                    // localized titles in the order: remind later, don't ask again, rate it.
                    EtceteraAndroid.resetAskForReview();
                    EtceteraAndroid.askForReviewSetButtonTitles(Game.instance.text.GetText("remind_later").ToUpper(), Game.instance.text.GetText("dont_ask_again").ToUpper(), Game.instance.text.GetText("rate_it").ToUpper());
                    EtceteraAndroid.askForReviewNow(title, message, BellanorNative.isAmazon);
                    _tutorial.Finish();
                    return true;
                }

                return false;
            }

            return true;
        }
    }

    public class facebook_invite : TutorialChecker
    {
        public override bool StartTutorial(bool first)
        {
            // Runs only inside the browser canvas host, and requires free places in the city.
            if (Bootstrap.insideFacebookCanvas)
            {
                bool isInCity = Game.instance.views.layout is LayoutCity;
                TutorialData tuto = Game.instance.data.tutorials["join_city"];
                bool activate = Game.instance.user.Level >= 5 && Game.instance.user.Tutorials.HasFlag(tuto.index) && Game.instance.user.City.free > 0 && isInCity && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None && !Game.instance.views.IsInTransition();


                if (activate)
                {
                    if (!_tutorial)
                    {
                        _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialFacebookInvite");
                        _tutorial.gameObject.name = "TutorialFacebookInvite";
                    }
                    _tutorial.Play(data.index, data.hideObjectivesPanel);
                    _tutorial.sequencePlaying = true;
                    // Invitation rewards are shown once the tutorial plays. Nothing in this class
                    // clears the switch.
                    Game.instance.user.ForceShowFacebookInvitationRewards = true;
                }

                return activate;
            }
            // Returns false outside the canvas host, so this step never activates there. The other
            // host-gated checkers return true instead.
            return false;
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }

    public class link_account : TimeDelayTutorial
    {
        public link_account()
        {
            _tutorialName = "TutorialLinkAccount";
        }

        protected override bool CanStartTutorial()
        {
            // Despite the local's name, this checks the workshop layout, level 2 or higher, no
            // transition and no open window layer.
            bool isInInn = Game.instance.user.Level >= 2 && Game.instance.views.layout is LayoutWorkshop && !Game.instance.views.IsInTransition() && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;            
            return isInInn;
        }

        protected override bool AlreadyCompleted()
        {
            // Done on any host where one of the Bootstrap inside* flags or BellanorNative.isSteam
            // is set, so the step plays only when none of them is set.
            return Bootstrap.insideKongregate || Bootstrap.insideFacebookCanvas || Bootstrap.insideMiniclip || Bootstrap.insideU77 || Bootstrap.insideArmorGames || BellanorNative.isSteam;
        }
    }
}
