/*
 * Runs per-frame callbacks in Priority order. RegisterUpdate inserts each callback through
 * Collections.SortedInsert, and ActionItem.CompareTo compares the items by priority alone. Update
 * calls each registered callback on a snapshot of the list, so callbacks may register or
 * unregister while a pass is running. UnregisterUpdate and UnregisterAll clear _isRegistered,
 * which stops a removed item from running later in the same pass.
 */
using System;
using System.Collections.Generic;


namespace Bellanor
{
	public class Scheduler
	{
		public enum Priority
		{
			BeginFrame,
			ServerEvent,
			Fsm,
			Physic,
			Render,
			Ui,
			EndFrame
		}

		private class ActionItem : IComparable<ActionItem>
		{
			public Priority _priority;
			public SchedulerUpdate _action;
			public bool _isRegistered;

			public int CompareTo( ActionItem other )
			{
				// Equal priorities compare as 0, so the order among them comes from the insertion
				// alone.
				return _priority.CompareTo( other._priority );
			}
		}

		//---Methods
		public
		Scheduler()
		{
		}

		public void
		Update()
		{
			List<ActionItem> actions = new List<ActionItem>( _actionItems );
			foreach( ActionItem actionItem in actions )
			{
				if( actionItem._isRegistered )
				{
					actionItem._action();
				}
			}
		}

		public void
		RegisterUpdate( SchedulerUpdate update, Priority priority )
		{
			// Registering the same delegate twice adds two items, and it then runs twice per
			// Update.
			ActionItem actionItem = new ActionItem { _priority = priority, _action = update, _isRegistered = true };
			Collections.SortedInsert( _actionItems, actionItem );
		}

		public void
		UnregisterTarget( object target )
		{
			// Items are matched by delegate Target, so passing null removes every static callback.
			// _isRegistered is not cleared here, so a callback removed during a pass still runs
			// later in that pass from the snapshot.
			_actionItems.RemoveAll( (ActionItem actionItem) => {return actionItem._action.Target == target;} );
		}

		public void
		UnregisterUpdate( SchedulerUpdate update )
		{
			List<ActionItem> actions = new List<ActionItem>( _actionItems );
			foreach( ActionItem actionItem in actions )
			{
				// Delegate equality compares target and method, so every item for that callback is
				// removed.
				if( actionItem._action == update )
				{
					actionItem._isRegistered = false ;
					_actionItems.Remove( actionItem );
				}
			}
		}

		public void
		UnregisterAll()
		{
			foreach( ActionItem actionItem in _actionItems )
			{
				actionItem._isRegistered = false ;
			}
			_actionItems.Clear();
		}

		//---Variables
		public delegate void SchedulerUpdate();

		private List<ActionItem> _actionItems = new List<ActionItem>();
	}
}
