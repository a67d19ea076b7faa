using UnityEngine;

namespace Bellanor
{
	// The "KeepAlive" machine: while a screen asks to stay connected (Game.disconnectMode above Regular),
	// a KeepAlive command goes to the server at a steady interval.
	public class StateServerKeepAliveOn : State {

		public const float interval = 30.0f;

		private float _timer;

		protected override Result Update()
		{
			if (Game.instance.disconnectMode == Game.DisconnectMode.Regular
				|| Game.instance.serverState != Game.ServerSocketState.Connected)
			{
				_timer = 0.0f;
				return Result.Continue;
			}

			_timer += Time.unscaledDeltaTime;
			if (_timer >= interval)
			{
				_timer = 0.0f;
				Game.instance.KeepAlive();
			}
			return Result.Continue;
		}
	}
}
