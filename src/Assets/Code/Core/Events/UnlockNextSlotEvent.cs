/*
 * Unlocks one entry at the given index, chosen by kind: "slots", "fusions", "employees", "quests"
 * or "trades". It does this by setting Locked to false. An unknown kind changes nothing but is
 * still logged.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class UnlockNextSlotEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("index")]
		public long slotIndex;
		
		[NetworkEventAttributeAlias("kind")]
		public string slotKind;
		
		public UnlockNextSlotEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			if(slotKind == "slots")
			{
				Slot slot = Game.instance.user.FindSlotByIndex(slotIndex);
				slot.Locked.Set(false);
			}
			else if(slotKind == "fusions")
			{
				Slot slot = Game.instance.user.FindFusionByIndex(slotIndex);
				slot.Locked.Set(false);
			}
            else if(slotKind == "employees")
            {
				Employee employee = Game.instance.user.FindEmployeeByIndex(slotIndex);
				employee.Locked.Set(false);
            }
            else if(slotKind == "quests")
            {
                Quest questSlot = Game.instance.user.FindQuestByIndex(slotIndex);
                questSlot.Locked.Set(false);
            }
            else if(slotKind == "trades")
            {
                var trade = Game.instance.user.findTradeByIndex(slotIndex);
                trade.Locked.Set(false);
            }
            // The index is padded to two digits, so kind "quests" and index 3 log
            // "SlotUnlock:quests:03".
            Analytics.LogEvent(string.Format("SlotUnlock:{0}:{1}", slotKind, slotIndex.ToString("00")));
			return base.Execute();
		}
	}
}
