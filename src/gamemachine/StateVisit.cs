/*
 * Entering starts the visit with the data given to the constructor and calls KeepAlive, leaving
 * stops that visit again, and Update always returns Continue.
 */
using UnityEngine;

namespace Bellanor
{
	// Visiting another player's shop (UpdateVisitingUser).
	public class StateVisit : StateShopstory {

		private UpdateVisitingUser _visit;

		public StateVisit(UpdateVisitingUser visit)
		{
			_visit = visit;
		}

		protected override void TransitionIn(State previous)
		{
			Game.instance.StartVisitUser(_visit);
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			return Result.Continue;
		}

		protected override void TransitionOut(State next)
		{
			Game.instance.StopVisitUser();
		}
	}
}
