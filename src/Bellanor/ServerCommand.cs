/*
 * Runs one request/response exchange with the server at a time. Send stores the ack id returned by
 * Game.ServerSend and subscribes to websocket acknowledgements. OnServerResponse reacts only to
 * the matching id: it unsubscribes, and exposes the response events only while the
 * onServerResponseEvent handlers run. GetResponseEvent must therefore be called from inside those
 * handlers.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	public class ServerCommand
	{
		private bool _isInCall = false;

		protected int _ackId = -1;

		public event Action onServerResponseEvent;

		public List<INetworkEvent> respondEvents
		{
			get;
			private set;
		}

		public bool isInCall
		{
			get { return _isInCall; }
		}

		public int Send(params object[] data)
		{
			if(!_isInCall)
			{
				_isInCall = true;
				_ackId = Game.instance.ServerSend(data);
                
                // An ack id of -1 means nothing was sent, so the call flag is cleared and no
                // listener is added. Send also returns -1 when a call is already pending.
                if (_ackId != -1)
                {
                    Game.instance.onWebSocketAcknowledged += OnServerResponse;
                }
                else
                {
                    _isInCall = false;
                }

				return _ackId;
			}

			return -1;
		}

		private void OnServerResponse(int ackId, List<INetworkEvent> respondEvents)
		{
			if(_ackId == ackId)
			{
				_isInCall = false;
				Game.instance.onWebSocketAcknowledged -= OnServerResponse;

				this.respondEvents = respondEvents;
				Utils.Fire(onServerResponseEvent);
				// Outside the handlers respondEvents is null.
				this.respondEvents = null;
			}
		}

		/// <summary>
		/// Returns the first response event of type T, or null if there is none.
		/// </summary>
		public T GetResponseEvent<T>() where T : NetworkEvent
		{
			foreach(var evt in respondEvents)
			{
				var foundEvent = evt as T;
				if(foundEvent != null)
				{
					return foundEvent;
				}
			}

			return null;
		}

		public void ClearCallbacks()
		{
			// Removes all response handlers but leaves a pending call waiting.
			onServerResponseEvent = null;
		}
	}
}
