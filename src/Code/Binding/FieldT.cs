using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bellanor
{
	// A Field holding a T. Reads as a T wherever a T is expected (implicit conversion).
	public class Field<T> : Field
	{
		private T _value;

		public Field()
		{
		}

		public Field(T value)
		{
			_value = value;
		}

		public T value
		{
			get { return _value; }
			set { Set(value); }
		}

		// The value read as a bool or as an int.
		public bool Bool
		{
			get { return Convert.ToBoolean(_value, CultureInfo.InvariantCulture); }
		}

		public int Int
		{
			get { return Convert.ToInt32(_value, CultureInfo.InvariantCulture); }
		}

		public override object boxedValue
		{
			get { return _value; }
		}

		// Sets the value; onChange fires when it differs from the current one.
		public void Set(T value)
		{
			if (EqualityComparer<T>.Default.Equals(_value, value))
				return;
			var old = _value;
			_value = value;
			Fire(old, value);
		}

		// Sets the value without reporting a change.
		public void SilentSet(T value)
		{
			_value = value;
		}

		public override bool TrySetValue(object value)
		{
			T converted;
			if (!TryConvert(value, out converted))
				return false;
			Set(converted);
			return true;
		}

		internal static bool TryConvert(object value, out T converted)
		{
			object result;
			if (Field.TryConvert(value, typeof(T), out result))
			{
				converted = (T)result;
				return true;
			}
			converted = default(T);
			return false;
		}

		public static implicit operator T(Field<T> field)
		{
			return ReferenceEquals(field, null) ? default(T) : field._value;
		}

		public override string ToString()
		{
			return _value == null ? string.Empty : _value.ToString();
		}
	}
}
