using System;
using TMPro;

namespace Bellanor
{
	/// <summary>
	/// Asks whether to report a chat message; reporting sends ReportChatMessage {senderId, senderName, text}.
	/// onClose tells whether the message was reported; a reported sender is kept in Chat.reportedPlayers.
	/// </summary>
	public class ChatReportPopupControl : Control
	{
		public TextMeshProUGUI messageText;
		public ButtonController reportButton;
		public ButtonController cancelButton;

		public Chat.Broadcast broadcast { get; set; }

		public Action<bool> onClose;

		bool _reported;

		protected override void Initialize()
		{
			base.Initialize();
			reportButton.onClick.AddListener(OnReport);
			cancelButton.onClick.AddListener(OnCancel);
		}

		protected override void Start()
		{
			base.Start();
			if (messageText != null && broadcast != null)
			{
				messageText.text = broadcast.text;
			}
		}

		protected override void Shutdown()
		{
			reportButton.onClick.RemoveListener(OnReport);
			cancelButton.onClick.RemoveListener(OnCancel);
			Utils.Fire(onClose, _reported);
			base.Shutdown();
		}

		void OnReport()
		{
			if (broadcast != null)
			{
				Game.instance.ServerSend("command", "ReportChatMessage",
					"senderId", broadcast.senderId,
					"senderName", broadcast.senderName,
					"text", broadcast.text);
				Game.instance.chat.reportedPlayers[broadcast.senderId] = Utils.NowUnixTime();
				_reported = true;
			}
			WindowManager.instance.RemovePopupWindow(this);
		}

		void OnCancel()
		{
			WindowManager.instance.RemovePopupWindow(this);
		}
	}
}
