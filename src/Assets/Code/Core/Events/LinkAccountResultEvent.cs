/*
 * Copies the platform account ids returned by a link-account request onto the current user. All
 * five ids are assigned unconditionally, whatever the fields hold, so an id absent from the
 * payload replaces the user's stored value with the field's default.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class LinkAccountResultEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("error")]
		public string error;
		
		[NetworkEventAttributeAlias("result")]
		public string result;

		[NetworkEventAttributeAlias("facebookId")]
		public string facebookId;

		[NetworkEventAttributeAlias("deviceId")]
		public string deviceId;

		[NetworkEventAttributeAlias("gamecenterId")]
		public string gamecenterId;

		[NetworkEventAttributeAlias("steamId")]
		public string steamId;

		[NetworkEventAttributeAlias("googleplayId")]
		public string googleplayId;
		
		public LinkAccountResultEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			Game.instance.user.FacebookId = facebookId;
			Game.instance.user.DeviceId = deviceId;
			Game.instance.user.GameCenterId = gamecenterId;
			Game.instance.user.SteamId = steamId;
			Game.instance.user.GooglePlayId = googleplayId;
			return base.Execute();
		}
	}
}
