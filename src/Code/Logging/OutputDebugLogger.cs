/*
 * Sends every accepted log item to Unity's console, by default with category and time prefixes,
 * and cuts the message to its first 256 characters.
 */
using UnityEngine;

namespace Bellanor
{
	public class OutputDebugLogger : Logger
	{
		private bool _showCategory;
		private bool _showTime;
		
		public OutputDebugLogger() :
			this( LogCategory.All, true, true )
		{}
		
		public OutputDebugLogger( LogCategory loggingType ) :
			this( loggingType, true, true )
		{}
		
		public OutputDebugLogger( LogCategory loggingType, bool showCategory ) :
			this( loggingType, showCategory, true )
		{}
		
		public OutputDebugLogger( LogCategory loggingType, bool showCategory, bool showTime ) :
			base( loggingType )
		{
			_showCategory = showCategory;
			_showTime = showTime;
		}
		
		protected override void DoLog(Logger.Item item)
		{
			// {0,-6} left-aligns the category in six characters, so a three-letter name gets three
			// padding spaces before the separating space.
			var category = _showCategory ? string.Format("{0,-6} ", item.category ) : string.Empty;
			var time = _showTime ? string.Format("{0} ", item.time.ToString("HH:mm:ss.ff")) : string.Empty;
			UnityEngine.Debug.Log(string.Format("{0}{1}{2}", category, time, item.msg.Substring(0, item.msg.Length > 256 ? 256 : item.msg.Length)));
		}
	}
}
