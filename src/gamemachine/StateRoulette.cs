/*
 * Roulette screen state: on entry it sets the roulette layout and calls KeepAlive, then stays
 * idle.
 */
using UnityEngine;

namespace Bellanor
{
	public class StateRoulette : StateShopstory {

		protected override void TransitionIn(State previous)
		{
			Game.instance.views.SetLayout<LayoutRoulette>();
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			return Result.Continue;
		}
	}
}
