using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// The row of crafting slots of the shop hud: one CraftingSlotControl per slot of the user.
	/// </summary>
	public class CraftingSlotsControl : Control
	{
		public CraftingSlotControl slotPrefab;
		public RectTransform content;

		readonly List<CraftingSlotControl> _slots = new List<CraftingSlotControl>();

		protected override void Initialize()
		{
			base.Initialize();

			if (Game.instance.user == null)
			{
				return;
			}

			foreach (Slot slot in Game.instance.user.Slots)
			{
				CraftingSlotControl control = Clone<CraftingSlotControl>(slotPrefab, false);
				control.SetParent(content != null ? content : (Transform)transform);
				control.data = slot;
				_slots.Add(control);
			}
		}

		protected override void Shutdown()
		{
			foreach (CraftingSlotControl control in _slots)
			{
				Destroy(control);
			}
			_slots.Clear();
			base.Shutdown();
		}
	}
}
