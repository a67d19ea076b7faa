/*
 * Handles the server's reply to a city-naming request. On success it updates the user's join
 * timing and city name, connects chat, refreshes navigation and notifications, and records a
 * one-time first-city flag. On failure it shows an error chosen from the reply message.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class NameCityEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("message")]
		public string message;

		[NetworkEventAttributeAlias("name")]
		public string name;

		public NameCityEvent()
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
			if(isSuccess)
			{
				// lastJoin is read before it is overwritten below, so the join cooldown applies
				// only when the user had joined a city before.
				if((long)Game.instance.user.lastJoin > 0)
				{
					Game.instance.user.canJoinCityLocalAt.Set(Game.instance.data.constants.cityJoinCooldown);
				}
				Game.instance.user.lastJoin.Set(Utils.NowUnixTime());
				Game.instance.user.City.name.Set(name);
				
				Game.instance.chat.Connect();

				ViewNavigation vn = Game.instance.views.GetLayoutView<ViewNavigation>();
				if(vn != null && vn.notificationsControl != null)
				{
					vn.notificationsControl.Register();
				}

				if(vn != null)
				{
					vn.GetNavigationControl().UpdateVisibility();
				}
				
				// An empty cookie value marks the first city creation; the flag is flushed right
				// away so tracking fires once per cookie store.
				string str = Game.instance.gameCookie.GetString("FIRST_CITY_CREATE", string.Empty);
				if(string.IsNullOrEmpty(str))
				{
					Game.instance.gameCookie.SetString("FIRST_CITY_CREATE", "true");
					Game.instance.gameCookie.Flush();
					AppsFlyerWrapper.TrackCityCreate(Game.instance.user.City.name.value);
				}
			}
			else
			{
				// A city name of a single space is cleared to null when the request fails.
				if((string)Game.instance.user.City.name == " ")
				{
					Game.instance.user.City.name.Set(null);
				}
				if(message == "nameAlreadyTaken")
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("city_name_already_taken"), InfoPanel.MessageType.Error);
				else
					Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("name_contains_invalid_character"), InfoPanel.MessageType.Error);
			}

			// Stop is returned whether naming succeeded or failed.
			return NetworkEventExecuteResult.Stop;
		}
	}
}
