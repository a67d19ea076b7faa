/*
 * Replaces the user's modifier data with this event's whole data dictionary, then fires the
 * modifier change event.
 */
namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateFullModifierEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.Modifier.value = data;
			Game.instance.user.Modifier.FireChangeEvent();
			
			return base.Execute();
		}
	}
}
