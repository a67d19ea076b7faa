/*
 * Holds one power record read from a binary stream and splits its modifies text into a field name
 * and a number, so DeSerialize must run before ParseModifies.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Bellanor
{
	public class PowerData {
		public double modifierValue;
		public string modifierField;

		public string uid = null;
		public string target = null;
		public string condition = null;
		public string modifies = null;
		public string hash = null;
		private readonly Regex _regex = Utils.CreateRegex("([_a-zA-Z]+)([\\+\\-0-9\\.]+)");

		public void ParseModifies()
		{
			// Group 1 takes the leading letters and underscores and group 2 the signed number,
			// e.g. "speed+1.5" gives "speed" and 1.5, read with the invariant culture.
			Match match = _regex.Match(modifies);
			modifierField = match.Groups[1].Value;
			modifierValue = Convert.ToDouble(match.Groups[2].Value, CultureInfo.InvariantCulture);
		}

		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			target = reader.ReadString();
			condition = reader.ReadString();
			modifies = reader.ReadString();
			hash = reader.ReadString();
		}
	}
}
