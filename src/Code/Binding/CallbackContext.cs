using System;
using System.Collections.Generic;
using System.Reflection;

namespace Bellanor
{
	// Collects the changes of an object (a NetworkObject or a FieldList) and reports them:
	// each change to the Field/FieldList that raised it (onChange...), then all of them at once in onChanges.
	// Between BeginUpdate and EndUpdate the changes are held and reported at the last EndUpdate.
	// Creating the context of an object creates its Field, FieldList and nested NetworkObject members
	// that are still null, and binds its Fields to it.
	public class CallbackContext
	{
		private readonly object _owner;
		private int _updateDepth;
		private CallbackArgs _pending = new CallbackArgs();

		public event EventHandler<CallbackArgs> onChanges;

		[ThreadStatic]
		private static List<Type> _constructing;

		public CallbackContext(object owner)
		{
			_owner = owner;
			InitMembers();
		}

		public object owner
		{
			get { return _owner; }
		}

		public bool isUpdating
		{
			get { return _updateDepth > 0; }
		}

		public void BeginUpdate()
		{
			lock (this)
			{
				_updateDepth++;
			}
		}

		public void EndUpdate()
		{
			CallbackArgs args = null;
			lock (this)
			{
				Debug.Assert(_updateDepth > 0, "CallbackContext.EndUpdate without BeginUpdate");
				if (_updateDepth > 0)
					_updateDepth--;
				if (_updateDepth == 0)
					args = TakePending();
			}
			if (args != null)
				Dispatch(args);
		}

		public void Fire(CallbackArg arg)
		{
			CallbackArgs args = null;
			lock (this)
			{
				if (arg.obj == null)
					arg.obj = _owner;
				_pending.Add(arg);
				if (_updateDepth == 0)
					args = TakePending();
			}
			if (args != null)
				Dispatch(args);
		}

		private CallbackArgs TakePending()
		{
			if (_pending.Count == 0)
				return null;
			var args = _pending;
			_pending = new CallbackArgs();
			return args;
		}

		private void Dispatch(CallbackArgs args)
		{
			foreach (var arg in args)
			{
				if (arg.source != null)
					arg.source.DispatchCallback(arg);
			}
			var handler = onChanges;
			if (handler != null)
				handler(_owner, args);
		}

		private void InitMembers()
		{
			if (_owner == null)
				return;
			var type = _owner.GetType();
			if (_constructing == null)
				_constructing = new List<Type>();
			_constructing.Add(type);
			try
			{
				for (var t = type; t != null && t != typeof(object); t = t.BaseType)
				{
					foreach (var info in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						var fieldType = info.FieldType;
						if (typeof(Field).IsAssignableFrom(fieldType))
						{
							var field = info.GetValue(_owner) as Field;
							if (field == null && !fieldType.IsAbstract)
							{
								field = (Field)Activator.CreateInstance(fieldType);
								info.SetValue(_owner, field);
							}
							if (field != null)
								field.Bind(this);
						}
						else if (typeof(IFieldList).IsAssignableFrom(fieldType))
						{
							if (info.GetValue(_owner) == null && !fieldType.IsAbstract && !fieldType.IsInterface)
								info.SetValue(_owner, Activator.CreateInstance(fieldType));
						}
						else if (typeof(NetworkObject).IsAssignableFrom(fieldType)
							&& !fieldType.IsAbstract
							&& info.IsDefined(typeof(NetworkObjectAttributeAlias), false)
							&& !_constructing.Contains(fieldType)
							&& fieldType.GetConstructor(Type.EmptyTypes) != null)
						{
							if (info.GetValue(_owner) == null)
								info.SetValue(_owner, Activator.CreateInstance(fieldType));
						}
					}
				}
			}
			finally
			{
				_constructing.RemoveAt(_constructing.Count - 1);
			}
		}
	}
}
