/*
 * Drives a shop visitor from arrival to departure. On start, a pass-by visitor walks straight out.
 * Otherwise the AI looks up the Visitor whose uid equals aiName and either enters the shop or
 * leaves if there is no such visitor. Arrival enables clicks, shows the request bubble and creates
 * a reaction bubble. If the user cannot yet speak to visitors, the request bubble waits and
 * OnUpdate polls until speaking is allowed. A successful transaction only sets flags: the fist
 * bump starts in OnEnable once no view transition runs, and leaving happens in OnDisable or after
 * the fist bump. The Visitor handlers are added once in InitCallbacks and removed either when the
 * visitor goes out or in OnDestroy.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Linq;

namespace Bellanor
{
    public class VisitorAI : BaseAI
    {
        public delegate void OnAiArrivedInShop();

        public GameObject AiCoinsTarget;

        public bool teleport = false;

        private Visitor _visitor;
        /// <summary>
        /// Becomes true on arrival and false once the visitor record no longer matches _uid.
        /// </summary>
        private bool _canClick = false;
        /// <summary>
        /// The uid captured when the callbacks are first set up; OnVisitorChanges compares against
        /// it to tell whether the visitor is still the same one.
        /// </summary>
        private string _uid;
        private bool _passBy = false;

        // Field used to hide the bubble of the AI until the user tutorial is finish.
        private bool _checkScaleIn = false;
        // Field used to force the visitor to go out already doing the fist bump.
        private bool _forceIdle = false;
        /// <summary>
        /// Set by OnTransactionSucceed and consumed by OnDisable.
        /// </summary>
        private bool _shouldGoOutAndDestroy;
        /// <summary>
        /// Set by OnTransactionSucceed and consumed by the next OnEnable that runs outside a view
        /// transition.
        /// </summary>
        private bool _startFistBump;

        /// <summary>
        /// Raised when a visitor with a request arrives while the user cannot yet speak to
        /// visitors.
        /// </summary>
        public static OnAiArrivedInShop onAiArrivedInShop;

        public VisitorReactionBubbleControl visitorReactionBubblePrefab;
        private VisitorReactionBubbleControl _visitorReactionBubbleControl;

        public Visitor visitor {
            get { return _visitor; }
        }

        public bool passBy
        {
            get { return _passBy; }
            // Setting true turns off bubble creation, but setting false does not turn it back on.
            set
            {
                _passBy = value;
                if (_passBy) _createAiBubble = false;
            }
        }

        void Awake() {
            _pooled = true;
            _hasXpControl = false;
        }

        protected override void OnStart()
        {
            if (passBy)
            {
                GoOutAndDestroy(goOutPos);
			}
			else {
				// SingleOrDefault returns null when no visitor matches and throws when more than
				// one visitor has this uid.
				Visitor v = Game.instance.currentShopUser.Visitors.SingleOrDefault(x => x.Uid.value == aiName);
				if (v != null) {
					VisitorGoInShop(v);
				} else {
                    GoOutAndDestroy(goOutPos);
				}
            }
        }

        /// <summary>
        /// Like VisitorGoInShop, but it keeps any existing path and has no teleport fallback when
        /// no path is found.
        /// </summary>
        public void SetPathToGoInShop(Visitor visitor)
        {
            InitCallbacks(visitor);

            if (currentPath == null)
            {
                NavMeshNode node = floor.GetFreeNavNode(eFloorId.eShop, this);
                currentPath = floor.FindPath(new Vector2i(_isoX, _isoY), node.isoPosition, this);
            }
        }

        public void VisitorGoInShop(Visitor visitor)
        {
            InitCallbacks(visitor);
            // Teleport mode skips walking. OnArrivedAtTarget runs while teleport is still true, so
            // its bubble pops in instead of scaling, and the flag is cleared afterwards so it
            // applies only once.
            if (teleport)
            {
                if (!Game.instance.visiting) OnArrivedAtTarget();
                PlayAnimation(IDLE_ANIM);
                teleport = false;
            }
            else if (currentPath == null || _destroyWhenOnTarget)
            {
                NavMeshNode node = floor.GetFreeNavNode(eFloorId.eShop, this);
                currentPath = floor.FindPath(new Vector2i(_isoX, _isoY), node.isoPosition, this);
                // When no path exists, the visitor jumps to the chosen free node and is treated as
                // arrived.
                if (currentPath == null)
                {
                    Teleport(node.isoPosition);
                    if (!Game.instance.visiting) OnArrivedAtTarget();
                    PlayAnimation(IDLE_ANIM);
                }
            }

            if (_visitorReactionBubbleControl != null)
            {
                _visitorReactionBubbleControl.FadeOut();
            }

            _destroyWhenOnTarget = false;
        }

        private void InitCallbacks(Visitor visitor)
        {
            // Handlers are added only for the first Visitor, which keeps repeated calls from
            // subscribing twice.
            if (_visitor == null)
            {
                _visitor = visitor;
                _visitor.onTransactionSucceed += OnTransactionSucceed;
				_visitor.callbackContext.onChanges += OnVisitorChanges;
				_uid = _visitor.Uid;
            }

            if (_bubble != null)
            {
                // Removing before adding keeps the click handler registered exactly once when this
                // runs again.
                _bubble.OnClick -= OnInputMouseUpAsButton;
                _bubble.OnClick += OnInputMouseUpAsButton;
                _bubble.UpdateInnerImage(_visitor.RequestedUid + "_icon");

                if (_visitor.Type == "seller")
                {
                    _bubble.bubbleImage.color = new Color(1, 0.945f, 0.5f);
                }
                else
                {
                    // Non-sellers reset to white, in case a pooled bubble still holds the seller
                    // tint.
                    _bubble.bubbleImage.color = new Color(1, 1, 1);
                    // A countdown is shown only when a leave time is set.
                    if (_visitor.LeaveAt > 0)
                    {
                        _bubble.SetTimerMode(true, _visitor.SecondsLeaveIn.Get());
                    }
                }
            }
        }

        protected override eFloorId GetDefaultFloor()
        {
            return eFloorId.eShop;
        }

        void OnEnable()
        {
            bool isInTransition = Game.instance.views.IsInTransition();

            // Enabled during a view transition while a walk is running: the walk is skipped, so
            // the visitor either disappears if it was leaving or snaps to the last node of its
            // path.
            if (currentPath != null && isInTransition)
            {
                if (_destroyWhenOnTarget)
                {
                    InternalDestroy(true);
                    return;
                }

                Teleport(currentPath.Last.Value);
                if (!passBy)
                {
                    OnArrivedAtTarget();
                }
                SetFrontVisible();
                PlayAnimation(IDLE_ANIM);
            }

            // The fist bump is postponed until the AI is enabled with no transition running.
            if (!isInTransition && _startFistBump)
            {
                StartCoroutine(FistPumpCountDown());
                _startFistBump = false;
            }
        }

        void OnDisable()
        {
            // Leaving after a transaction is carried out here, and the flag is cleared so it
            // happens only once.
            if (_shouldGoOutAndDestroy)
            {
                VisitorGoOutAndDestroy();
                _shouldGoOutAndDestroy = false;
            }
        }

        protected override void Destroying()
        {
            if (_visitorReactionBubbleControl != null)
            {
                GameObject.Destroy(_visitorReactionBubbleControl);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_visitor != null)
            {
                _visitor.callbackContext.onChanges -= OnVisitorChanges;
                _visitor.onTransactionSucceed -= OnTransactionSucceed;
                _visitor = null;
            }

            if (_bubble != null)
            {
                _bubble.OnClick -= OnInputMouseUpAsButton;
            }
        }

        private void OnTransactionSucceed()
        {
            // Clearing the path lets OnFistPumpFinish see no path and send the visitor out.
            // _forceIdle keeps OnVisitorChanges from starting a second departure meanwhile.
            currentPath = null;
            _forceIdle = true;
            _startFistBump = true;
            _shouldGoOutAndDestroy = true;
        }

        IEnumerator FistPumpCountDown()
        {
            // Half a second passes before the fist-bump animation starts.
            yield return new WaitForSeconds(0.5f);
            // Plays the front-skeleton fist pump once, then calls OnFistPumpFinish.
            PlayAnimationOnce(FISTPUMP_ANIM, eSkeletonType.eFront, OnFistPumpFinish, 1);
            _visitorReactionBubbleControl.FadeIn(true);
        }

        void VisitorGoOutAndDestroy()
        {
            // Unsubscribing first means later changes to the Visitor object cannot trigger this
            // departure again.
            if (_visitor != null)
            {
                _visitor.onTransactionSucceed -= OnTransactionSucceed;
                _visitor.callbackContext.onChanges -= OnVisitorChanges;
                _visitor = null;
            }

            GoOutAndDestroy(goOutPos);
            _forceIdle = false;
        }

        void OnFistPumpFinish()
        {
            // Leaves only when no path is set, for example after OnTransactionSucceed cleared it.
            if (currentPath == null)
            {
                VisitorGoOutAndDestroy();
            }
        }

        private void OnVisitorChanges(object sender, CallbackArgs e)
        {
            // The visitor counts as gone when it is null, its uid is null, or its uid differs from
            // the one captured in InitCallbacks.
            if (_visitor == null || _visitor.Uid.value == null || _visitor.Uid.value != _uid)
            {
                _canClick = false;
                if( _bubble == null || _bubble.gameObject == null)
                {
                    Debug.Log("Invalid bubble");
                }
                else
                {
                    _bubble.ScaleOut();
                }

                // After a transaction, _forceIdle keeps the visitor in place for the fist bump;
                // otherwise it leaves now and shows its reaction bubble.
                if (!_forceIdle)
                {
                    VisitorGoOutAndDestroy();

                    if (_visitorReactionBubbleControl != null)
                    {
                        _visitorReactionBubbleControl.FadeIn(false);
                    }
                }
            }
            else
            {
                if (_bubble != null)
                {
                    // Same visitor: only the requested item icon is refreshed.
                    _bubble.UpdateInnerImage(_visitor.RequestedUid + "_icon");
                }
            }
        }

        protected override void OnInputMouseUpAsButton()
        {
            // Clicks are ignored before arrival, when CanClick refuses, or while any UI window
            // layer is open.
            if (!_canClick || !CanClick() || WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
                return;

            ViewDialog viewDialog = Game.instance.views.ViewCreate<ViewDialog>();
            viewDialog.visitor = _visitor;
            viewDialog.ViewShow();
        }

        protected override void OnArrivedAtTarget()
        {
            base.OnArrivedAtTarget();

            _canClick = true;

            // The request bubble and the reaction bubble appear only if the visitor requests
            // something and Game.instance.visiting is false.
            if (_visitor.RequestedUid != null && !Game.instance.visiting)
            {
                if (!Game.instance.user.CanSpeakToVisitor())
                {
                    // Defers the bubble; OnUpdate shows it once CanSpeakToVisitor turns true.
                    _checkScaleIn = true;
                    if (onAiArrivedInShop != null)
                    {
                        onAiArrivedInShop();
                    }  
                }
                else if(_bubble != null)
                {
                    if(teleport)
                    {
                        _bubble.PopIn();
                    }
                    else
                    {
                        _bubble.ScaleIn();
                    }
                }

                // A new reaction bubble is cloned on each arrival and placed as a child of this
                // AI.
                _visitorReactionBubbleControl = Control.Clone<VisitorReactionBubbleControl>(visitorReactionBubblePrefab);
                _visitorReactionBubbleControl.gameObject.transform.SetParent(transform, false);
                if (visitor != null)
                {
                    _visitorReactionBubbleControl.visitorUid = visitor.Uid;
                }
            }
        }

        protected override void OnUpdate()
        {
            // Checked every frame until the deferred bubble can be shown, then the flag stops the
            // checks.
            if (_checkScaleIn && visitor != null && Game.instance.user.CanSpeakToVisitor())
            {
                _bubble.ScaleIn();
                _checkScaleIn = false;
            }

            base.OnUpdate();
        }

        protected override void OnColorChange(Color c)
        {
            foreach (Transform child in _frontAnimation.transform)
            {
                // Exact comparison: children show only at full opacity, so an alpha of 0.99
                // already hides them.
                child.gameObject.SetActive(c.a == 1);

            }
            foreach (Transform child in _backAnimation.transform)
            {
                child.gameObject.SetActive(c.a == 1);
            }

            if (_visitorReactionBubbleControl != null)
            {
                _visitorReactionBubbleControl.SetColor(c);
            }
        }
    }
}
