using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Put on a window control: the animation clips its stack plays when the window opens and closes.
	/// </summary>
	public class WindowTransition : MonoBehaviour
	{
		public AnimationClip transitionIn;
		public AnimationClip transitionOut;
	}
}
