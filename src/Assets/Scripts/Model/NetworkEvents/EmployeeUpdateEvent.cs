/*
 * Looks up the user's employee at the given index and refreshes it from the whole payload before
 * returning the base result.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class EmployeeUpdateEvent: NetworkEvent
    {
        [NetworkEventAttribute(Alias="index")]
        public long index;

        public EmployeeUpdateEvent(): base()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {
            Employee employee =  Game.instance.user.FindEmployeeByIndex(this.index);
            employee.UpdateFrom(this.data);
            
            
            return base.Execute();
        }
    }
}
