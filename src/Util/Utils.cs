/*
 * Static helpers shared across the game: null-checked delegate invocation, number, percent and
 * Roman formatting, rounding, a piecewise-linear curve, text wrapping and filtering,
 * Unix-millisecond and server-clock conversions, list and dictionary helpers, and clearing a
 * Transform's children. The number formatters build on each other: the double FormatNumber and
 * abreviateNumber both fall back to the long FormatNumber for digit grouping.
 * ContainsProfanityWord only checks the regex list that Init builds from the game's static data,
 * so Init has to run after that data is loaded. The server-date checks share TryParseDate and
 * ServerNow.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bellanor
{
	// The game's small helpers: firing delegates, number/time formatting, time conversions, list helpers.
	// The methods with a `this` parameter are also used as extension methods (action.Fire(), name.FormatTitle()...).
	public static class Utils
	{
		// Unix epoch (UTC); server times are milliseconds since it.
		public static readonly DateTime EpochTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// FastShuffle uses this one instance, so repeated shuffles draw from the same sequence
		/// instead of each creating a new generator.
		/// </summary>
		private static readonly System.Random _random = new System.Random();
		/// <summary>
		/// Starts empty, so ContainsProfanityWord finds nothing until Init has run.
		/// </summary>
		private static List<Regex> _profanities = new List<Regex>();

		// Prepares what depends on the static data (the profanity filter).
		public static void Init()
		{
			// Filled locally and assigned at the end, so ContainsProfanityWord never sees a
			// half-built list.
			var profanities = new List<Regex>();
			// With no Game instance or no data, the filter ends up empty instead of throwing.
			var data = Game.instance != null ? Game.instance.data : null;
			if (data != null && data.profanities != null)
			{
				foreach (var entry in data.profanities.Values)
				{
					if (entry == null || entry.bannedWords == null)
						continue;
					foreach (var word in entry.bannedWords)
					{
						// Each word becomes a case-insensitive whole-word pattern. The escape
						// makes characters such as '.' literal, and \b stops "sword" from matching
						// inside "swordsman".
						if (!string.IsNullOrEmpty(word))
							profanities.Add(new Regex("\\b" + Regex.Escape(word.Trim()) + "\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
					}
				}
			}
			_profanities = profanities;
		}

		#region Fire
		/// <summary>
		/// Every Fire overload checks for null and then invokes, so a callback or event with no
		/// subscribers can be raised without a check at the call site.
		/// </summary>
		public static void Fire(this Action action)
		{
			if (action != null)
				action();
		}

		public static void Fire<T>(this Action<T> action, T arg)
		{
			if (action != null)
				action(arg);
		}

		public static void Fire<T1, T2>(this Action<T1, T2> action, T1 arg1, T2 arg2)
		{
			if (action != null)
				action(arg1, arg2);
		}

		public static void Fire<T1, T2, T3>(this Action<T1, T2, T3> action, T1 arg1, T2 arg2, T3 arg3)
		{
			if (action != null)
				action(arg1, arg2, arg3);
		}

		public static void Fire(this EventHandler handler, object sender, EventArgs e)
		{
			if (handler != null)
				handler(sender, e);
		}

		public static void Fire<T>(this EventHandler<T> handler, object sender, T e)
		{
			if (handler != null)
				handler(sender, e);
		}
		#endregion

		#region Numbers
		// 1234567 -> "1,234,567" (separator as given).
		public static string FormatNumber(this long value, char separator = ',')
		{
			// The digits come from the absolute value, so the minus sign is kept out of the
			// grouping and added back at the end.
			string digits = Math.Abs(value).ToString(CultureInfo.InvariantCulture);
			if (value == long.MinValue)
				digits = digits.TrimStart('-');
			var sb = new StringBuilder();
			for (int i = 0; i < digits.Length; ++i)
			{
				// A separator goes before a digit when the number of digits from there to the end
				// is a multiple of three. For 1234567 (7 digits) that happens at index 1 (6 left)
				// and index 4 (3 left), giving "1,234,567".
				if (i > 0 && (digits.Length - i) % 3 == 0)
					sb.Append(separator);
				sb.Append(digits[i]);
			}
			return value < 0 ? "-" + sb : sb.ToString();
		}

		// Whole numbers as above; a fraction keeps up to two decimals.
		public static string FormatNumber(double value, char separator = ',')
		{
			// Rounding before truncating lets 2.999 come out as "3". Without it the whole part
			// would be 2 and the fraction would format as "1".
			double rounded = Math.Round(value, 2, MidpointRounding.AwayFromZero);
			double whole = Math.Truncate(rounded);
			string text = FormatNumber((long)whole, separator);
			double fraction = Math.Abs(rounded - whole);
			// After rounding, the fraction is either zero or about 0.01 or more. The 0.005 cutoff
			// tells the two apart despite binary error, so whole values print with no decimals.
			if (fraction >= 0.005)
			{
				// The long part of -0.5 is 0, which has lost the sign, so it is put back here:
				// -0.5 gives "-0" + ".5".
				if (whole == 0 && rounded < 0)
					text = "-" + text;
				// The fraction formats as "0.5" or "0.25", and Substring(1) keeps only the point
				// and the digits, so 1234.5 becomes "1,234.5".
				text += fraction.ToString("0.##", CultureInfo.InvariantCulture).Substring(1);
			}
			return text;
		}

		// 1500 -> "1.5K", 2300000 -> "2.3M", 7000000000 -> "7B".
		public static string abreviateNumber(double value)
		{
			double abs = Math.Abs(value);
			string[] suffixes = { "", "K", "M", "B", "T" };
			int index = 0;
			// Divides by 1000 once per suffix and stops at "T", so larger values stay in trillions
			// and show more digits.
			while (abs >= 1000.0 && index < suffixes.Length - 1)
			{
				abs /= 1000.0;
				++index;
			}
			// Values below 1000 are rounded and grouped instead, so 999.6 gives "1,000", not a "K"
			// value.
			if (index == 0)
				return FormatNumber((long)Math.Round(value, MidpointRounding.AwayFromZero));
			// Truncates to one decimal rather than rounding: 1999 gives 1.999, then 1.9, then
			// "1.9K", never "2K". From 100 upward the decimal is dropped ("150K").
			double shown = Math.Floor(abs * 10.0) / 10.0;
			string text = shown.ToString(shown >= 100.0 ? "0" : "0.#", CultureInfo.InvariantCulture) + suffixes[index];
			return value < 0 ? "-" + text : text;
		}

		public static string abreviateNumber(object value)
		{
			return abreviateNumber(value == null ? 0.0 : Convert.ToDouble(value, CultureInfo.InvariantCulture));
		}

		// Rounds half away from zero (2.5 -> 3), unlike Math.Round.
		public static float RealRound(float value)
		{
			return (float)Math.Round(value, MidpointRounding.AwayFromZero);
		}

		public static double RealRound(double value)
		{
			return Math.Round(value, MidpointRounding.AwayFromZero);
		}

		public static double RoundToPrecision(double value, int precision = 2)
		{
			return Math.Round(value, precision, MidpointRounding.AwayFromZero);
		}

		// Rounds to the nearest multiple.
		public static float MRound(float value, float multiple)
		{
			// A zero multiple returns the value unchanged instead of dividing by zero. Example:
			// MRound(17, 5) gives 17/5 = 3.4, rounded to 3, times 5 = 15.
			if (multiple == 0f)
				return value;
			return (float)(Math.Round(value / multiple, MidpointRounding.AwayFromZero) * multiple);
		}

		public static double MRound(double value, double multiple)
		{
			if (multiple == 0.0)
				return value;
			return Math.Round(value / multiple, MidpointRounding.AwayFromZero) * multiple;
		}

		// Rounds to two significant digits (1234 -> 1200, 157 -> 160), small values to the unit.
		public static long roundToNiceNumber(this double value)
		{
			// Values below 100 in size are only rounded to the unit, e.g. 57.5 becomes 58.
			if (Math.Abs(value) < 100.0)
				return (long)Math.Round(value, MidpointRounding.AwayFromZero);
			// The magnitude is one power of ten below the value's leading digit. For 1234, log10
			// is 3.09, so the magnitude is 100; 12.34 rounds to 12, giving 1200. For 157 the
			// magnitude is 10 and 15.7 rounds to 16, giving 160.
			double magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(Math.Abs(value))) - 1.0);
			return (long)(Math.Round(value / magnitude, MidpointRounding.AwayFromZero) * magnitude);
		}

		// 0.25 -> "25%".
		public static string ToWholePercent(float value)
		{
			// The value is scaled to percent in double and rounded half away from zero, so 0.125
			// gives "13%".
			return string.Format(CultureInfo.InvariantCulture, "{0}%", (long)Math.Round(value * 100.0, MidpointRounding.AwayFromZero));
		}

		public static string FormatToRoman(int value)
		{
			// Zero and negative numbers have no Roman form and come back as plain digits.
			if (value <= 0)
				return value.ToString(CultureInfo.InvariantCulture);
			int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
			string[] numerals = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
			var sb = new StringBuilder();
			// Takes the largest value that still fits, as many times as it fits. The subtractive
			// pairs in the table make 1994 come out as M + CM + XC + IV = "MCMXCIV".
			for (int i = 0; i < values.Length; ++i)
			{
				while (value >= values[i])
				{
					value -= values[i];
					sb.Append(numerals[i]);
				}
			}
			return sb.ToString();
		}

		public static bool InaccurateEquals(float a, float b, float epsilon = 0.0001f)
		{
			// The tolerance is absolute and inclusive, so a difference of exactly epsilon still
			// counts as equal.
			return Math.Abs(a - b) <= epsilon;
		}

		public static bool InaccurateEquals(Vector2 a, Vector2 b, float epsilon = 0.0001f)
		{
			return InaccurateEquals(a.x, b.x, epsilon) && InaccurateEquals(a.y, b.y, epsilon);
		}

		// Piecewise-linear curve through (0,0) and the points (value -> target), in increasing value;
		// past the last point it goes on at one per `unit` of input (or the last slope when unit is 0).
		public static double applySegmentedCurve(List<CurveData> curve, long input)
		{
			// A missing or empty curve, or an input of zero or less, gives 0.
			if (curve == null || curve.Count == 0 || input <= 0)
				return 0.0;
			double prevValue = 0.0;
			double prevTarget = 0.0;
			// Finds the first point at or above the input and interpolates from the point before
			// it. With points (100→10) and (300→20), input 200 gives 10 + (200−100)·(20−10)/200 =
			// 15.
			foreach (var point in curve)
			{
				if (input <= point.value)
				{
					double span = point.value - prevValue;
					// A point with the same value as the one before it (a zero span) returns its
					// target instead of dividing by zero.
					if (span <= 0.0)
						return point.target;
					return prevTarget + (input - prevValue) * (point.target - prevTarget) / span;
				}
				prevValue = point.value;
				prevTarget = point.target;
			}
			var last = curve[curve.Count - 1];
			double slope = last.unit > 0.0 ? 1.0 / last.unit : 0.0; // `unit`: input per one of the target
			// With no unit, the slope of the last segment carries on. After (100→10) and (300→20),
			// that slope is 10/200 = 0.05, so input 500 gives 20 + 200·0.05 = 30. A one-point
			// curve measures its segment from (0,0).
			if (slope <= 0.0)
			{
				double before = curve.Count > 1 ? curve[curve.Count - 2].value : 0.0;
				double beforeTarget = curve.Count > 1 ? curve[curve.Count - 2].target : 0.0;
				slope = last.value > before ? (last.target - beforeTarget) / (last.value - before) : 0.0;
			}
			return last.target + (input - last.value) * slope;
		}
		#endregion

		#region Text
		// "iron sword" -> "Iron Sword".
		public static string FormatTitle(this string text)
		{
			if (string.IsNullOrEmpty(text))
				return text;
			var chars = text.ToCharArray();
			bool start = true;
			for (int i = 0; i < chars.Length; ++i)
			{
				// Whitespace and hyphens start a new word, so "half-elf mage" becomes "Half-Elf
				// Mage". Letters after the first are left as they are, and upper-casing follows
				// the current culture.
				if (char.IsWhiteSpace(chars[i]) || chars[i] == '-')
				{
					start = true;
				}
				else if (start)
				{
					chars[i] = char.ToUpper(chars[i], CultureInfo.CurrentCulture);
					start = false;
				}
			}
			return new string(chars);
		}

		public static string ReplaceFirst(this string text, string search, string replace)
		{
			if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(search))
				return text;
			// The match is ordinal and case-sensitive, and only the first occurrence is replaced.
			int index = text.IndexOf(search, StringComparison.Ordinal);
			if (index < 0)
				return text;
			return text.Substring(0, index) + replace + text.Substring(index + search.Length);
		}

		public static int FastIndexOf(string text, string value)
		{
			if (text == null || value == null)
				return -1;
			// The ordinal comparison avoids the culture-aware rules that the plain IndexOf(string)
			// overload applies.
			return text.IndexOf(value, StringComparison.Ordinal);
		}

		// Cuts the text into lines of at most maxLength characters; keepWords breaks only between words.
		public static string ToMultiLineString(string text, int maxLength, bool keepWords)
		{
			// A maxLength of zero or less returns the text unchanged.
			if (string.IsNullOrEmpty(text) || maxLength <= 0)
				return text;
			var sb = new StringBuilder();
			int lineLength = 0;
			if (!keepWords)
			{
				// Hard cut mode counts the characters since the last line break, and a '\n' in the
				// text resets the count. With maxLength 3, "abcdefg" becomes "abc\ndef\ng".
				foreach (var c in text)
				{
					if (c == '\n')
						lineLength = 0;
					else if (lineLength == maxLength)
					{
						sb.Append('\n');
						lineLength = 0;
					}
					sb.Append(c);
					if (c != '\n')
						++lineLength;
				}
				return sb.ToString();
			}
			// Each existing line is wrapped on its own, with words split on single spaces.
			var lines = text.Split('\n');
			for (int l = 0; l < lines.Length; ++l)
			{
				if (l > 0)
					sb.Append('\n');
				lineLength = 0;
				foreach (var word in lines[l].Split(' '))
				{
					// A word moves to a new line when, together with its joining space, it would
					// pass maxLength. A word longer than maxLength is never split. With 10, "iron
					// sword of fire" becomes "iron sword\nof fire".
					if (lineLength > 0 && lineLength + 1 + word.Length > maxLength)
					{
						sb.Append('\n');
						lineLength = 0;
					}
					else if (lineLength > 0)
					{
						sb.Append(' ');
						++lineLength;
					}
					sb.Append(word);
					lineLength += word.Length;
				}
			}
			return sb.ToString();
		}

		// InputField.onValidateInput filter: drops emoji (surrogate pairs and pictographs).
		public static char FilterEmoji(string text, int charIndex, char addedChar)
		{
			// Returning '\0' tells the InputField not to add the character. The checks catch each
			// half of a surrogate pair, the U+2600–U+27BF symbol and dingbat range, and variation
			// selector 16.
			if (char.IsSurrogate(addedChar) || (addedChar >= '\u2600' && addedChar <= '\u27BF') || addedChar == '\uFE0F')
				return '\0';
			return addedChar;
		}

		public static bool ContainsProfanityWord(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;
			// Patterns are tried in order and the check stops at the first match.
			foreach (var regex in _profanities)
			{
				if (regex.IsMatch(text))
					return true;
			}
			return false;
		}

		public static Regex CreateRegex(string pattern)
		{
			// RegexOptions.Compiled makes construction slower and matching faster, so it suits
			// patterns that are kept and reused.
			return new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
		}
		#endregion

		#region Time
		public static DateTime FromUnixTime(long milliseconds)
		{
			// Gives a UTC DateTime; negative milliseconds give times before 1970.
			return EpochTime.AddMilliseconds(milliseconds);
		}

		public static long NowUnixTime()
		{
			return MsSinceEpoch();
		}

		public static long MsSinceEpoch()
		{
			// Any fraction of a millisecond is truncated.
			return (long)(DateTime.UtcNow - EpochTime).TotalMilliseconds;
		}

		// "1d 4h", "3h 20m", "5m 10s", "42s"; detailed adds the third unit ("1d 4h 12m").
		public static string FormatTimeSpan(TimeSpan span, bool detailed = false)
		{
			// Negative spans are shown as zero.
			if (span < TimeSpan.Zero)
				span = TimeSpan.Zero;
			var parts = new List<string>();
			if (span.Days > 0)
				parts.Add(span.Days + "d");
			// Once a larger unit is shown, the smaller ones are kept even at zero. So 1d 0h 5m 3s
			// shows as "1d 0h", or "1d 0h 5m" when detailed. Seconds are always added, so 90 s
			// gives "1m 30s".
			if (span.Hours > 0 || parts.Count > 0)
				parts.Add(span.Hours + "h");
			if (span.Minutes > 0 || parts.Count > 0)
				parts.Add(span.Minutes + "m");
			parts.Add(span.Seconds + "s");
			int count = Math.Min(parts.Count, detailed ? 3 : 2);
			return string.Join(" ", parts.GetRange(0, count).ToArray());
		}

		// The largest unit only: "2d", "5h", "12m", "30s".
		public static string FormatTimeSpanShort(TimeSpan span)
		{
			if (span < TimeSpan.Zero)
				span = TimeSpan.Zero;
			// Each unit is truncated to a whole number: 47 hours has TotalDays 1.96, so it shows
			// "1d".
			if (span.TotalDays >= 1.0)
				return (int)span.TotalDays + "d";
			if (span.TotalHours >= 1.0)
				return (int)span.TotalHours + "h";
			if (span.TotalMinutes >= 1.0)
				return (int)span.TotalMinutes + "m";
			return (int)span.TotalSeconds + "s";
		}

		// "5m ago" for a local time in the past.
		public static string FormatTimeAgo(DateTime time)
		{
			// The time must be local because it is compared with DateTime.Now; a time in the
			// future shows as "0s ago".
			return FormatTimeSpanShort(DateTime.Now - time) + " ago";
		}

		// Server date (from the serverEpoch field) is at or after the date `date` (yyyy-MM-dd...) plus the given days.
		public static bool dateGTE(DateTime serverEpoch, long days, string date)
		{
			DateTime start;
			if (!TryParseDate(date, out start))
				return false;
			// Only calendar days are compared, so with 0 days this is true for the whole start
			// day, whatever the time of day.
			return ServerNow(serverEpoch).Date >= start.Date.AddDays(days);
		}

		// As dateGTE, to the second: the pack window starting at `date` has lasted the given days.
		public static bool dateGTEWindowedPackExpiry(DateTime serverEpoch, long days, string date)
		{
			DateTime start;
			if (!TryParseDate(date, out start))
				return false;
			// Compares full times, so the window ends exactly days × 24 hours after the start.
			return ServerNow(serverEpoch) >= start.AddDays(days);
		}

		// serverEpoch is the local time at which the server's clock read the Unix epoch.
		private static DateTime ServerNow(DateTime serverEpoch)
		{
			// If the local clock read serverEpoch when the server read the epoch, then adding the
			// local time elapsed since then to the epoch gives the server's current UTC time.
			return EpochTime + (DateTime.Now - serverEpoch);
		}

		private static bool TryParseDate(string date, out DateTime value)
		{
			value = DateTime.MinValue;
			if (string.IsNullOrEmpty(date))
				return false;
			long unixMs;
			// A whole number is read as Unix milliseconds first. Any other text is parsed as a
			// date, taken as UTC when it has no zone and converted to UTC when it has one.
			if (long.TryParse(date, NumberStyles.Integer, CultureInfo.InvariantCulture, out unixMs))
			{
				value = FromUnixTime(unixMs);
				return true;
			}
			if (DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
			{
				value = DateTime.SpecifyKind(value, DateTimeKind.Utc);
				return true;
			}
			return false;
		}
		#endregion

		#region Collections
		// Sorts the array in place with the comparison.
		public static void Quicksort(object[] elements, Comparison<object> comparison)
		{
			if (elements == null || elements.Length < 2)
				return;
			// Array.Sort is not stable, so elements that compare equal may change order.
			Array.Sort(elements, comparison);
		}

		public static void AddValueToList<TKey, TValue>(Dictionary<TKey, List<TValue>> dictionary, TKey key, TValue value)
		{
			List<TValue> list;
			// A key's list is created the first time that key gets a value.
			if (!dictionary.TryGetValue(key, out list))
			{
				list = new List<TValue>();
				dictionary.Add(key, list);
			}
			list.Add(value);
		}

		// Position of the first element matching the predicate, -1 when none.
		public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> predicate)
		{
			int index = 0;
			// Enumerates lazily and stops at the first match, so items after it are never visited.
			foreach (var item in source)
			{
				if (predicate(item))
					return index;
				++index;
			}
			return -1;
		}

		// Fisher-Yates shuffle in place.
		public static void FastShuffle<T>(this List<T> list)
		{
			if (list == null)
				return;
			for (int i = list.Count - 1; i > 0; --i)
			{
				// j runs from 0 to i inclusive, so an element can stay where it is, which keeps
				// every order equally likely.
				int j = _random.Next(i + 1);
				T tmp = list[i];
				list[i] = list[j];
				list[j] = tmp;
			}
		}

		// Shuffle in place.
		public static void Shuffle<T>(List<T> list)
		{
			FastShuffle(list);
		}

		public static void SortedInsert<T>(this List<T> list, T item) where T : IComparable<T>
		{
			Collections.SortedInsert(list, item);
		}
		#endregion

		#region Unity
		// Destroys every child of the transform; immediate also detaches them at once (childCount is 0 on return).
		public static void DestroyChildren(this Transform parent, bool immediate = false)
		{
			if (parent == null)
				return;
			// Walks from the last child down, so detaching a child does not shift the indices of
			// the children still to visit.
			for (int i = parent.childCount - 1; i >= 0; --i)
			{
				var child = parent.GetChild(i);
				if (immediate)
					child.SetParent(null, false);
				UnityEngine.Object.Destroy(child.gameObject);
			}
		}
		#endregion
	}
}
