/*
 * On entry, clears the selected module, shows the tavern layout and calls KeepAlive; Update always
 * returns Continue.
 */
using UnityEngine;

namespace Bellanor
{
	public class StateTavern : StateShopstory {

		protected override void TransitionIn(State previous)
		{
			GameModule.UnselectCurrent(true);
			Game.instance.views.SetLayout<LayoutTavern>();
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			return Result.Continue;
		}
	}
}
