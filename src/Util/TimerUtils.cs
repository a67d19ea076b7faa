using System;
using System.Collections;
using UnityEngine;

namespace Bellanor
{
	// Delays: a coroutine that calls back after some seconds, and a machine State that waits before the next one.
	public static class TimerUtils
	{
		public static IEnumerator CallbackIn(float seconds, Action callback)
		{
			yield return new WaitForSeconds(seconds);
			Utils.Fire(callback);
		}

		// Waits the given seconds, then goes on to the given state.
		public class CallbackInState : State
		{
			private readonly float _seconds;
			private readonly State _next;
			private float _startTime;

			public CallbackInState(float seconds, State next)
			{
				_seconds = seconds;
				_next = next;
			}

			protected override void TransitionIn(State previous)
			{
				_startTime = Time.time;
			}

			protected override Result Update()
			{
				if (Time.time - _startTime >= _seconds)
					return Result.TransitionTo(_next);
				return Result.Continue;
			}
		}
	}
}
