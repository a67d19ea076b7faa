/*
 * Keeps a static list of every live logger: constructing a logger adds it and disposing it removes
 * it, and both steps recompute the union of all loggers' categories. Log checks that union first,
 * formats the message once and passes the same Item to each logger whose own category covers it.
 * The base DoLog raises OnLog, while subclasses write elsewhere.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	public class Logger : Disposable
	{
		#region Logger
		private static List<Logger> _loggers = new List<Logger>();
		/// <summary>
		/// Union of every registered logger's category, used to skip formatting when no logger
		/// could accept a message.
		/// </summary>
		private static LogCategory _loggersLoggingType = LogCategory.None;
		
		public Logger()
			: this( LogCategory.All )
		{
		}
		
		public Logger( LogCategory loggingType ) 
		{
			_loggingCategory = loggingType;
			_loggers.Add( this );
			UpdateLoggersLoggingType();
		}
		
		public static bool Enable
		{
			get
			{
				return _loggers.Count != 0;
			}
		}
		
		#endregion

		#region LogItem
		public class Item
		{
			private LogCategory _category;
			private string _msg;
			private long _ticks;
			
			public Item( LogCategory type, string msg ) 
			{
				_category = type;
				_msg = msg;
				_ticks = DateTime.Now.Ticks;
			}
			
			public LogCategory category
			{
				get
				{
					return _category;
				}
			}
			public string msg 
			{
				get
				{
					return _msg;
				}
			}
			public long ticks 
			{
				get
				{
					return _ticks;
				}
			}
			public DateTime time
			{
				get
				{
					return new DateTime( _ticks );
				}
			}
		}
		#endregion

		#region LogArgs
		public class EventArgsItem : EventArgs
		{
			readonly Item _item;

			internal EventArgsItem(Item item)
			{
				_item = item;
			}

			public Item item 
			{
				get
				{
					return _item;
				}
			}
		}
		#endregion

		private LogCategory _loggingCategory;
		public LogCategory loggingCategory
		{
			get
			{
				return _loggingCategory;
			}
		}
			
		static public void Log(LogCategory type, string format, params object[] args)
		{
			// A message passes only if every bit of its category is set. With one logger for A and
			// one for B the union is A|B, so a message tagged A|B passes this check, yet no single
			// logger accepts it.
			if ( ( _loggersLoggingType & type) == type )
			{
				Item item = new Item( type, String.Format( format, args ) );
				foreach ( var logger in _loggers )
					if ( ( logger.loggingCategory & type ) == type )
						logger.DoLog( item );
			}
		}

		void UpdateLoggersLoggingType()
		{
			_loggersLoggingType = LogCategory.None;
			foreach ( var logger in _loggers )
				_loggersLoggingType |= logger.loggingCategory;
		}
		
		public event EventHandler<EventArgsItem> OnLog;
		
		protected virtual void DoLog(Item item)
		{
			if ( OnLog != null )
				OnLog( this, new EventArgsItem( item ) );
		}

		protected override void Dispose( bool diposing)
		{
			if ( diposing )
			{
				Debug.Check( _loggers.Remove( this ) );
				UpdateLoggersLoggingType();
			}
			base.Dispose( diposing );
		}
	}
}
