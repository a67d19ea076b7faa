using System;
using TMPro;

namespace Bellanor
{
	/// <summary>
	/// Counts a number shown in a text up or down to a target. The value is written through formater when set,
	/// else into format ("{0}" by default) as a whole number.
	/// </summary>
	public class TextTweener : Tweener
	{
		readonly TMP_Text _text;
		string _format;
		Func<double, string> _formater;

		public TextTweener(TMP_Text text, double initial, string format = null, Func<double, string> formater = null) : base(initial)
		{
			_text = text;
			_format = format;
			_formater = formater;
			Apply(initial);
		}

		public string format
		{
			set
			{
				_format = value;
				Apply(Current);
			}
		}

		public Func<double, string> formater
		{
			set
			{
				_formater = value;
				Apply(Current);
			}
		}

		protected override void Apply(double value)
		{
			if (_text == null)
			{
				return;
			}

			if (_formater != null)
			{
				_text.text = _formater(value);
			}
			else
			{
				string number = ((long)Math.Round(value)).ToString();
				_text.text = string.IsNullOrEmpty(_format) ? number : string.Format(_format, number);
			}
		}
	}
}
