/*
 * A WebSocket client that polls a handle each frame instead of receiving callbacks. Connect
 * creates the handle and registers Update with the game scheduler at BeginFrame. Update reads the
 * socket state on every frame and raises the open, message and close events from it. The
 * _connecting and _closing flags gate the open event, reads and Send. A _handle of -1 means there
 * is no socket; reaching the closed state resets both flags and the handle and stops the polling.
 */
using UnityEngine;

namespace Bellanor
{
	public class WebSocketWebGl : WebSocket
	{
	    //---Methods
		public
		WebSocketWebGl (string url, string name) : base (url, name)
		{
		}

		private void
		Log( string msg )
		{
		}
		
		public void
		Update ()
		{
			if (_handle == -1) {
				return;
			}
			int state = SocketState (_handle);
			if (state != _lastState) {
				Log ("state change from " + _lastState + " to " + state);
				_lastState = state;
			}
			// State values follow the browser WebSocket readyState numbering: 0 connecting, 1
			// open, 2 closing, 3 closed. Any other value is ignored.
			switch (state) {
			case WS_CONNECTING:
				break;
			case WS_OPEN:
				// While a close is pending, nothing more is read even though the socket still
				// reports open.
				if (_closing) {
					break;
				}
				// The first open state seen after Connect only fires onOpen. Data is read on later
				// frames, so the frame that delivers open never reads a message.
				if (_connecting) {
					_connecting = false;
					FireOnOpen (new OpenEvent ());
				} else {
					// At most one message is read per frame, and a length of 0 means nothing is
					// waiting.
					int recvLength = SocketRecvLength (_handle);
					if (recvLength != 0) {
						byte[] buffer = new byte[recvLength];
						int recved = SocketRecv (_handle, buffer, recvLength);
						// A read that returns 0 bytes is treated as a failure, and the buffer is
						// dropped without an event.
						if (recved == 0) {
							Log ("received error!!! ");
						} else {
							string msg = System.Text.Encoding.UTF8.GetString (buffer);
							Log ("received: " + msg);
							FireOnMessage (new MessageEvent (msg));
						}
					}
				}
				break;
			case WS_CLOSING:
				break;
			case WS_CLOSED:
				// onClose gets the socket's close code. The reset that follows lets a later
				// Connect create a new socket.
				int closedCode = SocketGetClosedCode (_handle);
				FireOnClose (new CloseEvent ((ushort)closedCode));
				_closing = false;
				_connecting = false;
				_handle = -1;
				Game.instance.gameScheduler.UnregisterUpdate (Update);
				break;
			default:
				break;
			}
		}
		
		public override void
		Connect ()
		{
			// Connect is ignored while a handle exists, including while a close is still pending.
			if (_handle != -1) {
				Log( "Connect: already connected" );
				return;
			}
			_connecting = true;
			_handle = SocketCreate (url);
			// Polling starts here; Update is what fires every event, so without this registration
			// none would arrive.
			Game.instance.gameScheduler.RegisterUpdate (Update, Scheduler.Priority.BeginFrame);
		}
		
		public override void
		Close ()
		{
			// 1000 is the WebSocket close code for a normal closure.
			Close (1000);
		}

		public override void
		Close (ushort code)
		{
			if (_handle == -1) {
				Log( "Close: socket not connected" );
				return;
			}
			if (_closing) {
				return;
			}
			// _closing is set before the close request so that Update stops reading and Send
			// refuses. It is cleared only when Update sees the closed state.
			_closing = true;
			SocketClose (_handle , code);
		}
		
		public override void
		Send (string data)
		{
			// Text goes out as UTF-8, which matches the UTF-8 decoding of received messages.
			Send (System.Text.Encoding.UTF8.GetBytes (data));
		}
		
		public void
		Send (byte[] buffer)
		{
			// Data that cannot be sent is dropped, not queued: with no handle, before open, while
			// closing, or in any state other than open.
			if (_handle == -1) {
				Log( "Send: socket not connected" );
				return;
			}
			if (_connecting) {
				Log( "Send: socket not ready: connecting" );
				return;
			}
			if (_closing) {
				Log( "Send: socket not ready: closing" );
				return;
			}
			int state = SocketState (_handle);
			if (state == WS_OPEN) {
				Log ("Send buffer of length : " + buffer.Length);
				SocketSend (_handle, buffer, buffer.Length);
			} else {
				Log ("Send: invalid socket state " + state);
			}
		}

		//---Interop
		private static int
		SocketCreate (string url)
		{
			return 0;
		}
		
		private static int
		SocketState (int socketInstance)
		{
			return 0;
		}
		
		private static void
		SocketSend (int socketInstance, byte[] ptr, int length)
		{
		}
		
		private static int
		SocketRecv (int socketInstance, byte[] ptr, int length)
		{
			return 0;
		}
		
		private static int
		SocketRecvLength (int socketInstance)
		{
			return 0;
		}
		
		private static void
		SocketClose (int socketInstance, int code)
		{
		}
		
		private static int
		SocketGetClosedCode (int socketInstance)
		{
			return 0;
		}
		
		private static int
		SocketError (int socketInstance, byte[] ptr, int length)
		{
			return 0;
		}

		//---Consts
		private const int
		WS_CONNECTING = 0;
		
		private const int
		WS_OPEN = 1;
		
		private const int
		WS_CLOSING = 2;
		
		private const int
		WS_CLOSED = 3;

		//---Variables
		private bool
		_connecting = false;

		private bool
		_closing = false;
		
		/// <summary>
		/// -1 means no socket; Connect, Close, Send and Update all check for it.
		/// </summary>
		private int
		_handle = -1;
		
		/// <summary>
		/// Starting at -1 makes the first polled state always count as a change.
		/// </summary>
		private int 
		_lastState = -1;
	}
}
