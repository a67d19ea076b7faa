/*
 * Makes a Spine skeleton part follow the animations of the nearest BaseAI on its own object or any
 * ancestor. Start finds that AI and subscribes to its onPlayAnim, and OnDestroy unsubscribes.
 */
using UnityEngine;

namespace Bellanor
{
    public class AnimatedPart : MonoBehaviour {
        
        BaseAI _ai;
        Spine.Unity.SkeletonAnimation _skeleton;
        // Use this for initialization
        void Start ()
        {
            _skeleton = GetComponent<Spine.Unity.SkeletonAnimation>();
            _ai = FindAiInParent(transform);
            if (_ai != null)
            {
                _ai.onPlayAnim += OnPlayAnim;
            }
        }

        /// <summary>
        /// Recursive walk up the hierarchy; it returns null once it passes the root without finding
        /// a BaseAI.
        /// </summary>
        private BaseAI FindAiInParent(Transform root)
        {
            if (root == null)
            {
                return null;
            }
            BaseAI ai = root.GetComponent<BaseAI>();
            if (ai != null)
            {
                return ai;
            }
            return FindAiInParent(root.parent);
        }

        private void OnPlayAnim(string animName)
        {
            // Names missing from this part's skeleton are ignored, so a part that lacks an
            // animation keeps its current one.
            if(_skeleton.skeleton != null && _skeleton.skeleton.Data.FindAnimation(animName) != null)
            {
                var track = _skeleton.state.SetAnimation(0, animName, true);
                track.time = 0;
                _skeleton.skeleton.SetToSetupPose();
            }
        }

        void OnDestroy()
        {
            if (_ai != null)
            {
                _ai.onPlayAnim -= OnPlayAnim;
            }
        }
    }
}
