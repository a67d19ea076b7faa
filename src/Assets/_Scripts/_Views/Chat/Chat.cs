/*
 * Keeps the last chat broadcasts for each target in memory and raises events as they change.
 * Connect subscribes the three server handlers, each ChatEvent is parsed into a Broadcast and
 * passed to Add, and local city notifications join the same queues through SendNotification.
 * Broadcasts leave a queue through the size cap, through a sender deletion, or, for City only,
 * through Disconnect.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
	// The chat goes through the game's own server connection: messages are sent as commands,
	// and arrive as ChatEvent / ChatChannelEvent / DeleteMessageEvent.
	public class Chat
	{
		public enum Target
		{
			World = 0,
			City = 1,
			Notification = 2
		}

		public class Broadcast
		{
			public BellanorPackets.Broadcast.TargetType targetType;
			public string senderId;
			public string senderName;
			public string text;
			public string cityId;
			public long level;
			public long pvpRank;
			public long time;
			public object data;
		}

		const int MAX_BROADCASTS = 50;

		Dictionary<Target, Queue<Broadcast>> _broadcasts = new Dictionary<Target, Queue<Broadcast>>();
		bool _isConnected;

		public Dictionary<long, long> channelPopulations = new Dictionary<long, long>();
		public Dictionary<string, long> invitedPlayers = new Dictionary<string, long>();
		public Dictionary<string, long> reportedPlayers = new Dictionary<string, long>();

		public event Action<Broadcast> onBroadcast;
		public event Action onChatDelete;
		public event Action<long, long> onChannelPopulationChanged;

		public bool isConnected
		{
			get { return _isConnected; }
		}

		public void Connect()
		{
			// Guards against adding each listener twice, which would make every server event add
			// its broadcast twice.
			if (_isConnected)
				return;
			_isConnected = true;
			Game.instance.serverEventDispatcher.AddListener<ChatEvent>(OnChatEvent);
			Game.instance.serverEventDispatcher.AddListener<ChatChannelEvent>(OnChatChannelEvent);
			Game.instance.serverEventDispatcher.AddListener<DeleteMessageEvent>(OnDeleteMessageEvent);
		}

		public void Disconnect()
		{
			if (!_isConnected)
				return;
			_isConnected = false;
			Game.instance.serverEventDispatcher.RemoveListener<ChatEvent>(OnChatEvent);
			Game.instance.serverEventDispatcher.RemoveListener<ChatChannelEvent>(OnChatChannelEvent);
			Game.instance.serverEventDispatcher.RemoveListener<DeleteMessageEvent>(OnDeleteMessageEvent);
			// Only the City history is cleared; World and Notification broadcasts stay for the
			// next Connect.
			Queue<Broadcast> city;
			if (_broadcasts.TryGetValue(Target.City, out city))
				city.Clear();
		}

		public void Dispose()
		{
			Disconnect();
			onBroadcast = null;
			onChatDelete = null;
			onChannelPopulationChanged = null;
		}

		public Queue<Broadcast> GetBroadcasts(Target target)
		{
			Queue<Broadcast> queue;
			// A missing target gets an empty queue stored at once, so the caller receives the same
			// queue that Add will fill.
			if (!_broadcasts.TryGetValue(target, out queue))
			{
				queue = new Queue<Broadcast>();
				_broadcasts.Add(target, queue);
			}
			return queue;
		}

		public void SendMessage(string text, Target target)
		{
			Game.instance.ServerSend("command", "ChatMessage", "text", text, "target", (long)target);
		}

		/// <summary>
		/// Nothing goes to the server: the notification is shown locally in the Notification queue,
		/// and the notification object itself is kept in data.
		/// </summary>
		public void SendNotification(CityNotification notification)
		{
			Broadcast broadcast = new Broadcast();
			broadcast.targetType = BellanorPackets.Broadcast.TargetType.NOTIFICATION;
			broadcast.senderId = notification.name;
			broadcast.senderName = notification.initName;
			broadcast.time = notification.score;
			broadcast.data = notification;
			Add(broadcast);
		}

		void Add(Broadcast broadcast)
		{
			// TargetType and Target share numbers, so the cast through int picks the matching
			// queue, e.g. CITY (1) goes to Target.City.
			Queue<Broadcast> queue = GetBroadcasts((Target)(int)broadcast.targetType);
			queue.Enqueue(broadcast);
			// Caps each queue at MAX_BROADCASTS: the 51st broadcast drops the oldest one.
			while (queue.Count > MAX_BROADCASTS)
				queue.Dequeue();
			if (onBroadcast != null)
				onBroadcast(broadcast);
		}

		static string GetString(Dictionary<string, object> data, string key)
		{
			object value;
			// A value that is not a string reads as null.
			return data.TryGetValue(key, out value) ? value as string : null;
		}

		static long GetLong(Dictionary<string, object> data, string key)
		{
			object value;
			// A missing or null key reads as 0, so an event without a target is filed under World.
			return data.TryGetValue(key, out value) && value != null ? Convert.ToInt64(value) : 0;
		}

		// ChatEvent data: {target, senderId, senderName, text, cityId, level, pvpRank, time}
		void OnChatEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			Dictionary<string, object> data = e.evt.data;
			Broadcast broadcast = new Broadcast();
			broadcast.targetType = (BellanorPackets.Broadcast.TargetType)GetLong(data, "target");
			broadcast.senderId = GetString(data, "senderId");
			broadcast.senderName = GetString(data, "senderName") ?? string.Empty;
			broadcast.text = GetString(data, "text") ?? string.Empty;
			broadcast.cityId = GetString(data, "cityId");
			broadcast.level = GetLong(data, "level");
			broadcast.pvpRank = GetLong(data, "pvpRank");
			broadcast.time = GetLong(data, "time");
			Add(broadcast);
		}

		void OnChatChannelEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			ChatChannelEvent evt = e.evt as ChatChannelEvent;
			channelPopulations[evt.type] = evt.pop;
			if (onChannelPopulationChanged != null)
				onChannelPopulationChanged(evt.type, evt.pop);
		}

		// DeleteMessageEvent data: {senderId}: every message of that sender is removed.
		void OnDeleteMessageEvent(object sender, NetworkEventDispatcher.EventArgs e)
		{
			string senderId = GetString(e.evt.data, "senderId");
			// The keys are copied because the loop assigns _broadcasts[target], which would break
			// enumeration of the live key collection.
			foreach (Target target in new List<Target>(_broadcasts.Keys))
			{
				Queue<Broadcast> kept = new Queue<Broadcast>();
				foreach (Broadcast broadcast in _broadcasts[target])
				{
					if (broadcast.senderId != senderId)
						kept.Enqueue(broadcast);
				}
				// The queue is replaced, not filtered in place, so a queue taken earlier from
				// GetBroadcasts no longer holds the current messages; onChatDelete lets views
				// fetch the queue again.
				_broadcasts[target] = kept;
			}
			if (onChatDelete != null)
				onChatDelete();
		}
	}
}
