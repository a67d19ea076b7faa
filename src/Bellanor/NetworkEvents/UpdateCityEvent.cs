/*
 * Handles city changes from the server before City.UpdateFrom applies the data. A null name while
 * the user still has a city name clears the city-naming tutorial flag and queues its trigger. It
 * also stamps the join time, sends a "city_user_kicked" notification carrying the current city
 * name, and disconnects chat. A non-null name that differs from the current one counts as a join:
 * it sets a cooldown when a city and a join time already exist, stamps the join time, connects
 * chat, registers notifications and tracks the join.
 */
using System.Collections.Generic;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateCityEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			if(data.ContainsKey("name"))
			{
				// A "name" entry that is not a string also becomes null through the as cast.
				string newCityName = data["name"] as string;

				if(!string.IsNullOrEmpty(Game.instance.user.City.name) && newCityName == null)
				{
					TutorialData tutorialData = Game.instance.data.tutorials["name_city"];
					Game.instance.user.Tutorials.UnsetFlag(tutorialData.index);

					ViewTutorial viewTutorial = Game.instance.views.GetLayoutView<ViewTutorial>();
					if(viewTutorial != null)
					{
						name_city trigger = new name_city();
						trigger.data = tutorialData;
						trigger.name = "TutorialNameCity";
						viewTutorial.AddTutorialTrigger(trigger);
					}

					Game.instance.user.lastJoin.Set(Utils.NowUnixTime());

					CityNotification notification = new CityNotification();
					notification.name = string.Empty;
					notification.type = "city_user_kicked";
					notification.score = Utils.NowUnixTime();
					notification.data = new Dictionary<string, object>()
					{
						{ "cityName", Game.instance.user.City.name.value }
					};

					Game.instance.chat.SendNotification(notification);
					Game.instance.chat.Disconnect();
				}
				else if(newCityName != (string)Game.instance.user.City.name)
				{
					// A cooldown applies only when the user already has a city name and a join
					// time above zero, so a first join gets none.
					if(!string.IsNullOrEmpty(Game.instance.user.City.name.value) && (long)Game.instance.user.lastJoin > 0)
					{
						Game.instance.user.canJoinCityLocalAt.Set(Game.instance.data.constants.cityJoinCooldown);
					}

					Game.instance.user.lastJoin.Set(Utils.NowUnixTime());
					Game.instance.chat.Connect();

					ViewNavigation nav = Game.instance.views.GetLayoutView<ViewNavigation>();
					if(nav != null && nav.notificationsControl != null)
					{
						nav.notificationsControl.Register();
					}

					AppsFlyerWrapper.TrackCityJoin(Game.instance.user.City.name.value);
				}
			}

			// This runs after both branches, so they compare against the name from before this
			// update.
			Game.instance.user.City.UpdateFrom(data);
			return base.Execute();
		}
	}
}
