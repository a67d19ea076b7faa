/*
 * Handles the reply to a player-name request. Any message other than exactly "success" shows the
 * invalid-character error. On success, builds whose storefront is not the default also create a
 * role. Execute returns Stop directly.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class PlayerNameEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("message")]
		public string message;
		
		[NetworkEventAttributeAlias("name")]
		public string name;
		
		public PlayerNameEvent()
		{
		}

		public bool isSuccess
		{
			get
			{
				return message == "success";
			}
		}

		public override NetworkEventExecuteResult Execute()
		{
			if(!isSuccess)
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("name_contains_invalid_character"), InfoPanel.MessageType.Error);
			}
            else if (Bootstrap.instance.buildSettings.storefront != eStorefront.Default)
            {
                XiguaUtils.CreateRole();
            }
			return NetworkEventExecuteResult.Stop;
		}
	}
}
