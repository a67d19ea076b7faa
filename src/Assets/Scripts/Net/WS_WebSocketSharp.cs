/*
 * Adapts the WebSocketSharp client to the game's WebSocket base. The constructor wires the
 * library's open, close, message and error events to the base Fire methods. It also sends the
 * library's trace-level log into the game Logger, tagged with the socket name.
 */
using System;
using UnityEngine;

namespace Bellanor
{
	using WebSocketSharp;

	public class WebSocket_Sharp : WebSocket
	{
		public
		WebSocket_Sharp (string url, string name) : base (url, name)
		{
			_webSocket = new WebSocketSharp.WebSocket (url);
			_webSocket.Log.Level = LogLevel.Trace;
			_webSocket.Log.Output = Log;
			_webSocket.OnOpen += WebSocketOnOpen;
			_webSocket.OnClose += WebSocketOnClose;
			_webSocket.OnMessage += WebSocketOnMessage;
			_webSocket.OnError += WebSocketOnError;
		}

		private void
		Log (LogData data, string msg)
		{
			// Only data.Message is written, prefixed with this socket's name.
			Logger.Log(LogCategory.Net, string.Format ("{0}: Message: {1}", name, data.Message));
		}

		public override void
		Connect ()
		{
			// The field is copied to a local so the pool thread works on this client even if Close
			// later nulls _webSocket. Connect returns before the handshake ends, so its outcome
			// arrives only through the events.
			WebSocketSharp.WebSocket webSocket = _webSocket;
			System.Threading.ThreadPool.QueueUserWorkItem (delegate { webSocket.Connect (); });
		}
		
		public override void
		Close ()
		{
			// Close nulls the client, so a closed instance cannot send, close again or reconnect.
			_webSocket.Close ();
			_webSocket = null;
		}
		
		public override void
		Close (ushort code)
		{
			_webSocket.Close (code);
			_webSocket = null;
		}
		
		public override void
		Send (string data)
		{
			_webSocket.Send (data);
		}
		
		private void
		WebSocketOnError (object sender, WebSocketSharp.ErrorEventArgs e)
		{
			
			// The library's error details are not passed on; listeners get an empty ErrorEvent.
			FireOnError (new ErrorEvent ());
		}
		
		private void
		WebSocketOnMessage (object sender, WebSocketSharp.MessageEventArgs e)
		{
			FireOnMessage (new MessageEvent (e.Data));
		}
		
		private void
		WebSocketOnClose (object sender, WebSocketSharp.CloseEventArgs e)
		{
			
			FireOnClose (new CloseEvent (e.Code));
		}
		
		private void
		WebSocketOnOpen (object sender, EventArgs e)
		{
			FireOnOpen (new OpenEvent ());
		}
		
		private WebSocketSharp.WebSocket
		_webSocket;
	}
}
