/*
 * Writes each key of the event data into the user's existing modifier value, so matching keys are
 * overwritten and other keys stay as they are. The change event fires once, after all keys are
 * written.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateModifierEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{	
			foreach (KeyValuePair<string, object>kvp in this.data)			
			{
				Game.instance.user.Modifier.value[kvp.Key] = this.data[kvp.Key];			
			}	
			Game.instance.user.Modifier.FireChangeEvent();
			return base.Execute();
		}
	}
}
