/*
 * Refreshes a slot from the event's data. An index of zero or more selects that regular slot, and
 * a negative index selects the user's ModuleUpgrade slot.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class SlotUpdateEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("index")]
		public long index;
		
		public SlotUpdateEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			if(index >= 0)
			{
				Slot slot = Game.instance.user.FindSlotByIndex(index);
				slot.UpdateFrom(data);
			}
			else
			{
				Game.instance.user.ModuleUpgrade.UpdateFrom(data);
			}
			return base.Execute();
		}
	}
}
