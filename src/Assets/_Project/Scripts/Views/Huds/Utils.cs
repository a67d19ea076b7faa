namespace Max.Core
{
	/// <summary>
	/// The same helpers as Bellanor.Utils, under the name some controls use.
	/// </summary>
	public static class Utils
	{
		public static string FormatNumber(long value, char separator = ',')
		{
			return Bellanor.Utils.FormatNumber(value, separator);
		}

		public static string FormatNumber(double value, char separator = ',')
		{
			return Bellanor.Utils.FormatNumber(value, separator);
		}

		public static void Quicksort(object[] elements, System.Comparison<object> comparison)
		{
			Bellanor.Utils.Quicksort(elements, comparison);
		}
	}
}
