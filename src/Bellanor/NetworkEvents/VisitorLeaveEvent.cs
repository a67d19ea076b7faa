/*
 * Clears the visitor at the given index with Reset, but only when it has a Uid. A leave event for
 * a slot that is already empty therefore changes nothing.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class VisitorLeaveEvent : NetworkEvent
    {
        [NetworkEventAttributeAlias("index")]
        public long index;

        public override NetworkEventExecuteResult Execute()
        {
            var visitor = Game.instance.user.FindVisitorByIndex(index);
            if (visitor.Uid != null)
            {
                visitor.Reset();
            }

			return base.Execute();
        }
    }
}
