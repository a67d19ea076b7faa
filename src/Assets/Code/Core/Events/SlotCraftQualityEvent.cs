/*
 * Starts crafting on the slot at index with the received type, uid and timing. Unlike
 * SlotCraftEvent, it never redirects to ModuleUpgrade and does not touch LastCraft.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class SlotCraftQualityEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("index")]
		public long index;

		[NetworkEventAttributeAlias("type")]
		public string type;

		[NetworkEventAttributeAlias("uid")]
		public string uid;

		/// <summary>
		/// Mapped from "begin" and passed to BeginCrafting as the start time.
		/// </summary>
		[NetworkEventAttributeAlias("begin")]
		public long bgin;

		[NetworkEventAttributeAlias("end")]
		public long end;

		[NetworkEventAttributeAlias("secondsCompletedIn")]
		public long secondsCompletedIn;
		
		[NetworkEventAttributeAlias("craftQuality")]
		public long craftQuality;
		
		public SlotCraftQualityEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			Slot slot = Game.instance.user.FindSlotByIndex(index);
			slot.BeginCrafting(type, uid, bgin, end, secondsCompletedIn, false);
			return base.Execute();
		}
	}
}
