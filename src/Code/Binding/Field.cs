using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Bellanor
{
	// An observable value held by a NetworkObject: onChange reports each change of its value (a FieldArg).
	// The value type is given by Field<T>; NetworkObject.UpdateFrom sets it from server data with TrySetValue.
	public abstract class Field : ICallbackSource
	{
		private static int _lastId;

		private readonly int _id = Interlocked.Increment(ref _lastId);
		private CallbackContext _context;

		public event EventHandler<CallbackArg> onChange;

		// Unique number of this field; a FieldArg carries the id of the field that changed.
		public int id
		{
			get { return _id; }
		}

		// The context of the object holding this field (null for a free field).
		public CallbackContext context
		{
			get { return _context; }
		}

		internal void Bind(CallbackContext context)
		{
			_context = context;
		}

		public abstract object boxedValue { get; }

		// Sets the value from server data (converted to the field's type); false when it cannot be converted.
		public abstract bool TrySetValue(object value);

		// Reports the current value as changed (for values changed in place, e.g. a dictionary).
		public void FireChangeEvent()
		{
			var value = boxedValue;
			Fire(value, value);
		}

		protected void Fire(object valueOld, object valueNew)
		{
			var arg = new FieldArg(this, valueOld, valueNew);
			if (_context != null)
			{
				_context.Fire(arg);
			}
			else
			{
				arg.obj = this;
				DispatchCallback(arg);
			}
		}

		// Converts server data (MiniJSON: long, double, bool, string, null, List<object>,
		// Dictionary<string, object>) to the given type: numbers and strings by Convert, enums by name or
		// number, List<V> and Dictionary<string, V> element by element.
		internal static bool TryConvert(object value, Type type, out object result)
		{
			result = null;
			var target = Nullable.GetUnderlyingType(type) ?? type;
			if (value == null)
			{
				if (type.IsValueType && target == type)
					return false;
				return true;
			}
			if (type.IsInstanceOfType(value))
			{
				result = value;
				return true;
			}
			try
			{
				if (target.IsEnum)
				{
					if (value is string)
						result = Enum.Parse(target, (string)value, true);
					else
						result = Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
					return true;
				}
				if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
				{
					result = Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
					return true;
				}
				if (target.IsGenericType && target.GetGenericTypeDefinition() == typeof(List<>) && value is IList)
				{
					var elementType = target.GetGenericArguments()[0];
					var list = (IList)Activator.CreateInstance(target);
					foreach (var item in (IList)value)
					{
						object element;
						if (!TryConvert(item, elementType, out element))
							return false;
						list.Add(element);
					}
					result = list;
					return true;
				}
				if (target.IsGenericType && target.GetGenericTypeDefinition() == typeof(Dictionary<,>)
					&& target.GetGenericArguments()[0] == typeof(string) && value is IDictionary<string, object>)
				{
					var elementType = target.GetGenericArguments()[1];
					var dictionary = (IDictionary)Activator.CreateInstance(target);
					foreach (var entry in (IDictionary<string, object>)value)
					{
						object element;
						if (!TryConvert(entry.Value, elementType, out element))
							return false;
						dictionary[entry.Key] = element;
					}
					result = dictionary;
					return true;
				}
			}
			catch (FormatException)
			{
			}
			catch (InvalidCastException)
			{
			}
			catch (OverflowException)
			{
			}
			catch (ArgumentException)
			{
			}
			return false;
		}

		void ICallbackSource.DispatchCallback(CallbackArg arg)
		{
			DispatchCallback(arg);
		}

		private void DispatchCallback(CallbackArg arg)
		{
			var handler = onChange;
			if (handler != null)
				handler(this, arg);
		}
	}
}
