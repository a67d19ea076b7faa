using System;
using System.Collections;
using UnityEngine;

namespace Bellanor
{
	// Coroutines that play an Animation clip and call back when it is over.
	public static class AnimationUtils
	{
		public static IEnumerator PlayWithOptions(Animation animation, string clipName, Action onComplete)
		{
			return PlayWithOptions(animation, PlayMode.StopSameLayer, clipName, null, onComplete);
		}

		public static IEnumerator PlayWithOptions(Animation animation, PlayMode mode, string clipName, Action onStart, Action onComplete)
		{
			if (animation != null)
			{
				animation.Play(clipName, mode);
				Utils.Fire(onStart);
				while (animation != null && animation.IsPlaying(clipName))
					yield return null;
			}
			else
			{
				Utils.Fire(onStart);
			}
			Utils.Fire(onComplete);
		}
	}
}
