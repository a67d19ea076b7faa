namespace Bellanor
{
	using UnityEngine;

	// Bellanor.Debug: the Unity debug calls the game makes through it.
	public static partial class Debug
	{
		public static void Log(object message)
		{
			UnityEngine.Debug.Log(message);
		}

		public static void LogError(object message)
		{
			UnityEngine.Debug.LogError(message);
		}

		// Unity draws debug lines in the editor's scene view only: nothing is drawn in a player.
		public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration, bool depthTest)
		{
		}
	}
}
