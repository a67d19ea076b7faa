/*
 * Initializes the native layer, then moves the game machine straight to the login state.
 */
using UnityEngine;

namespace Bellanor {
	public class CheckPermission : State
	{
		protected override void TransitionIn(State previous)
		{
			BellanorNative.Init();
			Game.instance.gameMachine.TransitionTo<StateLogin>();
		}
	}
}
