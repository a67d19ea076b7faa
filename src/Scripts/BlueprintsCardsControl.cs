/*
 * Lists blueprint cards in three groups by weight, at most one card per group, and reports the
 * card the player selects.
 */
using System.Collections.Generic;

namespace Bellanor {

	public class BlueprintsCardsControl : Control {

		public ListView listView;
		public InventoryItemCardControl cardPrefab; // the list's card, as the prefab set listView.itemPrefab
		public System.Action<InventoryItemCardControl.CardInfo> onCardSelected;

		/// <summary>
		/// Built once by GenerateList and reused on later refreshes.
		/// </summary>
		private List<ItemData> _heavy;
		private List<ItemData> _medium;
		private List<ItemData> _light;

		#region Init/Destroy

		protected override void Start()
		{
			base.Start();

			// A prefab already set on the list view is kept; cardPrefab only fills an empty slot,
			// before the first RefreshItems adds cards.
			if (listView.itemPrefab == null)
			{
				listView.itemPrefab = cardPrefab;
			}
			RefreshItems();
			listView.onObjectSelected += OnSelectedObjectChange;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			listView.onObjectSelected -= OnSelectedObjectChange;
		}

		#endregion

		#region Private API

		/// <summary>
		/// Adds only the first entry of each sorted group, which is the lowest-level blueprint of
		/// that group.
		/// </summary>
		public void RefreshItems()
		{
			GenerateList();

			listView.DeleteAll();
			if(_heavy.Count > 0)
			{
				listView.AddItem(new InventoryItemCardControl.CardInfo(InventoryControl.Mode.Blueprint, _heavy[0]));
			}
			if (_medium.Count > 0)
			{
				listView.AddItem(new InventoryItemCardControl.CardInfo(InventoryControl.Mode.Blueprint, _medium[0]));
			}
			if (_light.Count > 0)
			{
				listView.AddItem(new InventoryItemCardControl.CardInfo(InventoryControl.Mode.Blueprint, _light[0]));
			}
		}

		private void GenerateList()
		{
			if(_heavy == null || _medium == null || _light == null)
			{
				_heavy = new List<ItemData>();
				_medium = new List<ItemData>();
				_light = new List<ItemData>();

				foreach (ItemData itemData in Game.instance.data.Items.Values)
				{
					// Keeps rarity 1 and 2 items that the user either doesn't own or can't craft
					// yet, grouped by whether their type is in the heavy, medium or light set;
					// other types are skipped.
					if (itemData.rare > 0 && itemData.rare < 3)
					{
						InventoryItem item = Game.instance.user.FindInventoryItemByUid(itemData.uid);
						if (item == null || !item.CanCraft)
						{
							if (StaticData.BLUEPRINTS_HEAVY.Contains(itemData.type))
							{
								_heavy.Add(itemData);
							}
							else if (StaticData.BLUEPRINTS_MEDIUM.Contains(itemData.type))
							{
								_medium.Add(itemData);
							}
							else if (StaticData.BLUEPRINTS_LIGHT.Contains(itemData.type))
							{
								_light.Add(itemData);
							}
						}
					}
				}

				_heavy.Sort(SortByLevel);
				_medium.Sort(SortByLevel);
				_light.Sort(SortByLevel);
			}
		}

		/// <summary>
		/// Lower level sorts first, and uid breaks ties; for example, level 2 comes before level 3,
		/// and two level 3 items follow uid order.
		/// </summary>
		private int SortByLevel(ItemData x, ItemData y)
		{
			if (x.level == y.level)
			{
				return x.uid.CompareTo(y.uid);
			}
			return x.level.CompareTo(y.level);
		}

		private void OnSelectedObjectChange()
		{
			onCardSelected.Fire(listView.SelectedObject as InventoryItemCardControl.CardInfo);
		}

		/// <summary>
		/// True when at least one group produced a card.
		/// </summary>
		public bool HasBlueprint()
		{
			return listView.ItemCount > 0;
		}

		#endregion
	}
}
