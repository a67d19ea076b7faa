/*
 * Looks up the quest at the given index and updates it in place from the event's full data
 * payload.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class QuestUpdateEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("index")]
		public long index;
		
		public QuestUpdateEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			Quest quest = Game.instance.user.FindQuestByIndex(index);
			quest.UpdateFrom(data);
			return base.Execute();
		}
	}
}
