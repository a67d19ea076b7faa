/*
 * OnYes and OnNo are attached to the buttons in Initialize and removed in Shutdown before
 * base.Shutdown. Each press hands its DialogResult to callback through Utils.Fire.
 */
using System;
using TMPro;

namespace Bellanor
{
	/// <summary>
	/// Small yes/no confirmation popup: callback gets the answer (the caller closes the popup).
	/// </summary>
	public class ConfirmSmallControl : Control
	{
		public enum DialogResult
		{
			Yes,
			No,
		}

		public TextMeshProUGUI topTitle;
		public ButtonController yesButton;
		public ButtonController noButton;

		/// <summary>
		/// Read at each click, so replacing it while the popup is open takes effect on the next
		/// press.
		/// </summary>
		public Action<DialogResult> callback;

		protected override void Initialize()
		{
			base.Initialize();
			yesButton.onClick.AddListener(OnYes);
			noButton.onClick.AddListener(OnNo);
		}

		protected override void Shutdown()
		{
			yesButton.onClick.RemoveListener(OnYes);
			noButton.onClick.RemoveListener(OnNo);
			base.Shutdown();
		}

		void OnYes()
		{
			Utils.Fire(callback, DialogResult.Yes);
		}

		void OnNo()
		{
			Utils.Fire(callback, DialogResult.No);
		}
	}
}
