using System;

namespace Bellanor
{
	/// <summary>
	/// Easing curves for the tweeners: progress 0..1 in, eased progress 0..1 out.
	/// </summary>
	public static class TweenerEasing
	{
		public static double Linear(double t)
		{
			return t;
		}

		public static double CubicEaseOut(double t)
		{
			double f = t - 1.0;
			return f * f * f + 1.0;
		}
	}
}
