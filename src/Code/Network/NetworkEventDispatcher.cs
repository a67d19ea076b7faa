/*
 * Routes network events to handlers registered per event type. Each type's registry index selects
 * a slot that holds a priority-ordered listener list, or null when the type has no listeners.
 * Dispatch walks a copy of the slot's list. Removals requested during the walk are only marked,
 * skipped for the rest of it and applied afterwards, so handlers may unsubscribe mid-dispatch.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Bellanor
{
	public class NetworkEventDispatcher
	{
		public enum Priority
		{
			Minimum = 0,
			Lowest = 64,
			Normal = 132,
			Highest = 196,
			Maximum = 255
		}
		
		public class NetworkEventListener : IComparable<NetworkEventListener>
		{
			private Priority _priority;
			private EventHandler<EventArgs> _eventHandler;

			public NetworkEventListener( Priority priority, EventHandler<EventArgs> eventHandler )
			{
				_priority = priority;
				_eventHandler = eventHandler;
			}
			
			public Priority priority
			{
				get
				{
					return _priority;
				}
			}

			public EventHandler<EventArgs> eventHandler
			{
				get
				{
					return _eventHandler;
				}
			}

			public int CompareTo( NetworkEventListener other )
			{
				// The operands are swapped, so an ascending order places higher priorities first.
				return other._priority.CompareTo( _priority );
			}
		}
		
		/// <summary>
		/// Indexed by NetworkEventRegistry.index; an entry stays null until a listener of that type
		/// is added, and becomes null again once its list is emptied outside a dispatch.
		/// </summary>
		private List<List<NetworkEventListener>> _listeners = new List<List<NetworkEventListener>>();
		/// <summary>
		/// The list currently being dispatched, or null; removals aimed at it go to
		/// _DispatchingListenerRemoved instead.
		/// </summary>
		private List<NetworkEventListener> _DispatchingListenerList;
		private List<NetworkEventListener> _DispatchingListenerRemoved = new List<NetworkEventListener>();

		public NetworkEventDispatcher()
		{
			// Sized from the registry count at construction, so events must be registered first;
			// with no registries, AddListener's index assertion fails.
			Collections.Resize( _listeners, NetworkEventRegistry.registries.Count, (List<NetworkEventListener>)null );
		}
		
		public class EventArgs : System.EventArgs
		{
			private NetworkEventDispatcher _dispatcher;
			private INetworkEvent _evt;
			
			internal EventArgs( NetworkEventDispatcher dispatcher, INetworkEvent networkEvent)
			{
				_dispatcher = dispatcher;
				_evt = networkEvent;
			}
			
			public NetworkEventDispatcher dispatcher
			{
				get
				{
					return _dispatcher;
				}
			}

			public INetworkEvent evt
			{
				get
				{
					return _evt;
				}
			}
			
			public override string ToString()
			{
				return Json.Construct("EventDispatcher", _dispatcher, "NetworkEvent", _evt );
			}
		}

		public void Dispatch( INetworkEvent evt )
		{
			// Dispatch is not reentrant: a handler that dispatches again trips these assertions.
			Debug.Assert(_DispatchingListenerList == null );
			Debug.Assert(_DispatchingListenerRemoved.Count == 0 );
			// The lookup uses the event's exact runtime type, so listeners for a base type are not
			// called for a derived event.
			var aRegistry = NetworkEventRegistry.GetRegistry( evt.GetType() );
			var aListenerList = _listeners[ aRegistry.index ];
			if ( aListenerList != null )
			{
				_DispatchingListenerList = aListenerList;
				// Walking a copy lets handlers add listeners during the walk; those join the live
				// list but are first called on the next dispatch.
				var aListenerListDispatching = new List<NetworkEventListener>( aListenerList );
				foreach( var listener in aListenerListDispatching )
				{
					if ( !_DispatchingListenerRemoved.Contains( listener ) )
					{
						EventArgs e = new EventArgs( this, evt );
						listener.eventHandler( this, e );
					}
				}
				// Marked listeners are purged after the walk and the marks cleared, which restores
				// the idle state the assertions at the top expect.
				aListenerList.RemoveAll( listener => _DispatchingListenerRemoved.Contains( listener ) );
				_DispatchingListenerRemoved.Clear();
				_DispatchingListenerList = null;
			}
		}

		public void AddListener<T>( EventHandler<EventArgs> eventHandler, Priority priority = Priority.Normal  )
			where T : NetworkEvent
		{
			var registry = NetworkEventRegistry.GetRegistry( typeof( T ) );
			Debug.Assert(registry != null);
			Debug.Assert(registry.index < _listeners.Count);
			
			var listenerList = _listeners[ registry.index ];
			if ( listenerList == null )
			{
				listenerList = new List<NetworkEventListener>();
				_listeners[ registry.index ] = listenerList;
			}
			
			var listener = new NetworkEventListener( priority, eventHandler );
			// When the handler's target is Disposable, its disposal removes every T listener whose
			// target equals the dispose sender; each AddListener call adds one more such
			// subscription.
			if (eventHandler.Target != null && eventHandler.Target is Disposable)
			{
				var target = eventHandler.Target as Disposable;
				target.onDispose += (sender, e) => this.RemoveAllListeners<T>(sender);
			}
			listenerList.SortedInsert( listener );
		}
		
		public void RemoveAllListeners<T>( object target )
			where T : NetworkEvent
		{
			var registry = NetworkEventRegistry.GetRegistry( typeof( T ) );
			Debug.Assert(registry != null);
			Debug.Assert(registry.index < _listeners.Count);
			var listenerList = _listeners[ registry.index ];
			if ( listenerList != null )
			{
				if ( listenerList == _DispatchingListenerList )
					_DispatchingListenerRemoved.AddRange( listenerList.Where( l => l.eventHandler.Target == target ) );
				else
				{
					listenerList.RemoveAll( l => l.eventHandler.Target == target );
					if ( listenerList.Count == 0 )
						_listeners[ registry.index ] = null;
				}
			}
		}
		
		public void RemoveListener<T>( EventHandler<EventArgs> eventHandler  )
			where T : NetworkEvent
		{
			var registry = NetworkEventRegistry.GetRegistry( typeof( T ) );
			Debug.Assert(registry != null);
			Debug.Assert(registry.index < _listeners.Count);
			var listenerList = _listeners[ registry.index ];
			if ( listenerList != null )
			{
				if ( listenerList == _DispatchingListenerList )
					_DispatchingListenerRemoved.AddRange( listenerList.Where( l => l.eventHandler == eventHandler ) );
				else
				{
					listenerList.RemoveAll( l => l.eventHandler == eventHandler );
					if ( listenerList.Count == 0 )
						_listeners[ registry.index ] = null;
				}
			}
		}
	}
}
