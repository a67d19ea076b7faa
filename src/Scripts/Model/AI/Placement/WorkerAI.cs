/*
 * Runs a workshop worker. On start it idles or resumes its module; when a Worker matches aiName
 * and Game.instance.visiting is false, it subscribes to that worker's changes and creates a
 * level-up control. StartWork paths to the module's anchor tile and marks the module used. Arrival
 * switches to the back view, plays the working animation, turns on particles and replays back
 * particles on each Spine event. StopWork releases the module and walks to a free workshop node.
 * The level-up control shows while the worker's free value is above zero, but only when the XP
 * control is absent or on standby.
 */
using UnityEngine;
using Spine.Unity;

namespace Bellanor
{
    public class WorkerAI : BaseAI
    {

        const string WORKING_ANIM = "working";

        public WorkerLevelUpControl workerLevelUpControlPrefab;
        private WorkerLevelUpControl _workerLevelUpControl;

        private Worker _worker;



        private GameModule _workingModule;
        /// <summary>
        /// Set by StartWork and cleared by StopWork; while it is set, MoveElsewhere does nothing.
        /// </summary>
        public GameModule workingModule { get { return _workingModule; } }

        // Prevents any particles if the ai wants to be hidden after a module has been moved on worker's head
        private bool _visible = true;

        void Awake()
        {
            _createAiBubble = false;
        }

        protected override void OnStart()
        {
            if (_workingModule == null)
            {
                SetFrontVisible();
                PlayAnimation(IDLE_ANIM);
            }
            else
            {
                StartWork(_workingModule);
            }

            // When no worker matches, or Game.instance.visiting is true, no handler is added and
            // no level-up control is created.
            _worker = Game.instance.user.FindWorkerByUid(aiName);
            if (_worker != null && !Game.instance.visiting)
            {
                _worker.callbackContext.onChanges += OnWorkerChange;

                _workerLevelUpControl = Control.Clone<WorkerLevelUpControl>(workerLevelUpControlPrefab, false);
                _workerLevelUpControl.worker = _worker;
                _workerLevelUpControl.transform.SetParent(transform, false);

                // Runs the change handler once so the level-up control starts in the right state.
                OnWorkerChange(null, null);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_worker != null)
            {
                _worker.callbackContext.onChanges -= OnWorkerChange;
            }
        }

        public void StartWork(GameModule module)
        {
            _workingModule = module;
            // The target tile is the module's position plus its anchor; for example, (4,2) + (1,0)
            // gives (5,2).
            Vector2i endPos = module.IsoPosition + module.anchor;
            
            if (Game.instance.visiting)
            {
                // After this teleport the start equals endPos, so the else branch below runs
                // arrival at once.
                Teleport(endPos);
            }

            Vector2i start = new Vector2i(_isoX,_isoY);

            if (endPos != start)
            {
                currentPath = floor.FindPath(start, endPos, this);
            }
            else
            {
                // Already on the tile: arrival runs directly without a path.
                currentPath = null;
                OnArrivedAtTarget();
            }

            module.currentlyUsed = true;
        }

        public void StopWork()
        {
            SetFrontVisible();
            // The front view is restored even when no module was in use.
            if (_workingModule == null) return;
            _workingModule.currentlyUsed = false;
            _workingModule = null;

            if (_backFx != null)
            {
                _backFx.particlesFx.SetActive(false);
            }
            if (_frontFx != null)
            {
                _frontFx.particlesFx.SetActive(false);
            }

            // After releasing the module, the worker walks to a free workshop node.
            NavMeshNode node = floor.GetFreeNavNode(eFloorId.eWorkshop, this);
            currentPath = floor.FindPath(new Vector2i(_isoX, _isoY), node.isoPosition, this);
        }

        public override void ActivateBubble(bool activate)
        {
            // Only the level-up control is toggled here.
            if (_workerLevelUpControl != null)
            {
                _workerLevelUpControl.gameObject.SetActive(activate);
            }
        }

        protected override void OnArrivedAtTarget()
        {
            // Arrival is ignored when no module is assigned or the AI has not started, so ordinary
            // walks end without the working setup.
            if (_workingModule == null || !IsStarted()) return;
            SetBackVisible();
            PlayAnimation(WORKING_ANIM);
            Spine.AnimationState state = _backAnimation.state;
            state.Event += OnWorkingEvent;
            if (_backFx != null)
            {
                _backFx.particlesFx.SetActive(true);
            }
            if (_frontFx != null)
            {
                _frontFx.particlesFx.SetActive(true);
            }

            // The worker faces the same way as the module.
            UpdateFlip(_workingModule.flipped);
        }

        protected override eFloorId GetDefaultFloor()
        {
            return eFloorId.eWorkshop;
        }

        public override void MoveElsewhere()
        {
            if (_workingModule != null) return;
            base.MoveElsewhere();
        }

        protected override void OnColorChange(Color c)
        {
            base.OnColorChange(c);
            if (_workerLevelUpControl != null)
            {
                _workerLevelUpControl.SetColor(c);
            }

            // Particles and the XP control count as visible only above 0.95 alpha; for example,
            // 0.9 hides them.
            _visible = c.a > 0.95;

            if (_workerXpControl != null)
            {
                _workerXpControl.gameObject.SetActive(_visible);
            }
        }

        private void OnWorkingEvent(Spine.AnimationState state, int trackIndex, Spine.Event e)
        {
            // Bursts the back particles on each Spine event of the working animation, unless the
            // worker is faded out.
            if (_backFx != null && _visible)
            {
                _backFx.particlesFx.GetComponent<ParticleSystem>().Play(true);
            }
        }

        protected override void OnInputMouseUpAsButton()
        {
            // Worker details open only when CanClick allows and Game.instance.visiting is false.
            if (!CanClick() || Game.instance.visiting)
                return;

            if (_worker != null)
            {
                ViewDetail viewDetail = Game.instance.views.ViewCreate<ViewDetail>();
                viewDetail.worker = _worker;
                viewDetail.ViewShow();
            }
        }

        private void OnWorkerChange(object sender, CallbackArgs e)
        {
            // While the XP control is busy, the level-up control is left as it is;
            // OnXpControlStateChange re-runs this check at standby.
            if (_workerXpControl == null || _workerXpControl.state == WorkerXpControl.ControlState.StandBy)
            {
                if (_worker != null && _worker.free > 0)
                {
                    _workerLevelUpControl.FadeIn();
                }
                else if (_workerLevelUpControl != null && _workerLevelUpControl.gameObject.activeInHierarchy)
                {
                    _workerLevelUpControl.FadeOut();
                }
            }
        }

        protected override void OnXpControlStateChange()
        {
            // Fading in the XP control hides the level-up control so the two do not overlap.
            if (_workerXpControl.state == WorkerXpControl.ControlState.FadeIn && _workerLevelUpControl != null)
            {
                _workerLevelUpControl.FadeOut();
            }

            if (_workerXpControl.state == WorkerXpControl.ControlState.StandBy)
            {
                OnWorkerChange(null, null);
            }
        }
    }
}
