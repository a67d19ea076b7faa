using System;
using System.Globalization;

namespace Bellanor
{
	// A local time given by the server as a number of seconds from now (e.g. "secondsCompletedIn"):
	// the value is DateTime.Now plus those seconds at the moment it is received.
	// It reads as a DateTime: compare it with DateTime.Now, subtract DateTime.Now for the time left.
	public class FieldTime : Field<DateTime>
	{
		public DateTime Get()
		{
			return value;
		}

		// Sets the time to now plus the given seconds (negative: in the past).
		public void Set(double secondsFromNow)
		{
			Set(FromSeconds(secondsFromNow));
		}

		public override bool TrySetValue(object value)
		{
			if (value is DateTime)
			{
				Set((DateTime)value);
				return true;
			}
			double seconds;
			if (!TryGetSeconds(value, out seconds))
				return false;
			Set(seconds);
			return true;
		}

		internal static bool TryGetSeconds(object value, out double seconds)
		{
			seconds = 0.0;
			if (value == null || !(value is IConvertible))
				return false;
			try
			{
				seconds = Convert.ToDouble(value, CultureInfo.InvariantCulture);
				return true;
			}
			catch (FormatException)
			{
			}
			catch (InvalidCastException)
			{
			}
			return false;
		}

		internal static DateTime FromSeconds(double seconds)
		{
			var now = DateTime.Now;
			var maxSeconds = (DateTime.MaxValue - now).TotalSeconds;
			var minSeconds = (DateTime.MinValue - now).TotalSeconds;
			if (seconds >= maxSeconds)
				return DateTime.MaxValue;
			if (seconds <= minSeconds)
				return DateTime.MinValue;
			return now.AddSeconds(seconds);
		}
	}
}
