/*
 * Carries the ranks list from the server payload. Execute applies nothing and returns the base
 * result.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class GetRankingsEvent : NetworkEvent
	{
		[NetworkEventAttribute(Alias="ranks")]
        public List<object> ranks;
        
		public GetRankingsEvent()
		{
		}

        public override NetworkEventExecuteResult Execute()
        {
            return base.Execute();
        }
	}
}
