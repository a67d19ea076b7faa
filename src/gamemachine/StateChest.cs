/*
 * On entry, clears the fullscreen window stack, switches to the chest layout and keeps the game
 * alive; each update just continues.
 */
using UnityEngine;

namespace Bellanor
{
	public class StateChest : State {

		protected override void TransitionIn(State previous)
		{
			WindowManager.instance.stacksManager.fullscreenStack.RemoveAllWindow(0);
			Game.instance.views.SetLayout<LayoutChest>();
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			return Result.Continue;
		}


		protected override void TransitionOut(State next)
		{

		}
	}
}
