/*
 * On a failed Steam result, fires the payments manager's onError with code 0 and the server
 * message. A success triggers nothing here.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class SteamResultEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("failed")]
		public bool failed;

		[NetworkEventAttributeAlias("msg")]
		public string msg;

		public SteamResultEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			if(failed)
			{
				Utils.Fire(Game.instance.paymentsManager.onError, 0, msg);
			}
			return base.Execute();
		}
	}
}
