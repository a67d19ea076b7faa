/*
 * On entry, shows the workshop layout and calls KeepAlive; Update always returns Continue.
 */
using UnityEngine;

namespace Bellanor
{
	public class StateWorkshop : StateShopstory {

		protected override void TransitionIn(State previous)
		{
			Game.instance.views.SetLayout<LayoutWorkshop>();
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			return Result.Continue;
		}
	}
}
