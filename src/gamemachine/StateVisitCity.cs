/*
 * Entering starts the visit of the city given to the constructor and calls KeepAlive; leaving
 * calls StopVisitCity, and Update always returns Continue.
 */
using UnityEngine;

namespace Bellanor
{
	// Visiting another city.
	public class StateVisitCity : StateShopstory {

		private City _city;

		public StateVisitCity(City city)
		{
			_city = city;
		}

		protected override void TransitionIn(State previous)
		{
			Game.instance.StartVisitCity(_city);
			Game.instance.KeepAlive();
		}

		protected override Result Update()
		{
			return Result.Continue;
		}

		protected override void TransitionOut(State next)
		{
			Game.instance.StopVisitCity();
		}
	}
}
