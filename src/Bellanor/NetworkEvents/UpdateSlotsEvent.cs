/*
 * Each data key is a slot index in text form, for example "3" for slot 3. Its value is applied to
 * that slot as a dictionary.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateSlotsEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			foreach (string key in this.data.Keys)
			{
				Slot slot = Game.instance.user.FindSlotByIndex(Convert.ToInt64(key));
				slot.UpdateFrom(this.data[key] as Dictionary<string, object>);
			}

			return base.Execute();
		}
	}
}
