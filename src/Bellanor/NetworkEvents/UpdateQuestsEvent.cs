/*
 * Each data key is a quest index in text form, and the values are ignored. Every listed quest is
 * set to "done", with the completion sound played once per quest.
 */
using System;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateQuestsEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			foreach(string key in this.data.Keys) 
			{						
				// A key such as "12" converts to index 12; a key that is not numeric makes Convert
				// throw.
				Quest quest = Game.instance.user.FindQuestByIndex (Convert.ToInt64(key));
				quest.State.value = "done";
				Game.instance.soundManager.PlaySound(eSoundId.eSFX_CompleteQuest);			
			}			
			return base.Execute();
		}
	}
}
