/*
 * Starts crafting on a slot. Type "module" targets the user's ModuleUpgrade slot, and any other
 * type targets the slot at index. For an item craft, the held item's LastCraft is set to the begin
 * time through SilentSet, and only when the item is found.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class SlotCraftEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("index")]
		public long index;

		[NetworkEventAttributeAlias("type")]
		public string type;

		[NetworkEventAttributeAlias("uid")]
		public string uid;

		[NetworkEventAttributeAlias("begin")]
		public long begin;

		[NetworkEventAttributeAlias("end")]
		public long end;

		[NetworkEventAttributeAlias("secondsCompletedIn")]
		public long secondsCompletedIn;
		
		public SlotCraftEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			Slot slot = type != "module" ? Game.instance.user.FindSlotByIndex(index) : Game.instance.user.ModuleUpgrade;

			slot.BeginCrafting(type, uid, begin, end, secondsCompletedIn, false);
			if(type == "item")
			{
				InventoryItem ii = Game.instance.user.FindInventoryItemByUid(uid);
				if(ii != null)
				{
					ii.LastCraft.SilentSet(begin);
				}
			}
			return base.Execute();
		}
	}
}
