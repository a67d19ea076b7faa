/*
 * Warns that a trade no longer exists. For the player's own trade, the text key is
 * "warning_my_trade_buy" or "warning_my_trade_fulfill", chosen by isLastActionPurchase. Other
 * trades get the generic warning.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class TradeAlreadyGoneEvent : NetworkEvent
	{
        /// <summary>
        /// Static and shared by all instances. It is only read here, so it must hold the right
        /// value before this event executes.
        /// </summary>
        public static bool isLastActionPurchase = false;

        [NetworkEventAttributeAlias("isMyTrade")]
		public bool isMyTrade;

		public TradeAlreadyGoneEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			if(isMyTrade)
			{
                var text = isLastActionPurchase ? "buy" : "fulfill";
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_my_trade_" + text), InfoPanel.MessageType.Error);
			}
			else
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("warning_trade_gone"), InfoPanel.MessageType.Error);
			}
            return base.Execute();
		}
	}
}
