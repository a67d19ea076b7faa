/*
 * Sets the user's Energy directly to the server's energy value, replacing the old value rather
 * than adding to it.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class EnergyChangeEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="energy")]
        public long energy;

        public EnergyChangeEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            Game.instance.user.Energy.Set(this.energy);
            return base.Execute();
        }

    }
}
