/*
 * References for a chest: its animation, three clips and item popup.
 */
using UnityEngine;

namespace Bellanor
{
	public class Chest : MonoBehaviour
	{
		public Animation anim;
		public AnimationClip idleAnim;
		public AnimationClip openAnim;
		public AnimationClip itemPopupAnim;
		public GameObject itemPopup;
	}
}
