using System;

namespace Bellanor
{
	// A local time given by the server as a number of seconds elapsed since it (e.g. "serverEpoch"):
	// the value is DateTime.Now minus those seconds at the moment it is received.
	public class FieldTimeSince : Field<DateTime>
	{
		public DateTime Get()
		{
			return value;
		}

		// Sets the time to now minus the given seconds.
		public void Set(double secondsSince)
		{
			Set(FieldTime.FromSeconds(-secondsSince));
		}

		public override bool TrySetValue(object value)
		{
			if (value is DateTime)
			{
				Set((DateTime)value);
				return true;
			}
			double seconds;
			if (!FieldTime.TryGetSeconds(value, out seconds))
				return false;
			Set(seconds);
			return true;
		}
	}
}
