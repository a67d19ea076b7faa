using System.Collections.Generic;
using TMPro;

namespace Bellanor
{
	/// <summary>
	/// Fusion window of a fusion slot: the player picks items from the inventory (ViewInventory in fusion mode: items below the
	/// highest quality, which a fusion raises) and fuses them: StartFusion {slot: slot index, items: [{u: item uid, q: quality}]}.
	/// A finished fusion (the slot's collect, the fusion complete popup) is collected here: CollectFusion {slot}.
	/// The window closes when the fusion starts, when it is collected, or on exit.
	/// </summary>
	public class FusionControl : Control
	{
		public ButtonController addButton;
		public ButtonController fuseButton;
		public ButtonController collectButton;
		public ButtonController exitButton;
		public TextMeshProUGUI itemsText;

		public Slot slot { get; set; }

		readonly List<InventoryItemProxy> _items = new List<InventoryItemProxy>();

		protected override void Initialize()
		{
			base.Initialize();
			addButton.onClick.AddListener(OnAdd);
			fuseButton.onClick.AddListener(OnFuse);
			collectButton.onClick.AddListener(OnCollect);
			exitButton.onClick.AddListener(OnExit);
			UpdateUI();
		}

		// the slot is set after the window is made
		protected override void Start()
		{
			base.Start();
			UpdateUI();
		}

		protected override void Shutdown()
		{
			addButton.onClick.RemoveListener(OnAdd);
			fuseButton.onClick.RemoveListener(OnFuse);
			collectButton.onClick.RemoveListener(OnCollect);
			exitButton.onClick.RemoveListener(OnExit);

			ViewFusion view = Game.instance.views.GetView<ViewFusion>();
			if (view != null)
			{
				view.ViewClose();
			}
			base.Shutdown();
		}

		void OnAdd()
		{
			ViewInventory inventory = Game.instance.views.ViewCreate<ViewInventory>();
			inventory.isFusion = true;
			inventory.qualityMaximum = InventoryItem.QUALITIES.Length - 2;
			inventory.onInventoryItemProxySelected = OnItemSelected;
			inventory.ViewShow();
		}

		void OnItemSelected(InventoryItemProxy iip)
		{
			if (iip != null && iip.Quantity > 0)
			{
				_items.Add(iip);
				UpdateUI();
			}
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		void OnFuse()
		{
			if (slot == null || _items.Count == 0)
			{
				return;
			}

			List<object> items = new List<object>();
			foreach (InventoryItemProxy iip in _items)
			{
				Dictionary<string, object> item = new Dictionary<string, object>();
				item.Add("u", iip.Uid);
				item.Add("q", iip.Quality);
				items.Add(item);
			}

			Game.instance.ServerSend("command", "StartFusion", "slot", slot.Index, "items", items);
			_items.Clear();
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		void OnCollect()
		{
			if (!IsCollectable)
			{
				return;
			}

			Game.instance.ServerSend("command", "CollectFusion", "slot", slot.Index);
			slot.EndCrafting();
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		bool IsCollectable
		{
			get { return slot != null && (string)slot.Type == "fusion" && slot.Done; }
		}

		void OnExit()
		{
			WindowManager.instance.RemoveCurrentFullScreenWindow();
		}

		void UpdateUI()
		{
			addButton.gameObject.SetActive(!IsCollectable);
			fuseButton.gameObject.SetActive(!IsCollectable);
			collectButton.gameObject.SetActive(IsCollectable);
			fuseButton.interactable = _items.Count > 0;
			if (itemsText != null)
			{
				List<string> names = new List<string>();
				foreach (InventoryItemProxy iip in _items)
				{
					names.Add(iip.ItemData.name);
				}
				itemsText.text = string.Join(", ", names.ToArray());
			}
		}
	}
}
