using System;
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
