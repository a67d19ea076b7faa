/*
 * Common base for the game's socket clients. Subclasses implement connect, close and send, and
 * report back through the protected Fire methods. Those methods pass small event objects to the
 * public onOpen, onMessage, onClose and onError delegates. CreateWS is the factory.
 */
using System;
using UnityEngine;


namespace Bellanor
{
	public abstract class WebSocket
	{
	    //---Method
		public
		WebSocket (string url, string name)
		{
			_url = url;
			_name = name;
		}
		
		public abstract void 
		Connect ();
		
		public abstract void
		Close ();
		
		public abstract void
		Close (ushort code);
		
		public abstract void
		Send (string data);

		public static WebSocket
		CreateWS (string url, string name)
		{
			// Every call returns a WebSocket_Sharp whatever the platform, so the polling client
			// has to be constructed directly.
			return new WebSocket_Sharp (url, name);
		}

		//---Property
		public string
		name {
			get { return _name; }
		}

		public string
		url {
			get { return _url; }
		}

		//---Utils
		protected void
		FireOnClose (CloseEvent evt)
		{
			onClose.Fire (evt);
		}

		protected void
		FireOnError (ErrorEvent evt)
		{
			onError.Fire (evt);
		}

		protected void
		FireOnMessage (MessageEvent evt)
		{
			onMessage.Fire (evt);
		}

		protected void
		FireOnOpen (OpenEvent evt)
		{
			onOpen.Fire (evt);
		}

		
		//===Event
		public System.Action<CloseEvent>
		onClose;
		
		public System.Action<ErrorEvent>
		onError;
		
		public System.Action<MessageEvent>
		onMessage;
		
		public System.Action<OpenEvent>
		onOpen;
		
		//===Event Type
		public class CloseEvent
		{
			public CloseEvent (ushort code)
			{
				this.code = code;
			}
			
			/// <summary>
			/// The close code reported by the subclass, for example 1000 after
			/// WebSocketWebGl.Close().
			/// </summary>
			public ushort
			code { get; private set; }
		}
		
		/// <summary>
		/// Carries no details; listeners learn only that an error happened.
		/// </summary>
		public class ErrorEvent
		{
			public ErrorEvent ()
			{
				
			}
		}
		
		public class MessageEvent
		{
			public MessageEvent (string data)
			{
				this.data = data;
			}
			
			public string
			data { get; private set; }
		}
		
		public class OpenEvent
		{
			public OpenEvent ()
			{
				
			}
		}
		
		private string
		_name;
		
		private string
		_url;
	}
}
