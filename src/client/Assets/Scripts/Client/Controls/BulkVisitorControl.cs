using TMPro;

namespace Bellanor
{
	/// <summary>
	/// The bulk order visitor's request and its order lines in the bulk window: the player takes the order now (ok) or later. Either answer sends
	/// AcceptBulk {later}; the bulk then waits at the tavern (state Wait), which the bulk window follows.
	/// </summary>
	public class BulkVisitorControl : ObjectControl
	{
		public ButtonController okButton;
		public ButtonController laterButton;
		public TextMeshProUGUI requestText;
		public BulkItemControl[] objectives; // the order's lines, in the bulk window's visitorObjectivesPanel

		public bool isLater { get; private set; }

		Bulk bulk
		{
			get { return data as Bulk; }
		}

		protected override void Initialize()
		{
			base.Initialize();
			okButton.onClick.AddListener(OnOk);
			laterButton.onClick.AddListener(OnLater);
		}

		protected override void Shutdown()
		{
			okButton.onClick.RemoveListener(OnOk);
			laterButton.onClick.RemoveListener(OnLater);
			base.Shutdown();
		}

		protected override void OnUpdateUI()
		{
			Bulk b = bulk;
			okButton.gameObject.SetActive(b != null);
			laterButton.gameObject.SetActive(b != null);
			okButton.interactable = true;
			laterButton.interactable = true;

			if (requestText != null)
			{
				requestText.text = b != null && b.data != null ? Game.instance.text.GetBulksText(b.data) : string.Empty;
			}

			for (int i = 0; i < objectives.Length; i++)
			{
				objectives[i].data = b != null && b.data != null && i < b.data.requirements.Count ? b.data.requirements[i] : null;
			}
		}

		void OnOk()
		{
			Answer(false);
		}

		void OnLater()
		{
			Answer(true);
		}

		void Answer(bool later)
		{
			if (bulk == null || bulk.currentState != Bulk.State.Visit)
			{
				return;
			}

			isLater = later;
			okButton.interactable = false;
			laterButton.interactable = false;
			Game.instance.ServerSend("command", "AcceptBulk", "later", later);
		}
	}
}
