/*
 * Runs one hero slot on the PvP screen: it holds the slot's scene references and callbacks, and
 * hands its mode, hero and reset logic to a PvPHeroModel created in Awake. Start links the
 * collider's click to onClick and then calls the model's Init. For slot 0, when the user has not
 * yet set up PvP, Start also marks the model as in tutorial and fires onClick at once. OnDestroy
 * removes the collider hook and shuts the model down.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class PvPHero : InputBehaviour
    {
        #region Enums
        public enum HeroType
        {
            Attacker,
            Defender
        }

        public enum Mode
        {
            Idle,
            Edit,
            Search,
            WaitAck,
            Fight
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// Created in Awake, so mode, hero and Reset fail with a null model if used before Awake
        /// runs.
        /// </summary>
        private PvPHeroModel _model;
        #endregion

        #region Public Fields
        #region UI
        public RectTransform content;
        public RectTransform spineContent;
        public RectTransform bubbleContent;
        /// <summary>
        /// The model's Wake state uses entry 0 when the slot has no hero and entry 1 when it has
        /// one.
        /// </summary>
        public RectTransform[] locations;

        public PvPHeroFx heroFx;

        public PvPHeroHud heroHud;
        public PvPHeroCollider heroCollider;
        #endregion

        #region Callbacks
        /// <summary>
        /// The model's Fight state subscribes to these two while fighting and passes the values on
        /// to its view; outside code invokes them.
        /// </summary>
        public Action<PvPHeroView.FightStance, object> onChangeFightStance;
        public Action<PvPHeroView.NavTarget> onChangeNavTarget;
        #endregion
        #endregion

        #region Properties
        public HeroType heroType { get; set; }
        /// <summary>
        /// Outside code sets this, and the model's states read it on each update to decide when to
        /// switch state.
        /// </summary>
        public Mode mode { get { return _model.mode; } set { _model.mode = value; } }
        public Customer hero { get { return _model.hero; } set { _model.hero = value; } }

        public int index { get; set; }
        #endregion

        #region Callbacks
        /// <summary>
        /// Fired by the model's ResetHero with the uid of a picked hero that is already listed in
        /// the edit team.
        /// </summary>
        public Action<string> onResetHero { get; set; }
        public Action onHeroChanged { get; set; }
        public Action onEdit { get; set; }
        public Action onActionFinished { get; set; }
        public Action onClick { get; set; }
        public Action onLongPress { get; set; }
        #endregion

        /// <summary>
        /// The model's hero setter pushes a new hero to the view only while this is true.
        /// </summary>
        public bool isInit { get; set; }

        #region Public Methods
        public void Reset()
        {
            _model.Reset();
        }
        #endregion

        #region Unity Methods
        void Awake()
        {
            _model = new PvPHeroModel(this);
        }

        protected override void Start()
        {
            base.Start();

            heroCollider.hero = this;
            heroCollider.onClick += OnColliderClick;

            _model.Init();

            // The tutorial flag makes the Idle state send even an attacker to the Spawn nav
            // target. onClick reaches only the handlers attached at this point.
            if (index == 0 && !Game.instance.user.HasSetupPvP())
            {
                _model.isTutorial = true;
                Utils.Fire(onClick);
            }
        }

        void OnDestroy()
        {
            heroCollider.onClick -= OnColliderClick;

            // The null check, together with clearing the field, makes a second teardown skip
            // Shutdown.
            if (_model != null)
            {
                _model.Shutdown();
                _model = null;
            }
        }
        #endregion

        #region Private Methods
        void OnColliderClick()
        {
            Utils.Fire(onClick);
        }
        #endregion
    }
}
