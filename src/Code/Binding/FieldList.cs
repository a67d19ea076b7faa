/*
 * Keeps a List<T> and, for each distinct element that is a NetworkObject, one subscription to its
 * callbackContext.onChanges, recorded in _childHandlers so it can be removed later. Every change
 * goes through the indexer, Add or RemoveAt: each updates _items first, then the subscriptions,
 * then sends an arg through the list's own CallbackContext. DispatchCallback later routes that arg
 * to onChildChange or onChange.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Bellanor
{
	// An observable list held by a NetworkObject. onChange reports elements added (FieldListInsertedArg),
	// removed (FieldListRemovedArg) or replaced (FieldListReplacedArg); onChildChange reports the changes of an element
	// that is itself a NetworkObject (ChildCallbackArg). Changes between context.BeginUpdate and EndUpdate
	// are reported at EndUpdate.
	// UpdateFrom (server data) updates the elements in place by position, adds the new ones at the end
	// and removes those past the end of the data, then reports the update in onChange (CallbackUpdatedFromArg), as
	// NetworkObject.UpdateFrom does for an object.
	public class FieldList<T> : IFieldList, IEnumerable<T>, ICallbackSource
	{
		private readonly List<T> _items = new List<T>();
		private readonly CallbackContext _context;
		/// <summary>
		/// Keyed by the object itself, so an object held in two slots has one handler and its
		/// changes are reported once.
		/// </summary>
		private readonly Dictionary<object, EventHandler<CallbackArgs>> _childHandlers = new Dictionary<object, EventHandler<CallbackArgs>>();

		public event EventHandler<CallbackArg> onChange;
		public event EventHandler<CallbackArg> onChildChange;

		public FieldList()
		{
			_context = new CallbackContext(this);
		}

		public CallbackContext context
		{
			get { return _context; }
		}

		public int Count
		{
			get { return _items.Count; }
		}

		public int Length
		{
			get { return _items.Count; }
		}

		public T this[int index]
		{
			get { return _items[index]; }
			set
			{
				var old = _items[index];
				// Assigning an equal value changes nothing and fires nothing.
				if (EqualityComparer<T>.Default.Equals(old, value))
					return;
				// _items is written before Detach because Detach keeps the subscription if old
				// still sits in another slot.
				_items[index] = value;
				Detach(old);
				Attach(value);
				Fire(new FieldListReplacedArg(old, value));
			}
		}

		public void Add(T item)
		{
			_items.Add(item);
			Attach(item);
			Fire(new FieldListInsertedArg(item));
		}

		public bool Remove(T item)
		{
			// Only the first occurrence is removed, found with the default equality.
			int index = _items.IndexOf(item);
			if (index < 0)
				return false;
			RemoveAt(index);
			return true;
		}

		public void RemoveAt(int index)
		{
			var old = _items[index];
			// Removed from _items before Detach, for the same reason as in the indexer.
			_items.RemoveAt(index);
			Detach(old);
			Fire(new FieldListRemovedArg(old));
		}

		public bool Contains(T item)
		{
			return _items.Contains(item);
		}

		public void Clear()
		{
			if (_items.Count == 0)
				return;
			_context.BeginUpdate();
			// Works from the last index so the indices still to visit stay valid: with 3 items it
			// removes 2, then 1, then 0.
			for (int i = _items.Count - 1; i >= 0; --i)
				RemoveAt(i);
			_context.EndUpdate();
		}

		public void UpdateFrom(List<object> src)
		{
			if (src == null)
				return;
			_context.BeginUpdate();
			try
			{
				bool isNetworkObject = typeof(NetworkObject).IsAssignableFrom(typeof(T));
				for (int i = 0; i < src.Count; ++i)
				{
					if (isNetworkObject)
					{
						var data = src[i] as Dictionary<string, object>;
						// An existing non-null element is updated in place, so its identity and
						// subscription stay; only a missing or null slot gets a new instance. A
						// non-dictionary entry leaves the existing element as it is.
						if (i < _items.Count && _items[i] != null)
						{
							if (data != null)
								(_items[i] as NetworkObject).UpdateFrom(data);
						}
						else
						{
							// The new object is filled before it is stored, so those changes are
							// not relayed as child changes.
							var item = (T)Reflection.CreateInstance(typeof(T));
							if (data != null)
								(item as NetworkObject).UpdateFrom(data);
							if (i < _items.Count)
								this[i] = item;
							else
								Add(item);
						}
					}
					else
					{
						T value;
						// A failed entry is skipped with a warning. The element at that position
						// keeps its old value, and past the end nothing is added, so later values
						// move down: on an empty list, if the second of three entries fails, the
						// list ends as the first and third.
						if (!Field<T>.TryConvert(src[i], out value))
						{
							Debug.Warning("Cannot assign {0} to an element of FieldList<{1}>", src[i], typeof(T).Name);
							continue;
						}
						if (i < _items.Count)
							this[i] = value;
						else
							Add(value);
					}
				}
				// Drops the surplus from the end, one removed arg each.
				while (_items.Count > src.Count)
					RemoveAt(_items.Count - 1);
				Fire(new CallbackUpdatedFromArg());
			}
			finally
			{
				// Closes the update even when a conversion or a child's UpdateFrom throws.
				_context.EndUpdate();
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _items.GetEnumerator();
		}

		private void Fire(CallbackArg arg)
		{
			// Overwrites any source already on the arg, so every arg from this list names the
			// list.
			arg.source = this;
			_context.Fire(arg);
		}

		private void Attach(T item)
		{
			var networkObject = item as NetworkObject;
			if (networkObject == null || _childHandlers.ContainsKey(networkObject))
				return;
			// Wraps the child's batch of args in one ChildCallbackArg and fires it through this
			// list's context.
			EventHandler<CallbackArgs> handler = (sender, args) => Fire(new ChildCallbackArg(networkObject, args));
			_childHandlers.Add(networkObject, handler);
			networkObject.callbackContext.onChanges += handler;
		}

		private void Detach(T item)
		{
			var networkObject = item as NetworkObject;
			EventHandler<CallbackArgs> handler;
			if (networkObject == null || _items.Contains(item) || !_childHandlers.TryGetValue(networkObject, out handler))
				return;
			_childHandlers.Remove(networkObject);
			networkObject.callbackContext.onChanges -= handler;
		}

		void ICallbackSource.DispatchCallback(CallbackArg arg)
		{
			// A ChildCallbackArg goes only to onChildChange; every other arg goes only to
			// onChange.
			var handler = arg is ChildCallbackArg ? onChildChange : onChange;
			if (handler != null)
				handler(this, arg);
		}
	}
}
