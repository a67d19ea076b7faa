/*
 * Runs a PvP battle board as a state machine. Start creates a PvPGroundMachine, enters Init and
 * registers UpdateFsm with the game scheduler, which ticks the machine while it is started. Init
 * spawns hero views under the attacker and defender anchors. Idle, Edit, Search and WaitAck each
 * poll the public mode property to pick the next state; outside code and the states themselves set
 * it. Fight turns the fightData event list into a queue of phases, each a queue of sequences of
 * moves, and plays them with nested machines and scaled delays. FightOver sets the static
 * directToSearch flag and returns to Search or Idle.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Bellanor {
    public class PvPGround : MonoBehaviour {
        /// <summary>
        /// Slots per side: a Solo board holds five attackers and five defenders. TEAM_SIZE picks
        /// between these constants by size.
        /// </summary>
        public const int SOLO_TEAM_SIZE = 5;
        public const int CITY_TEAM_SIZE = 15;

        /// <summary>
        /// Every board state polls this in its Update to choose a transition. Setting it from
        /// outside is how callers switch between edit, search, ack and fight.
        /// </summary>
        public Mode mode { get; set; }

        public Size size;

        /// <summary>
        /// Slot anchors, indexed by hero slot. For Solo, Init reads indexes 0 to 4 of each array,
        /// so each array needs at least SOLO_TEAM_SIZE entries.
        /// </summary>
        public RectTransform[] attackers;
        public RectTransform[] defenders;

        /// <summary>
        /// Static, so it is shared across boards. Idle copies hero Uids from the user's PvP team
        /// into it by slot, so that team must hold no more than SOLO_TEAM_SIZE heroes or the copy
        /// runs past the array.
        /// </summary>
        public static string[] EDIT_TEAM = new string[SOLO_TEAM_SIZE];

        /// <summary>
        /// Battle events in order, each a dictionary with an "event" name and a "data" dictionary.
        /// BuildPhases reads the list once, when Fight is entered.
        /// </summary>
        public List<object> fightData { get; set; }

        public Action onEdit { get; set; }

        /// <summary>
        /// Raised as each move starts, with the hero, the stance and the event data. BreakStart and
        /// BreakEnd moves do not raise it.
        /// </summary>
        public Action<PvPHero, PvPHeroView.FightStance, object> onMove { get; set; }

        /// <summary>
        /// Raised as each phase begins, with a zero-based counter that rises by one per phase.
        /// </summary>
        public Action<int> onPhase { get; set; }

        public PvPCamera pvpCamera { get; set; }

        /// <summary>
        /// Replaced with a new list each time Fight is entered and filled by BuildPhases before any
        /// phase plays, so it holds the whole fight's log up front.
        /// </summary>
        public List<PvPLogControl.PvPLogData> logDataList { get; set; }

        /// <summary>
        /// FightOver sets this after a fight that should chain into another search, and leaving
        /// WaitAck clears it. While it is set, Search ignores a change of mode to Idle.
        /// </summary>
        public static bool directToSearch { get; set; }
        
        PvPGroundMachine _machine;
        /// <summary>
        /// Attacker and defender views in slot order. A hero's list position equals its slot index,
        /// which the event indexes rely on.
        /// </summary>
        List<PvPHero> _heroA = new List<PvPHero>();
        List<PvPHero> _heroD = new List<PvPHero>();
        
        /// <summary>
        /// Yields the attackers first, then the defenders, computed lazily each time it is
        /// enumerated.
        /// </summary>
        IEnumerable<PvPHero> _heroes {
            get {
                foreach(var h in _heroA) {
                    yield return h;
                }
                
                foreach(var h in _heroD) {
                    yield return h;
                }
            }
        }

        /// <summary>
        /// Event actor indexes count attackers first. An index below TEAM_SIZE is an attacker slot;
        /// any other maps to defender slot index % TEAM_SIZE, so on a Solo board index 7 is
        /// defender 2.
        /// </summary>
        int TEAM_SIZE {
            get {
                return size == Size.Solo ? SOLO_TEAM_SIZE : CITY_TEAM_SIZE;
            }
        }

        /// <summary>
        /// Resets each attacker whose assigned hero has the given Uid. Attackers with no hero, and
        /// all defenders, are passed over.
        /// </summary>
        public void OnResetHero (string heroUid) {
            foreach(var h in _heroA) {
                if(h.hero != null && h.hero.Uid == heroUid) {
                    h.Reset();
                }
            }
        }

        /// <summary>
        /// The machine is created before UpdateFsm is registered because UpdateFsm reads
        /// _machine.started. The reset handler is hooked to whatever attackers _heroA holds at this
        /// point.
        /// </summary>
        void Start() {
            _machine = new PvPGroundMachine("PvPGround", this);
            _machine.TransitionTo(new Init());

            Game.instance.gameScheduler.RegisterUpdate(UpdateFsm, Scheduler.Priority.Fsm);

            foreach(var pvpHero in _heroA) {
                pvpHero.onResetHero += OnResetHero;
            }
        }

        /// <summary>
        /// Mirrors Start: it unregisters the same delegate, so the scheduler stops calling into a
        /// destroyed board, and unhooks the reset handler.
        /// </summary>
        void OnDestroy() {
            Game.instance.gameScheduler.UnregisterUpdate(UpdateFsm);

            foreach(var pvpHero in _heroA) {
                pvpHero.onResetHero -= OnResetHero;
            }
        }

        void UpdateFsm() {
            if(_machine.started) {
                _machine.Update();
            }
        }

        /// <summary>
        /// Hides the break, skill, buff, debuff and power overlays on every hero at once.
        /// </summary>
        public void OnSkip () {
            foreach(var h in _heroes) {
                h.heroFx.brokenContent.gameObject.SetActive(false);
                h.heroFx.skillImg.gameObject.SetActive(false);
                h.heroFx.buffImg.gameObject.SetActive(false);
                h.heroFx.debuffImg.gameObject.SetActive(false);
                h.heroFx.powerImg.gameObject.SetActive(false);
                h.heroFx.textDebuff.gameObject.SetActive(false);
                h.heroFx.textBuff.gameObject.SetActive(false);
                h.heroFx.textPower.gameObject.SetActive(false);
            }

        }

        /// <summary>
        /// Builds the hero views once, then hands over to Idle on its first update.
        /// </summary>
        class Init : PvPGroundState {
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                // Only the Solo size spawns heroes; a City board leaves both lists empty.
                if(ground.size == Size.Solo) {
                    for(var i = 0; i < SOLO_TEAM_SIZE; i++) {
                        // Each attacker is parented without keeping its world position and turned
                        // 330 degrees about z, with its content turned the same way. It gets the
                        // user's team hero for its slot if the team is long enough; slots past the
                        // end of the team stay without a hero.
                        var attackerObj = Game.instance.assets.CloneGameObject("PvPHero");
                        attackerObj.transform.SetParent(ground.attackers[i], false);
                        attackerObj.transform.Rotate(0, 0, 330);
                        var attacker = attackerObj.GetComponent<PvPHero>();
                        // isInit is held true from spawn until the hero has been assigned, and is
                        // cleared right after.
                        attacker.isInit = true;
                        // Attacker effects are pushed one unit forward on z; defender effects are
                        // pushed one unit back.
                        attacker.heroFx.gameObject.transform.localPosition += new Vector3(0, 0, 1);
                        attacker.index = i;
                        attacker.heroType = PvPHero.HeroType.Attacker;
                        attacker.heroHud.gridSquareContent.name = ("attacker" + (i + 1) + "spawn");
                        attacker.heroHud.canvas.worldCamera = ground.pvpCamera.isoCamera._isoCamera;
                        if(Game.instance.user.PvPTeam.Count > i) {
                            attacker.hero = Game.instance.user.PvPTeam[i].hero;
                        }
                        attacker.isInit = false;
                        attacker.content.Rotate(0, 0, 330);
                        ground._heroA.Add(attacker);
                    }

                    // Defenders get no hero here; WaitAck assigns them from the chosen target's
                    // team.
                    for(var i = 0; i < SOLO_TEAM_SIZE; i++) {
                        var defenderObj = Game.instance.assets.CloneGameObject("PvPHero");
                        defenderObj.transform.SetParent(ground.defenders[i], false);
                        defenderObj.transform.Rotate(0, 0, 150);
                        var defender = defenderObj.GetComponent<PvPHero>();
                        defender.index = i;
                        defender.heroType = PvPHero.HeroType.Defender;
                        defender.content.Rotate(0, 180, 210);
                        // The negative x scale mirrors the defender content horizontally.
                        defender.content.localScale = new Vector3(-1, 1, 1);
                        defender.heroFx.gameObject.transform.localPosition -= new Vector3(0, 0, 1);
                        ground._heroD.Add(defender);
                    }
                } else {
                }
            }

            protected override Result Update() {
                return Result.TransitionTo(new Idle());
            }
        }

        /// <summary>
        /// Resting state. It fills EDIT_TEAM and, when the user has set up PvP, lets the attacker
        /// views request editing; otherwise it forces Edit.
        /// </summary>
        class Idle : PvPGroundState {
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                for(var i = 0; i < Game.instance.user.PvPTeam.Count; i++) {
                    // Without a finished setup, slot 0 is skipped. With five team heroes,
                    // EDIT_TEAM[1] to [4] are filled and [0] keeps whatever it held before.
                    if(Game.instance.user.HasSetupPvP() || i != 0) {
                        EDIT_TEAM[i] = Game.instance.user.PvPTeam[i].hero.Uid;
                    }
                }

                // Each attacker subscribes OnEdit, so an edit request from any attacker flips the
                // board to Edit. All heroes go to their Idle mode.
                if(Game.instance.user.HasSetupPvP()) {
                    foreach(var h in ground._heroes) {
                        if(h.heroType == PvPHero.HeroType.Attacker) { // D is non-interactive
                            h.onEdit += OnEdit;
                        }

                        h.mode = PvPHero.Mode.Idle;
                    }

                } else {
                    // Not set up yet: the next Update sees Edit and moves there.
                    ground.mode = Mode.Edit;
                }

                ground.pvpCamera.mode = PvPCamera.Mode.Setup;
            }

            /// <summary>
            /// Dispatches on mode each tick. Mode Idle or FightOver keeps the board here.
            /// </summary>
            protected override Result Update() {
                if(ground.mode == Mode.Edit) {
                    return Result.TransitionTo(new Edit());

                } else if(ground.mode == Mode.Search) {
                    return Result.TransitionTo(new Search());

                } else if(ground.mode == Mode.WaitAck) {
                    return Result.TransitionTo(new WaitAck());

                } else if(ground.mode == Mode.Fight) {
                    return Result.TransitionTo(new Fight(), false);
                }

                return Result.Continue;
            }

            /// <summary>
            /// Idle is entered again after each edit and each fight. Removing the handlers added on
            /// entry keeps one OnEdit subscription per attacker.
            /// </summary>
            protected override void TransitionOut(State next) {
                base.TransitionOut(next);

                foreach(var h in ground._heroes) {
                    if(h.heroType == PvPHero.HeroType.Attacker) {
                        h.onEdit -= OnEdit;
                    }
                }
            }

            /// <summary>
            /// Only records the request; the switch happens on the next Update.
            /// </summary>
            void OnEdit() {
                ground.mode = Mode.Edit;
            }
        }

        /// <summary>
        /// Announces editing through onEdit and puts the attackers into edit mode. Any other mode
        /// sends the board back through Idle, which then dispatches on the new mode.
        /// </summary>
        class Edit : PvPGroundState {
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                Utils.Fire(ground.onEdit);

                foreach(var h in ground._heroA) {
                    if(h.heroType == PvPHero.HeroType.Attacker) {
                        h.mode = PvPHero.Mode.Edit;
                    }
                }
            }

            protected override Result Update() {
                if(ground.mode != Mode.Edit) {
                    return Result.TransitionTo(new Idle());
                }

                return Result.Continue;
            }
        }

        /// <summary>
        /// Puts every hero into search mode and the camera into its searching view.
        /// </summary>
        class Search : PvPGroundState {
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                foreach(var h in ground._heroes) {
                    h.mode = PvPHero.Mode.Search;
                }

                ground.pvpCamera.mode = PvPCamera.Mode.Searching;
            }

            protected override Result Update() {
                // With directToSearch set, a change of mode to Idle is ignored. Mode Edit is not
                // handled here and leaves the board searching.
                if(ground.mode == Mode.Idle && !directToSearch) {
                    return Result.TransitionTo(new Idle());

                } else if(ground.mode == Mode.WaitAck) {
                    return Result.TransitionTo(new WaitAck());

                } else if(ground.mode == Mode.Fight) {
                    return Result.TransitionTo(new Fight());
                }

                return Result.Continue;
            }
        }

        /// <summary>
        /// Gives each defender its hero from the target's team, then waits for the mode to move on.
        /// </summary>
        class WaitAck : PvPGroundState {

            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                var a = 0;
                // _heroes yields attackers first, so the counter a runs only over defenders:
                // defender slot 0 gets pvpTeam[0], slot 1 gets [1], and so on. pvpTeam must hold
                // at least as many heroes as there are defenders.
                foreach(var h in ground._heroes) {
                    h.mode = PvPHero.Mode.WaitAck;
                    if(h.heroType == PvPHero.HeroType.Defender) {
                        var t = PvPManager.target;
                        h.isInit = true;
                        h.hero = t.pvpTeam[a];
                        h.mode = PvPHero.Mode.WaitAck;
                        h.isInit = false;
                        a++;
                    }
                }
                    
            }

            protected override Result Update() {
                if(ground.mode == Mode.Idle) {
                    return Result.TransitionTo(new Idle());

                } else if(ground.mode == Mode.Search) {
                    return Result.TransitionTo(new Search());

                } else if(ground.mode == Mode.Fight) {
                    return Result.TransitionTo(new Fight(), false);
                }

                return Result.Continue;
            }

            /// <summary>
            /// Clearing the flag here lets a later Search return to Idle, and leaves FightOver to
            /// decide afresh after the next fight.
            /// </summary>
            protected override void TransitionOut(State next) {
                base.TransitionOut(next);

                PvPGround.directToSearch = false;
            }
        }

        /// <summary>
        /// Plays the fight. On entry the event list becomes a queue of phases; each Update runs the
        /// phase machine or starts the next phase, until the queue is empty or mode leaves Fight.
        /// </summary>
        class Fight : PvPGroundState {

            Queue<Phase> _phases = new Queue<Phase>();

            PhaseMachine _machine;

            /// <summary>
            /// False until the first phase is started. The first phase therefore waits
            /// DELAY_BEFORE_STARTING, and every later one waits DELAY_BETWEEN_PHASES.
            /// </summary>
            bool _hasPlayedPhase;

            bool _isOver;

            /// <summary>
            /// Seconds at speed 1; CallbackIn divides each delay by PvPManager.speed.
            /// </summary>
            const float DELAY_BEFORE_STARTING = 2f;
            const float DELAY_BETWEEN_PHASES = 0.25f;

            static Dictionary<string, int> pf;

            /// <summary>
            /// Waits a scaled delay, then moves its machine to the given next state.
            /// </summary>
            class CallbackIn : State {
                float _waitFor;
                float _timeWaited;
                State _next;

                public CallbackIn(float waitFor, State next) {
                    _waitFor = waitFor;
                    _next = next;
                }

                protected override Result Update() {
                    // The check runs before the frame's time is added, so the switch happens on
                    // the first frame after more than waitFor / speed seconds have passed. At
                    // speed 2, a 2 second wait ends after just over 1 second.
                    if(_timeWaited > _waitFor / PvPManager.speed) {
                        return Result.TransitionTo(_next);
                    }

                    _timeWaited += Time.deltaTime;

                    return Result.Continue;
                }
            }

            /// <summary>
            /// A phase plays its sequences one after another; all moves within one sequence play
            /// together.
            /// </summary>
            class Phase {
                public enum Kind {
                    None,
                    ParentTrigger,
                    ChildTrigger,
                    ChildTriggerOutro
                }

                Sequence _childSequence;
                Sequence _outroSequence;

                public Queue<Sequence> sequences = new Queue<Sequence>();

                /// <summary>
                /// Kind.None gives the move its own sequence and closes any open skill group.
                /// ParentTrigger queues the move followed by two empty sequences, which later
                /// ChildTrigger and ChildTriggerOutro moves fill; a skill followed by two effects
                /// plays as [skill], [intro1, intro2], [outro1, outro2]. A child move with no open
                /// group falls back to its own sequence.
                /// </summary>
                public void AddMove(Move move, Kind k = Kind.None) {
                    if(k == Kind.None) {
                        sequences.Enqueue(new Sequence(move));
                        _childSequence = null;
                        _outroSequence = null;
                    } else if(k == Kind.ParentTrigger) {
                        sequences.Enqueue(new Sequence(move));

                        var child = new Sequence();
                        var outro = new Sequence();

                        sequences.Enqueue(child);
                        sequences.Enqueue(outro);

                        _childSequence = child;
                        _outroSequence = outro;

                    } else if(k == Kind.ChildTrigger && _childSequence != null) {
                        _childSequence.moves.Add(move);
                    } else if(k == Kind.ChildTriggerOutro && _outroSequence != null) {
                        _outroSequence.moves.Add(move);
                    } else {
                        sequences.Enqueue(new Sequence(move));
                    }

                }

                /// <summary>
                /// The given moves play together as one sequence. k is not used, so an open skill
                /// group stays open.
                /// </summary>
                public void AddSequence(List<Move> moves, Kind k = Kind.None) {
                    sequences.Enqueue(new Sequence(moves));
                }
            }

            /// <summary>
            /// One instance lasts the whole fight, so currentPhase keeps counting across phases
            /// while phase is swapped for each new one.
            /// </summary>
            class PhaseMachine : Machine {
                public PhaseMachine(string name) : base(name) {
                }

                public Phase phase;
                public PvPGround ground;
                public int currentPhase;
            }

            class PhaseState : State {
                public Phase phase { get { return (Machine as PhaseMachine).phase; } }
                public PvPGround ground { get { return (Machine as PhaseMachine).ground; } }

                public int currentPhase {
                    get { return (Machine as PhaseMachine).currentPhase; }
                    set { (Machine as PhaseMachine).currentPhase = value; }
                }
            }

            /// <summary>
            /// Loops with SyncPhase: while sequences remain, it waits 0.75 s (scaled) and plays the
            /// next one. When none remain it returns Stop, after which Fight's Update starts the
            /// next phase once the machine is no longer started.
            /// </summary>
            class PlayPhase : PhaseState {
                const float DELAY_BETWEEN_SEQUENCES = 0.75f;

                protected override Result Update() {
                    if(phase.sequences.Count > 0) {
                        return Result.TransitionTo(new CallbackIn(DELAY_BETWEEN_SEQUENCES, new SyncPhase()));
                    }

                    return Result.Stop;
                }
            }

            /// <summary>
            /// onPhase gets the counter before the post-increment: 0 for the first phase, 1 for the
            /// second. The phase then waits 1.05 s (scaled) before its first sequence, so at speed
            /// 1 the first sequence of the fight starts after about 2 + 1.05 + 0.75 seconds.
            /// </summary>
            class PrePhase : PhaseState {
                const float DELAY_FOR_PRE_PHASE = 1.05f;

                protected override void TransitionIn(State previous) {
                    base.TransitionIn(previous);

                    Utils.Fire(ground.onPhase, currentPhase++);
                }

                protected override Result Update() {
                    return Result.TransitionTo(new CallbackIn(DELAY_FOR_PRE_PHASE, new PlayPhase()));
                }
            }

            class Sequence {
                public List<Move> moves = new List<Move>();

                public Sequence() {

                }

                public Sequence(Move move) {
                    moves.Add(move);
                }

                public Sequence(List<Move> moves) {
                    this.moves.AddRange(moves);
                }
            }

            class SequenceMachine : Machine {
                public SequenceMachine(string name, Sequence sequence) : base(name) {
                    this.sequence = sequence;
                }

                public Sequence sequence;
            }

            class SequenceState : State {
                public Sequence sequence { get { return (Machine as SequenceMachine).sequence; } }
            }

            /// <summary>
            /// Runs one sequence in a nested machine. PlayPhase only enters here when at least one
            /// sequence is queued, so the Dequeue always has something to take. When the nested
            /// machine stops, control returns to PlayPhase.
            /// </summary>
            class SyncPhase : PhaseState {
                SequenceMachine _machine;
                protected override void TransitionIn(State previous) {
                    base.TransitionIn(previous);

                    var s = phase.sequences.Dequeue();
                    _machine = new SequenceMachine("Sequence", s);
                    _machine.TransitionTo(new PlaySequence());
                }

                protected override Result Update() {
                    if(_machine.started) {
                        _machine.Update();
                        return Result.Continue;
                    }

                    return Result.TransitionTo(new PlayPhase());
                }
            }

            /// <summary>
            /// Starts one MoveMachine per move, so all moves of the sequence run side by side. The
            /// sequence ends only when no machine is still started; an empty sequence, such as an
            /// unfilled skill group, ends on its first update.
            /// </summary>
            class PlaySequence : SequenceState {
                List<MoveMachine> _machines = new List<MoveMachine>();

                protected override void TransitionIn(State previous) {
                    base.TransitionIn(previous);

                    foreach(var move in sequence.moves) {
                        var machine = new MoveMachine("Move", move);
                        machine.TransitionTo(new PlayMove());
                        _machines.Add(machine);
                    }
                }

                protected override Result Update() {
                    var isFinished = true;

                    foreach(var machine in _machines) {
                        if(machine.started) {
                            isFinished = false;
                            machine.Update();
                        }
                    }

                    if(isFinished) {
                        return Result.Stop;
                    }

                    return Result.Continue;
                }

                protected override void TransitionOut(State next) {
                    base.TransitionOut(next);

                }
            }

            /// <summary>
            /// Either a navigation move or a stance move. A Nav move leaves stance at its default
            /// value and data null.
            /// </summary>
            class Move {
                public enum Mode {
                    Nav,
                    Stance
                }

                public Move(PvPGround ground, PvPHero pvpHero, PvPHeroView.NavTarget nav) {
                    this.ground = ground;
                    this.mode = Mode.Nav;
                    this.pvpHero = pvpHero;
                    this.nav = nav;
                }

                public Move(PvPGround ground, PvPHero pvpHero, PvPHeroView.FightStance stance, object data = null) {
                    this.ground = ground;
                    this.mode = Mode.Stance;
                    this.pvpHero = pvpHero;
                    this.stance = stance;
                    this.data = data;
                }

                public Mode mode { get; private set; }

                public PvPGround ground { get; private set; }

                public PvPHero pvpHero { get; private set; }

                public PvPHeroView.NavTarget nav { get; private set; }

                public PvPHeroView.FightStance stance { get; private set; }

                public object data { get; private set; }
            }

            class MoveMachine : Machine {
                public MoveMachine(string name, Move move) : base(name) {
                    this.move = move;
                }

                public Move move;
            }

            class MoveState : State {
                public Move move {
                    get {
                        return (Machine as MoveMachine).move;
                    }
                }
            }

            class PlayMove : MoveState {

                bool _isActionFinished;

                protected override void TransitionIn(State previous) {
                    base.TransitionIn(previous);

                    // onMove is raised before the hero is told to act. BreakStart and BreakEnd
                    // moves do not raise it.
                    if(move.stance != PvPHeroView.FightStance.BreakStart && move.stance != PvPHeroView.FightStance.BreakEnd) {
                        Utils.Fire(move.ground.onMove, move.pvpHero, move.stance, move.data);
                    }

                    // Subscribed before the action is triggered, so a hero that finishes inside
                    // the callback still marks this move finished.
                    move.pvpHero.onActionFinished += OnActionFinished;

                    switch(move.mode) {
                        case Move.Mode.Nav:
                            Utils.Fire(move.pvpHero.onChangeNavTarget, move.nav);
                            break;

                        case Move.Mode.Stance:
                            Utils.Fire(move.pvpHero.onChangeFightStance, move.stance, move.data);
                            break;
                    }
                }

                protected override Result Update() {
                    if(_isActionFinished) {
                        return Result.Stop;
                    }

                    return Result.Continue;
                }

                /// <summary>
                /// One-shot: the handler removes itself, so a later action by the same hero does
                /// not touch this move.
                /// </summary>
                void OnActionFinished() {
                    move.pvpHero.onActionFinished -= OnActionFinished;
                    _isActionFinished = true;
                }
            }

            /// <summary>
            /// Switches heroes and camera to battle, shows the power readouts, then builds the
            /// phase queue. The phase machine is created idle, so the first Update starts the first
            /// phase.
            /// </summary>
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                foreach (var h in ground._heroes) {
                    h.mode = PvPHero.Mode.Fight;
                    h.heroFx.powerImg.gameObject.SetActive(true);
                    h.heroFx.textPower.gameObject.SetActive(true);
                    h.heroFx.animator.Play("Start", 0, 0f);
                }

                ground.pvpCamera.mode = PvPCamera.Mode.Battle;
                // Must be reset before BuildPhases, which appends to it.
                ground.logDataList = new List<PvPLogControl.PvPLogData>();
                BuildPhases();

                _machine = new PhaseMachine("Phases");
                _machine.ground = ground;
            }

            /// <summary>
            /// Leaves as soon as all phases have played or outside code changes mode, so a change
            /// of mode cuts a running fight short.
            /// </summary>
            protected override Result Update() {
                if(_machine.started) {
                    _machine.Update();
                } else {
                    StartNextPhase();
                }

                if(_isOver || ground.mode != Mode.Fight) {
                    return Result.TransitionTo(new FightOver());
                }

                return Result.Continue;
            }

            /// <summary>
            /// With phases left, it loads the next one into the machine behind a start delay
            /// followed by PrePhase. With none left, it flags the fight as over.
            /// </summary>
            void StartNextPhase() {
                if(_phases.Count > 0) {
                    _machine.phase = _phases.Dequeue();
                    _machine.TransitionTo(new CallbackIn(!_hasPlayedPhase ? DELAY_BEFORE_STARTING : DELAY_BETWEEN_PHASES, new PrePhase()));
                    _hasPlayedPhase = true;
                } else {
                    _isOver = true;
                }
            }

            /// <summary>
            /// Walks fightData once, in order, tracking the phase under construction p, the last
            /// hero acted on and the previous event name. Moves keep a reference to each event's
            /// data dictionary, so keys added after a move is built are there when it plays.
            /// </summary>
            void BuildPhases() {
                
                string prevEvent = string.Empty;
                Phase p = null;
                PvPHero actor = null;

                // Powers are keyed by hero Uid, so every slot needs a hero. The readouts show
                // starting power; EffectEvent updates these maps, so later attacks record the
                // changed power in their data.
                var attackerPower = new Dictionary<string, long>();
                foreach(var a in ground._heroA) {
                    attackerPower[a.hero.Uid] = a.hero.GetHeroPowerInfo(isPvp: true).pvpPower;
                    a.heroFx.textPower.text = Utils.FormatNumber(attackerPower[a.hero.Uid]);
                }
                var defenderPower = new Dictionary<string, long>();
                foreach(var d in ground._heroD) {
                    defenderPower[d.hero.Uid] = d.hero.GetHeroPowerInfo(isPvp: true).pvpPower;
                    d.heroFx.textPower.text = Utils.FormatNumber(defenderPower[d.hero.Uid]);
                }

                foreach(Dictionary<string, object> item in ground.fightData) {
                    string ev = item["event"] as string;
                    Dictionary<string, object> info = item["data"] as Dictionary<string, object>;

                    // Closes a run of BreakEvents: once a different event arrives, BreakEnd goes
                    // to the last actor. Break, Break, Skill yields BreakStart, Break, Break,
                    // BreakEnd and then the skill.
                    if(prevEvent == "BreakEvent" && ev != prevEvent) {
                        p.AddMove(new Move(ground, actor, PvPHeroView.FightStance.BreakEnd));
                    }

                    switch(ev) {
                        // Queues the phase built so far and opens a new one, led by the PreAttack
                        // moves of both same-slot heroes together.
                        case "PrepareAttackEvent":
                            _phases.Enqueue(p);
                            p = new Phase();

                            int attIndex = Convert.ToInt32(info["index"]);
                            var sB = new List<Move>();
                            sB.Add(new Move(ground, ground._heroA[attIndex], PvPHeroView.FightStance.PreAttack, info));
                            sB.Add(new Move(ground, ground._heroD[attIndex], PvPHeroView.FightStance.PreAttack, info));
                            p.AddSequence(sB);

                            // Written after the moves are created; they hold the same dictionary,
                            // so the values are present at playback.
                            info["attPower"] = attackerPower[ground._heroA[attIndex].hero.Uid];
                            info["defPower"] = defenderPower[ground._heroD[attIndex].hero.Uid];

                            break;

                        case "AttackEvent":
                            // One index names both sides: attacker slot i fights defender slot i.
                            int defIndex = Convert.ToInt32(info["index"]);
                            actor = ground._heroA[defIndex];

                            var sA = new List<Move>();
                            sA.Add(new Move(ground, actor, PvPHeroView.FightStance.Attack, info));
                            sA.Add(new Move(ground, ground._heroD[defIndex], PvPHeroView.FightStance.Defend, info));
                            p.AddSequence(sA);

                            // The outcome plays after the attack/defend sequence. On success the
                            // attacker gets Success and the defender Miss; on failure it is the
                            // reverse. The log entry's first hero is the one that lost, marked
                            // Die. info["success"] must be a boxed bool.
                            bool bSuccess = (bool)info["success"];
                            var sC = new List<Move>();
                            sC.Add(new Move(ground, actor, bSuccess ? PvPHeroView.FightStance.Success : PvPHeroView.FightStance.Miss));
                            PvPHero actor2 = ground._heroD[defIndex];
                            sC.Add(new Move(ground, actor2, !bSuccess ? PvPHeroView.FightStance.Success : PvPHeroView.FightStance.Miss));
                            if(!bSuccess)
                                ground.logDataList.Add(new PvPLogControl.PvPLogData(actor, PvPLogControl.Type.Battle, PvPHeroView.FightStance.Die, info, false, null, actor2));
                            else
                                ground.logDataList.Add(new PvPLogControl.PvPLogData(actor2, PvPLogControl.Type.Battle, PvPHeroView.FightStance.Die, info, false, null, actor));
                            p.AddSequence(sC);

                            info["attPower"] = attackerPower[actor.hero.Uid];
                            info["defPower"] = defenderPower[actor2.hero.Uid];

                            break;

                        case "SkillEvent":
                            int skillActor = Convert.ToInt32(info["actor"]);
                            // A skill opens a group whose child and outro sequences collect the
                            // EffectEvents that follow.
                            actor = skillActor < ground.TEAM_SIZE ? ground._heroA[skillActor] : ground._heroD[skillActor % ground.TEAM_SIZE];
                            p.AddMove(new Move(ground, actor, PvPHeroView.FightStance.Skill, info), Phase.Kind.ParentTrigger);
                            ground.logDataList.Add(new PvPLogControl.PvPLogData(actor, PvPLogControl.Type.Battle, PvPHeroView.FightStance.Skill, info));
                            break;

                        case "EffectEvent":
                            // Effect type "debuff" picks the debuff stances; any other value picks
                            // the buff ones. The intro joins the open skill's child sequence and
                            // the outro its outro sequence.
                            int effectTarget = Convert.ToInt32(info["target"]);
                            string effectType = Convert.ToString(info["type"]);
                            actor = effectTarget < ground.TEAM_SIZE ? ground._heroA[effectTarget] : ground._heroD[effectTarget % ground.TEAM_SIZE];
                            p.AddMove(new Move(ground, actor, effectType == "debuff" ? PvPHeroView.FightStance.DebuffIntro : PvPHeroView.FightStance.BuffIntro, info), Phase.Kind.ChildTrigger);
                            p.AddMove(new Move(ground, actor, effectType == "debuff" ? PvPHeroView.FightStance.DebuffOutro : PvPHeroView.FightStance.BuffOutro, info), Phase.Kind.ChildTriggerOutro);
                            ground.logDataList.Add(new PvPLogControl.PvPLogData(actor, PvPLogControl.Type.Battle, effectType == "debuff" ? PvPHeroView.FightStance.DebuffIntro : PvPHeroView.FightStance.BuffIntro, info));
                            // newPower must be boxed as long for the unboxing cast. It replaces
                            // the stored power on the target's side, keyed by its hero Uid.
                            if(effectTarget < ground.TEAM_SIZE)
                                attackerPower[actor.hero.Uid] = (long)info["newPower"];
                            else
                                defenderPower[actor.hero.Uid] = (long)info["newPower"];
                            break;

                        case "BreakEvent":
                            int breakActor = Convert.ToInt32(info["actor"]);
                            actor = breakActor < ground.TEAM_SIZE ? ground._heroA[breakActor] : ground._heroD[breakActor % ground.TEAM_SIZE];
                            // BreakStart is added only for the first break of a run; every break
                            // adds a Break move.
                            if (prevEvent != ev)
	                            p.AddMove(new Move(ground, actor, PvPHeroView.FightStance.BreakStart, info));
                            p.AddMove(new Move(ground, actor, PvPHeroView.FightStance.Break, info));
                            ground.logDataList.Add(new PvPLogControl.PvPLogData(actor, PvPLogControl.Type.Battle, PvPHeroView.FightStance.Break, info));
                            break;

                        // Opens a new phase without queuing the previous one.
                        case "BeginEvent":
                            p = new Phase();
                            break;

                        // Queues the current phase. Event names not listed here add nothing but
                        // still become prevEvent.
                        case "EndEvent":
                            _phases.Enqueue(p);
                            break;
                    }

                    prevEvent = ev;
                }
            }
        }

        /// <summary>
        /// Chains into another search only after a real fight, when PvPManager mode is None, the
        /// user has lives left and the streak is below pvpMaxArena.
        /// </summary>
        class FightOver : PvPGroundState {
            protected override void TransitionIn(State previous) {
                base.TransitionIn(previous);

                PvPGround.directToSearch = previous is Fight && PvPManager.mode == PvPManager.Mode.None && Game.instance.user.PvPLives > 0 && Game.instance.user.PvPStreak < Game.instance.data.constants.pvpMaxArena;
                foreach(var f in ground._heroes) {
                    // Called directly rather than through Utils.Fire, so each hero needs an
                    // onChangeFightStance handler attached.
                    f.onChangeFightStance(PvPHeroView.FightStance.End, null);
                }
            }

            /// <summary>
            /// mode is written to match the target state, so that state's own polling keeps the
            /// board there.
            /// </summary>
            protected override Result Update() {
                if(directToSearch) {
                    ground.mode = Mode.Search;
                    return Result.TransitionTo(new Search());
                }

                ground.mode = Mode.Idle;
                return Result.TransitionTo(new Idle());
            }
        }
        /// <summary>
        /// Board modes read by the states. Idle treats Idle and FightOver alike by staying put.
        /// </summary>
        public enum Mode {
			Idle,
			Edit,
			Search,
			WaitAck,
			Fight,
			FightOver
		}

		/// <summary>
		/// Selects team size: Solo is five a side and City fifteen. Only Solo spawns heroes in
		/// Init.
		/// </summary>
		public enum Size {
			Solo,
			City
		}
	}
}
