namespace Max.Core
{
	/// <summary>
	/// The same easing curves as Bellanor.TweenerEasing, under the name some controls use.
	/// </summary>
	public static class TweenerEasing
	{
		public static double Linear(double t)
		{
			return Bellanor.TweenerEasing.Linear(t);
		}
	}
}
