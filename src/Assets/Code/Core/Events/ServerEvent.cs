/*
 * Turns server notices into info-panel messages. A shutdown with a nonzero time announces
 * maintenance in that many minutes, and a shutdown with time 0 announces maintenance now as an
 * error. A new-version notice is also shown as an error. Any other type shows nothing.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class ServerEvent : NetworkEvent
	{
		public const string TYPE_SHUTDOWN = "shutdown";
		public const string TYPE_NEW_CLIENT_VERSION = "new_version";

		[NetworkEventAttributeAlias("type")]
		public string type;
		
		[NetworkEventAttributeAlias("time")]
		public long time;
		
		public ServerEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			if(type == TYPE_SHUTDOWN)
			{
                if (time != 0)
                {
                    // time is inserted into the localized format string, so a time of 15 fills its
                    // first placeholder with 15.
                    Game.instance.infoPanel.PushMessage(string.Format(Game.instance.text.GetText("server_maintenance_in_x_min"), time), InfoPanel.MessageType.Info);
                }
                else
                {
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("server_maintenance_now"), InfoPanel.MessageType.Error);
                }
			}
			else if(type == TYPE_NEW_CLIENT_VERSION)
			{
				Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("new_version_available"), InfoPanel.MessageType.Error);
			}
			return base.Execute();
		}
	}
}
