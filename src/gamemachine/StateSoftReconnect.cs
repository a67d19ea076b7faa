using UnityEngine;

namespace Bellanor
{
	// An established connection was lost without the player asking for it: sign in again without the start
	// options (Game.relogging), through the login screen; if that fails the login screen shows the error.
	public class StateSoftReconnect : State {

		private Game.ServerDisconnectedEvent _disconnection;

		public StateSoftReconnect(Game.ServerDisconnectedEvent disconnection)
		{
			_disconnection = disconnection;
		}

		protected override Result Update()
		{
			// Game sets relogging/trySoftReconnect once this state is in; act from the next update on.
			if (!Game.instance.trySoftReconnect)
			{
				return Result.Continue;
			}

			Logger.Log(LogCategory.Net, "StateSoftReconnect: connection lost ({0}), signing in again", _disconnection.code);
			Game.instance.trySoftReconnect = false;
			Game.instance.relogging = true;
			Game.instance.ShutDownGameAndUser(Game.instance.exiting, true);
			return Result.Continue;
		}
	}
}
