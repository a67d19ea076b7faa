/*
 * Sets the user's Gold to the server's gold value, replacing the old amount. Execute uses only
 * gold, not tGold.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class GoldChangeEvent : NetworkEvent
    {
        [NetworkEventAttribute(Alias="gold")]
        public long gold;
        [NetworkEventAttribute(Alias="tGold")]
        public long totalGold;
        
        public GoldChangeEvent() : base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            Game.instance.user.Gold.value = this.gold;

            return NetworkEventExecuteResult.Stop;
        }
    }
}
