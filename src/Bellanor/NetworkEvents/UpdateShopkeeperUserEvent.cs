
/*
 * Adds no handling of its own, so executing it only runs the base NetworkEvent behaviour.
 */
namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateShopkeeperUserEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute ()
		{
			return base.Execute ();
		}		
	}
}
