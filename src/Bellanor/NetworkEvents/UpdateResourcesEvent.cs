/*
 * Each data key is a module id. The code finds that module, then the resource it names, then the
 * bin in that resource with the same id, and updates the bin from the key's value dictionary. A
 * missing module, resource or bin skips that key.
 */
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateResourcesEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			foreach (KeyValuePair<string, object> kvp in this.data)
			{
				var module = Game.instance.user.FindModuleById(kvp.Key);
				if (module != null)
				{
					var resource = Game.instance.user.FindResourceByUid(module.Data.resource);
					if (resource != null)
					{
						// SingleOrDefault throws if two bins share the id.
						var bin = resource.Bins.SingleOrDefault(x => x.Id == kvp.Key);
						if (bin != null)
						{
							bin.UpdateFrom(kvp.Value as Dictionary<string, object>);
						}
					}
				}
			}

			return base.Execute();
		}
	}
}
