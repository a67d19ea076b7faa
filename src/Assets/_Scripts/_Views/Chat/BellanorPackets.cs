namespace Bellanor
{
	// The chat packet kinds; a broadcast's TargetType has the values of Chat.Target.
	public static class BellanorPackets
	{
		public class Broadcast
		{
			public enum TargetType
			{
				WORLD = 0,
				CITY = 1,
				NOTIFICATION = 2
			}
		}
	}
}
