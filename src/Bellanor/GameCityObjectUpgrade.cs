/*
 * Adds a glow and a boost animation to an upgrade piece of a city building. The animator
 * controller is copied from a cloned building_anims object the first time StartBoostAnim runs.
 * StopBoostAnim only disables the components, so a later start reuses them.
 */
using UnityEngine;

namespace Bellanor
{
    public class GameCityObjectUpgrade : MonoBehaviour
    {
        private const string BOOST_ANIM_NAME = "BoostActive";
        private UIGlow _uiGlow;
        private Animator _animator;
        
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
        /// Before any StartBoostAnim, _animator is still null here. This only re-fires the trigger
        /// and does not restart a state.
        /// </summary>
        public void ResetTrigger()
        {
            _animator.ResetTrigger(BOOST_ANIM_NAME);
            _animator.SetTrigger(BOOST_ANIM_NAME);
        }
    }
}
