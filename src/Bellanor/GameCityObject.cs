/*
 * A clickable city building that keeps its renderers depth-sorted by height and can play a boost
 * animation. Setting isDirty makes the next Update recompute the sorting orders; Start sets it, so
 * the first frame always sorts. Clicks raise onClick unless the user limits clicks to a building
 * with another name. The glow and the animator are added only on the first StartBoostAnim.
 */
using UnityEngine;

namespace Bellanor
{
    public class GameCityObject : InputBehaviour
    {
        public event System.Action<GameCityObject> onClick;
        
        private UIGlow _uiGlow;
        private Animator _animator;
        
        private ViewCityMap.ObjectInfo _buildingInfo;
        public ViewCityMap.ObjectInfo buildingInstance
        {
            get { return _buildingInfo; }
            set
            {
                _buildingInfo = value;
                
            }
        }

        public bool isDirty { get; set; }

        protected override void Start()
        {
            base.Start();
            _renderer = GetComponent<Renderer>();
            isDirty = true;
        }
        
        private Renderer _renderer;

        private const string BOOST_ANIM_NAME = "BoostActive";
        
        private void InitAnims()
        {
            if (_uiGlow == null)
            {
                _uiGlow = gameObject.AddComponent<UIGlow>();
                _animator = gameObject.AddComponent<Animator>();
                var animObj = Game.instance.assets.CloneGameObject("building_anims");
                animObj.transform.SetParent(transform, false);
                _animator.runtimeAnimatorController = animObj.GetComponent<Animator>().runtimeAnimatorController;
            }
        }
        

        private void Update()
        {
            if (isDirty)
            {
                isDirty = false;
                // Lower objects get higher orders so they draw in front: at y = 10 the order is
                // -5010, and at y = -3 it is -4997.
                _renderer.sortingOrder = -5000 - (int)transform.position.y;

                foreach (var renderer in GetComponentsInChildren<Renderer>())
                {
                    if (renderer && renderer.gameObject)
                    {
                        // Upgrade overlays draw just above the building, and other child renderers
                        // just below it.
                        if (renderer.GetComponent<GameCityObjectUpgrade>() != null)
                            renderer.sortingOrder = _renderer.sortingOrder + 1;
                        else
                            renderer.sortingOrder = _renderer.sortingOrder - 1;
                    }
                }
            }
        }

        protected override void OnInputMouseUpAsButton()
        {
            // A null ForceBuildingClick lets every building fire; otherwise only the building
            // whose info name matches fires.
            if (Game.instance.user.ForceBuildingClick == null || Game.instance.user.ForceBuildingClick == _buildingInfo.name)
                Utils.Fire(onClick, this);
        }

        public void StartBoostAnim()
        {
            InitAnims();
            _uiGlow.enabled = true;
            _animator.enabled = true;
            _animator.SetTrigger(BOOST_ANIM_NAME);
        }

        public void StopBoostAnim()
        {
            if (_uiGlow != null)
            {
                _uiGlow.enabled = false;
                _animator.enabled = false;
            }
        }

        /// <summary>
        /// StartBoostAnim must have run first, because _animator stays null until InitAnims creates
        /// it. This also restarts the Boosted state from its beginning.
        /// </summary>
        public void ResetTrigger()
        {
            _animator.ResetTrigger(BOOST_ANIM_NAME);
            _animator.SetTrigger(BOOST_ANIM_NAME);
            _animator.Play("Boosted", 0, 0f);
        }
    }
}
