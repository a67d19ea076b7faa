/*
 * An event holding a data dictionary; Execute returns a NetworkEventExecuteResult.
 */
using System.Collections.Generic;

namespace Bellanor
{
	public interface INetworkEvent
	{
		Dictionary<string, object> data { get; set; }

		NetworkEventExecuteResult Execute();
	}
}
