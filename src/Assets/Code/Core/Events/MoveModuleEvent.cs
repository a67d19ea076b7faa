/*
 * Applies a moved module's server data to the user's module found by the payload's "id". A payload
 * with an "error" key is logged, and an assertion fails instead of the data being applied.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	class MoveModuleEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("module")]
		public Dictionary<string, object> module;
		
		public MoveModuleEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			if(module.ContainsKey("error"))
			{
                Debug.LogError(module["error"]);
				Debug.Assert(false);
			}
			else
			{
				Module m = Game.instance.user.FindModuleById(module["id"] as string);
				m.UpdateFrom(module);
			}
			return base.Execute();
		}
	}
}
