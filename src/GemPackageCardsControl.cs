using System;
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	/// <summary>
	/// The list of gem package cards of the gem shop, filtered by GemPackagesControl.Mode
	/// (Gems: plain gem packages, Packs: packages with a content description and the starter packages on offer,
	/// Featured: packages with a priority).
	/// </summary>
	public class GemPackageCardsControl : Control
	{
		public ListView listView;

		public Action<object> onObjectSelected;

		protected override void Initialize()
		{
			base.Initialize();
			listView.onObjectSelected += OnSelectedObjectChange;
		}

		protected override void Shutdown()
		{
			listView.onObjectSelected -= OnSelectedObjectChange;
			base.Shutdown();
		}

		public void RefreshItems(GemPackagesControl.Mode mode)
		{
			List<object> items = new List<object>();
			foreach (GemPackageData data in Game.instance.data.GemPackages)
			{
				bool isPack = data.info != 0;
				if (mode == GemPackagesControl.Mode.All
					|| (mode == GemPackagesControl.Mode.Gems && !isPack)
					|| (mode == GemPackagesControl.Mode.Packs && isPack)
					|| (mode == GemPackagesControl.Mode.Featured && data.priority > 0))
				{
					items.Add(data);
				}
			}
			if (mode == GemPackagesControl.Mode.All || mode == GemPackagesControl.Mode.Packs)
			{
				// the starter packages still on offer (GemPackagesControl.OnObjectSelected takes them too)
				items.AddRange(Game.instance.data.starterPackages.Values.Where(x => x.isValid && x.isValidTarget).Cast<object>());
			}
			listView.SwapData(items, true);
		}

		public void FocusToIndex(int index)
		{
			if (index >= 0 && index < listView.ItemCount)
			{
				listView.FocusOnItemIndex(index, true);
			}
		}

		void OnSelectedObjectChange()
		{
			Utils.Fire(onObjectSelected, listView.SelectedObject);
		}
	}
}
