/*
 * Applies the event data to the visitor at the given index. Unlike the enter event, it does not
 * call Reset first.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class VisitorUpdateEvent : NetworkEvent
    {
        [NetworkEventAttributeAlias("index")]
        public long index;

        public override NetworkEventExecuteResult Execute()
        {
            var visitor = Game.instance.user.FindVisitorByIndex(index);
            visitor.UpdateFrom(data);
			return base.Execute();
        }
    }
}
