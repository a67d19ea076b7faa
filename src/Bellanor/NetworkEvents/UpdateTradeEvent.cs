/*
 * Updates one trade from the event data. An absent or false "isCity" entry picks the user's own
 * trades, and true picks the city trades.
 */
namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateTradeEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			Trade trade = null;
			bool isCity = data.ContainsKey("isCity") && (bool)data["isCity"];

			if (!isCity)
			{
				// "index" must hold a boxed long; a boxed int would fail this unboxing cast.
				trade = Game.instance.user.findTradeByIndex((long)data["index"]);
			}
			else
			{
				trade = Game.instance.user.findCityTradeByIndex((long)data["index"]);
			}

			trade.UpdateFrom(data);

			return base.Execute();
		}
	}
}
