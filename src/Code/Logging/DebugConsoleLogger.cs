/*
 * Writes log items to the in-game debug console only while that console is active, optionally
 * prefixed with the category and an HH:mm:ss.ff time.
 */
using UnityEngine;
using Opencoding.Console;

namespace Bellanor
{
	public class DebugConsoleLogger : Logger
	{
		private bool _showCategory;
		private bool _showTime;

		public DebugConsoleLogger( LogCategory loggingType = LogCategory.All, bool showCategory = true, bool showTime = false ) :
			base( loggingType )
		{
			_showCategory = showCategory;
			_showTime = showTime;
		}
		
		protected override void DoLog( Logger.Item item )
		{
			if ( DebugConsole.instance.Active )
			{
				var category = _showCategory ? string.Format("{0}: ", item.category ) : string.Empty;
				var time = _showTime ? string.Format("{0} ", item.time.ToString("HH:mm:ss.ff")) : string.Empty;

				// Messages are cut to their first 256 characters, so a 300-character message keeps
				// characters 0 through 255.
				string message = string.Format( "{0}{1}{2}", category, time, item.msg.Substring( 0, item.msg.Length > 256 ? 256 : item.msg.Length ) );
				
				DebugConsole.instance.LogMessage( message );
			}
		}
	}
}
