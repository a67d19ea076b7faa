/*
 * Runs the logic for one PvP hero slot. It owns a PvPHeroView and a state machine whose states are
 * Wake, Idle, Edit, Search, WaitAck and Fight. The constructor registers UpdateFsm with the game
 * scheduler at Fsm priority, and Shutdown unregisters it. Init has to run before the machine
 * starts and the view is set up. Outside code sets mode through PvPHero, and each state polls it
 * to pick the next state. States attach their control callbacks in TransitionIn and detach them in
 * TransitionOut, so the view and control react only while the matching state is active.
 */
using System;
using System.Linq;

namespace Bellanor
{
    public class PvPHeroModel
    {
        private class ModelMachine : Machine
        {
            /// <summary>
            /// Carries the model so that states can reach it through their Machine.
            /// </summary>
            public ModelMachine(string name, PvPHeroModel model) : base(name) { this.model = model; }
            public PvPHeroModel model { get; private set; }
        }

        private class ModelState : State
        {
            /// <summary>
            /// The cast relies on the owning machine being a ModelMachine.
            /// </summary>
            public PvPHeroModel model { get { return (Machine as ModelMachine).model; } }
            public PvPHeroView view { get { return model._view; } }
        }

        private class Wake : ModelState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                // Places the content at locations[0] when the slot is empty and at locations[1]
                // when it holds a hero.
                model._control.content.localPosition = model._control.locations[model.hero == null ? 0 : 1].localPosition;
            }

            protected override Result Update()
            {
                // Wake lasts a single update before handing over to Idle.
                return Result.TransitionTo(new Idle());
            }
        }

        private class Idle : ModelState
        {
            /// <summary>
            /// Set by this state's own click, so the next Edit state starts as a targeted edit.
            /// </summary>
            private bool _hasBeenSelected;

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                model._control.onClick += OnClick;

                // OnLongPress is added only when onLongPress has no handlers. This stops repeated
                // returns to Idle from stacking it, but it is also skipped when another handler is
                // already attached.
                if (model._control.onLongPress == null)
                {
                    model._control.onLongPress += model.OnLongPress;
                }

                // A tutorial attacker goes to Spawn, the same as a defender.
                if (model.heroType == PvPHero.HeroType.Attacker && !model.isTutorial)
                {
                    model._view.navTarget = PvPHeroView.NavTarget.Idle;
                }
                else
                {
                    model._view.navTarget = PvPHeroView.NavTarget.Spawn;
                }
            }

            protected override Result Update()
            {
                // Checked before mode, because a click also sets mode to Edit and would otherwise
                // lead to Edit(false).
                if (_hasBeenSelected)
                {
                    return Result.TransitionTo(new Edit(true));
                }

                if (model.mode == PvPHero.Mode.Edit)
                {
                    return Result.TransitionTo(new Edit(false));
                }

                if (model.mode == PvPHero.Mode.Search)
                {
                    return Result.TransitionTo(new Search());
                }

                if (model.mode == PvPHero.Mode.WaitAck)
                {
                    return Result.TransitionTo(new WaitAck());
                }

                if (model.mode == PvPHero.Mode.Fight)
                {
                    return Result.TransitionTo(new Fight());
                }

                return Result.Continue;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);

                model._control.onClick -= OnClick;
                // The long-press handler stays attached when moving to Edit.
                if (!(next is Edit))
                {
                    model._control.onLongPress -= model.OnLongPress;
                }
            }

            private void OnClick()
            {
                // only attacker can click.
                if (model.heroType == PvPHero.HeroType.Attacker)
                {
                        _hasBeenSelected = true;
                        model.mode = PvPHero.Mode.Edit;
                }
            }
        }

        private class Edit : ModelState
        {
            private bool _isTargetedHero;
            private ViewHeroes _v;

            public Edit(bool isTargetedHero)
            {
                _isTargetedHero = isTargetedHero;
            }

            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                // A targeted edit runs the click at once. With a hero present and a party change
                // allowed, the slot is cleared. With no hero, the hero picker opens. After that,
                // long press is dropped.
                if(_isTargetedHero)
                {
                    OnClick();
                    model._control.onLongPress -= model.OnLongPress;
                }
                Utils.Fire(model._control.onEdit);
                // Subscribed after the first OnClick so that call is not counted twice.
                model._control.onClick += OnClick;
            }

            protected override Result Update()
            {
                if (model.mode != PvPHero.Mode.Edit)
                {
                    return Result.TransitionTo(new Idle());
                }

                return Result.Continue;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);

                // Leaving Edit with an empty slot puts back the hero saved at this index in the
                // user's PvPTeam, if PvP has been set up.
                if (model.hero == null && Game.instance.user.HasSetupPvP())
                {
                    model.hero = Game.instance.user.PvPTeam[model.index].hero;
                }

                model._control.onClick -= OnClick;
                if (view != null)
                {
                    view.editMode = PvPHeroView.EditMode.None;
                }
            }

            private void OnClick()
            {
                if (model.hero != null)
                {
                    // A change is allowed when the party can change, or when this hero is the
                    // force-selected one and ForceCanGoInPvP is set.
                    if (Game.instance.user.CanChangePvPParty() || ((string)model.hero.Uid == Game.instance.user.ForceSelectHero && Game.instance.user.ForceCanGoInPvP))
                    { 
                        model.Reset();
                        model._control.onLongPress -= model.OnLongPress;
                    }
                }
                else
                {
                    _v = Game.instance.views.ViewCreate<ViewHeroes>();
                    _v.mode = HeroControl.Mode.PvPSelector;
                    _v.onHeroSelected += OnHeroSelected;
                    _v.ViewShow();
                }
            }

            private void OnHeroSelected(HeroCardControl.CardInfo ci)
            {
                Customer hero = ci.data as Customer;
                // The picked uid is already listed somewhere in EDIT_TEAM, possibly in this slot,
                // so onResetHero handlers get the uid.
                if (PvPGround.EDIT_TEAM.Contains((string)hero.Uid))
                {
                    model.ResetHero((string)hero.Uid);
                }
                model.hero = hero;
                model.isTutorial = false; //this hero is not the tutorial hero, this prevent player from re editting the tutorial hero
                
                
                WindowManager.instance.RemoveCurrentFullScreenWindow();
                view.hero = model.hero;

                view.navTarget = PvPHeroView.NavTarget.Idle;
                view.editMode = PvPHeroView.EditMode.None;

                // Records the pick at this slot's index so later picks can detect duplicates.
                PvPGround.EDIT_TEAM[model.index] = (string)model.hero.Uid;


                if (model._control.onLongPress == null)
                {
                    model._control.onLongPress += model.OnLongPress;
                }

            }
        }

        private class Search : ModelState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                if (model.heroType == PvPHero.HeroType.Attacker)
                {
                    // An attacker moves to the lane only when directToSearch is set. Otherwise it
                    // keeps its current nav target.
                    if (PvPGround.directToSearch)
                    {
                        view.navTarget = PvPHeroView.NavTarget.Lane;
                    }
                }
                else
                {
                    view.navTarget = PvPHeroView.NavTarget.Spawn;
                }
            }

            /// <summary>
            /// Search cannot go back to Edit. It leaves only for Idle, WaitAck or Fight.
            /// </summary>
            protected override Result Update()
            {
                if (model.mode == PvPHero.Mode.Idle)
                {
                    return Result.TransitionTo(new Idle());
                }

                if (model.mode == PvPHero.Mode.WaitAck)
                {
                    return Result.TransitionTo(new WaitAck());
                }

                if (model.mode == PvPHero.Mode.Fight)
                {
                    return Result.TransitionTo(new Fight());
                }

                return Result.Continue;
            }
        }

        private class WaitAck : ModelState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                view.navTarget = PvPHeroView.NavTarget.Lane;
            }

            protected override Result Update()
            {
                if (model.mode == PvPHero.Mode.Idle)
                {
                    return Result.TransitionTo(new Idle());
                }

                if (model.mode == PvPHero.Mode.Search)
                {
                    return Result.TransitionTo(new Search());
                }

                if (model.mode == PvPHero.Mode.Fight)
                {
                    return Result.TransitionTo(new Fight());
                }

                return Result.Continue;
            }
        }

        private class Fight : ModelState
        {
            protected override void TransitionIn(State previous)
            {
                base.TransitionIn(previous);

                view.navTarget = PvPHeroView.NavTarget.Lane;
                // While fighting, the view's action-finished event and the control's stance and
                // nav callbacks are bridged in both directions.
                model._view.fightMode = PvPHeroView.FightMode.Fight;
                model._view.onActionFinished += OnActionFinished;
                model._control.onChangeFightStance += OnChangeFightStance;
                model._control.onChangeNavTarget += OnChangeNavTarget;

            }

            protected override Result Update()
            {
                if (model.mode != PvPHero.Mode.Fight)
                {
                    return Result.TransitionTo(new Idle());
                }

                return Result.Continue;
            }

            protected override void TransitionOut(State next)
            {
                base.TransitionOut(next);

                // Teardown can run after Shutdown has cleared the view, so each reference is
                // checked first.
                if (model != null)
                {
                    if (model._view != null)
                    {
                        model._view.fightMode = PvPHeroView.FightMode.None;
                        model._view.onActionFinished -= OnActionFinished;
                    }

                    if (model._control != null)
                    {
                        model._control.onChangeFightStance -= OnChangeFightStance;
                        model._control.onChangeNavTarget -= OnChangeNavTarget;
                    }
                }
            }

            private void OnActionFinished()
            {
                Utils.Fire(model._control.onActionFinished);
            }

            private void OnChangeFightStance(PvPHeroView.FightStance stance, object data)
            {
                model._view.fightStance = stance;
                model._view.fightData = data;
            }

            private void OnChangeNavTarget(PvPHeroView.NavTarget navTarget)
            {
                model._view.navTarget = navTarget;
            }
        }

        private PvPHeroView _view;
        private Customer _hero;
        private PvPHero.Mode _mode;
        private PvPHero _control;


        private ModelMachine _machine;
        public PvPHeroModel(PvPHero control)
        {
            _control = control;
            _view = new PvPHeroView();
            _machine = new ModelMachine("PvPHeroModel", this);
            // Registered here, but UpdateFsm does nothing until Init has started the machine.
            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);
        }
        
        public void Init()
        {
            // The machine enters Wake first, and then the view is given the control's type and
            // scene references.
            _machine.TransitionTo(new Wake());
            _view.Init(_control.heroType, _control.content, _control.spineContent, _control.locations, _control.heroFx, _control.heroHud);
        }

        public void Shutdown()
        {
            if (_view != null)
            {
                _view.Shutdown();
                _view = null;
            }

            // Stopping only a started machine lets Shutdown run even when Init never did.
            if (_machine.started)
            {
                _machine.Stop();
            }

            if (Game.instance != null)
            {
                Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);
            }
        }
        
        public Customer hero
        {
            get { return _hero; }

            set
            {
                if (_hero != value)
                {
                    _hero = value;

                    // Game flow sets the hero if the control has not been initalized yet
                    // Wait until the view is open to start playing animations.
                    if (_control.isInit)
                    {
                        // The nav target follows the side: Idle for an attacker and Spawn for a
                        // defender.
                        _view.hero = value;
                        _view.navTarget = heroType == PvPHero.HeroType.Attacker ? PvPHeroView.NavTarget.Idle : PvPHeroView.NavTarget.Spawn;
                    }

                    // Fires on every real change, including while not initialized and when set to
                    // null.
                    Utils.Fire(_control.onHeroChanged);
                }
            }
        }

        public PvPHero.Mode mode
        {
            get { return _mode; }
            set
            {
                // A plain store with no side effects. The states pick up the change on their next
                // update.
                if (_mode != value)
                {
                    _mode = value;
                }
            }
        }

        public int index
        {
            get
            {
                return _control.index;
            }
        }

        public bool isTutorial { get; set; }

        #region Private Properties        

        private PvPHero.HeroType heroType { get { return _control.heroType; } }
        #endregion

        #region Public Methods
        public void Reset()
        {
            // Clears this slot in the edit team, sends the view to Spawn in edit mode, and then
            // sets hero to null, which fires onHeroChanged.
            PvPGround.EDIT_TEAM[index] = string.Empty;

            _view.navTarget = PvPHeroView.NavTarget.Spawn;
            _view.editMode = PvPHeroView.EditMode.Edit;

            hero = null;
        }

        public void ResetHero(string heroUid)
        {
            Utils.Fire(_control.onResetHero, heroUid);
        }
        #endregion

        #region Private Methods
        private void UpdateFsm()
        {
            // Machine updates are skipped until Init has started the machine.
            if (_machine.started)
            {
                _machine.Update();
            }
        }

        private void OnLongPress()
        {
            // An empty slot does not open the detail view.
            if (hero != null)
            {
                var dView = Game.instance.views.ViewCreate<ViewDetail>();
                dView.hero = hero;
                dView.ViewShow();
            }
        }
        #endregion
    }
}
