/*
 * Applies each dictionary in the "trades" list to a trade chosen the same way as the single-trade
 * event. The "isCity" entry picks between the user's own trades and the city trades, and "index"
 * finds the trade.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateTradesEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("trades")]
		public List<object>trades;
		
		public override NetworkEventExecuteResult Execute()
		{
			foreach (object obj in trades) 
			{
				// Each entry must be a dictionary whose "index" is a boxed long; "isCity", when
				// present, must be a boxed bool.
				Dictionary<string, object> data = obj as Dictionary<string, object>;
				Trade trade = null;
				bool isCity = data.ContainsKey("isCity") && (bool)data["isCity"];

				if (!isCity)
				{
					trade = Game.instance.user.findTradeByIndex((long)data["index"]);
				}
				else
				{
					trade = Game.instance.user.findCityTradeByIndex((long)data["index"]);
				}

				trade.UpdateFrom(data);
			}

			return base.Execute();
		}
	}
}
