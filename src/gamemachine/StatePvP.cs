/*
 * PvP screen state: on entry it creates and initializes a PvPManager, sets the PvP layout and
 * calls KeepAlive; on exit it shuts the manager down.
 */
using UnityEngine;

namespace Bellanor
{
	public class StatePvP : StateShopstory {

		public PvPManager manager { get; private set; }

		protected override void TransitionIn(State previous)
		{
			manager = new PvPManager();
			manager.Initialize();
			Game.instance.views.SetLayout<LayoutPvP>();
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			return Result.Continue;
		}

		protected override void TransitionOut(State next)
		{
			manager.Shutdown();
			manager = null;
		}
	}
}
