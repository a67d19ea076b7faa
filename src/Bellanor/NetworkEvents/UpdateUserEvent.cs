/*
 * Applies user data from the server and detects the moment a player name first appears. At that
 * point it connects chat if the user has a city and registers the notifications control.
 */
namespace Bellanor
{
	[NetworkEventMetaData()]
	public class UpdateUserEvent : NetworkEvent
	{
		public override NetworkEventExecuteResult Execute()
		{
			// Read before UpdateFrom, so it records whether the name was empty prior to this
			// update.
			bool joinedGame = string.IsNullOrEmpty(Game.instance.user.PlayerName);
			Game.instance.user.UpdateFrom(data);

			if (joinedGame && !string.IsNullOrEmpty(Game.instance.user.PlayerName))
			{
				if(!string.IsNullOrEmpty(Game.instance.user.City.name))
				{
					Game.instance.chat.Connect();
				}

				ViewNavigation nav = Game.instance.views.GetLayoutView<ViewNavigation>();
				if(nav != null && nav.notificationsControl != null)
				{
					nav.notificationsControl.Register();
				}
			}

			// Returns Stop instead of the base result.
			return NetworkEventExecuteResult.Stop;
		}
	}
}
