using System;
using System.Collections;
using UnityEngine;

namespace Bellanor
{
	// Coroutines that play an Animation clip and call back when it is over (also as extension methods
	// on Animation: anim.PlayWithOptions(clip, onComplete)).
	public static class AnimationUtils
	{
		public static IEnumerator PlayWithOptions(this Animation animation, string clipName, Action onComplete)
		{
			return PlayWithOptions(animation, PlayMode.StopSameLayer, clipName, null, onComplete);
		}

		// Plays the clip at the given speed (1: normal).
		public static IEnumerator PlayWithOptions(this Animation animation, string clipName, float speed, Action onComplete)
		{
			if (animation != null && animation[clipName] != null)
				animation[clipName].speed = speed;
			return PlayWithOptions(animation, PlayMode.StopSameLayer, clipName, null, onComplete);
		}

		public static IEnumerator PlayWithOptions(this Animation animation, PlayMode mode, string clipName, Action onStart, Action onComplete)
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

		// Plays the clip after the ones playing now; onStart when it starts, onComplete when it is over.
		public static IEnumerator PlayQueueWithOptions(this Animation animation, string clipName, Action onComplete, Action onStart = null)
		{
			if (animation != null)
			{
				var state = animation.PlayQueued(clipName, QueueMode.CompleteOthers);
				bool started = false;
				while (animation != null && state != null)
				{
					if (state.enabled)
					{
						if (!started)
							Utils.Fire(onStart);
						started = true;
					}
					else if (started || !animation.isPlaying)
						break;
					yield return null;
				}
				if (!started)
					Utils.Fire(onStart);
			}
			else
			{
				Utils.Fire(onStart);
			}
			Utils.Fire(onComplete);
		}
	}
}
