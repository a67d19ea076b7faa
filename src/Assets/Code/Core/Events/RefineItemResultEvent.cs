/*
 * On a refine result, ends crafting on the slot at the given index. Although the class derives
 * from SequentialNetworkEvent, it overrides Execute and returns Stop directly.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class RefineItemResultEvent : SequentialNetworkEvent
	{
		[NetworkEventAttributeAlias("slot")]
		public long slotIndex;
		
		[NetworkEventAttributeAlias("uid")]
		public string itemUid;
		
		[NetworkEventAttributeAlias("quality")]
		public long iemQuality;
		
		public RefineItemResultEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			Slot slot = Game.instance.user.FindSlotByIndex(slotIndex);
			slot.EndCrafting();
			return NetworkEventExecuteResult.Stop;
        }
    }
}
