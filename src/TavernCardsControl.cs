/*
 * Builds the list of tavern cards and forwards selections. With a hero set, RefreshItems lists
 * that hero's quests. Otherwise it lists the user's available adventures, filtered by the
 * TavernControl's current filter, and places an active, visible PvE raid at the front. It then
 * hands the list to listView. Selections in the list view are relayed through onTavernCardSelected
 * while attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class TavernCardsControl : Control
	{
		public ListView listView;
		public Action<object> onTavernCardSelected;

	    public Customer hero { get; set; }
	    public TavernControl tavernControl { get; set; }

		/// <summary>
		/// Reading the filter requires tavernControl to be set before RefreshItems runs without a
		/// hero.
		/// </summary>
		private string currentFilter { get { return tavernControl.tavernFilters.currentFilter; } }

		public override void Attach()
		{
			base.Attach();

			listView.onObjectSelected += OnSelectedObjectChange;
		}

		public override void Detach()
		{
			listView.onObjectSelected -= OnSelectedObjectChange;

			base.Detach();
		}

		public void RefreshItems()
		{
            var items = new List<object>();

            if (hero != null)
            {
                foreach (QuestData qData in hero.allQuestsData)
                {
                     items.Add(qData);
                }
            }
            else
            {
                // load in adventures
                List<AdventureData> availableAdventures = Game.instance.user.availableAdventures;
                // List.Reverse works in place, so the cards follow the reverse of the list order
                // as returned.
                availableAdventures.Reverse();

                // Null, "normal" and "recent" all show every adventure; only "recent" then sorts
                // them.
                if (currentFilter == null || currentFilter == "normal" || currentFilter == "recent")
                {
                    foreach (AdventureData adata in availableAdventures)
                        items.Add(adata);

                    if (currentFilter != null && currentFilter == "recent")
                    {
                        items.Sort(SortByRecent);
                    }
                }
                else if (currentFilter == "tier1")
                {
                    foreach (AdventureData adata in availableAdventures)
                    {
                        // Tier bounds on required: tier1 is above 0 up to 10000, tier2 above 10000
                        // up to 50000, and tier3 above 50000. So 10000 lands in tier1 and 10001 in
                        // tier2, and adventures with required of 0 or less appear only in
                        // unfiltered views.
                        if (adata.required > 0 && adata.required <= 10000)
                        {
                            items.Add(adata);
                        }
                    }
                }
                else if (currentFilter == "tier2")
                {
                    foreach (AdventureData adata in availableAdventures)
                    {
                        if (adata.required > 10000 && adata.required <= 50000)
                        {
                            items.Add(adata);
                        }
                    }
                }
                else if (currentFilter == "tier3")
                {
                    foreach (AdventureData adata in availableAdventures)
                    {
                        if (adata.required > 50000)
                        {
                            items.Add(adata);
                        }
                    }
                }

                // check for an active pve
                City city = Game.instance.user.City;
                // The raid is inserted only when the city names a raid, it has not ended and the
                // user may see PvE. Insertion happens after sorting, so the raid leads every
                // filter.
                if (!String.IsNullOrEmpty((string)city.pveUid) && !(bool)city.pveEnded && Game.instance.user.CanSeePve)
                {
                    PveInfo pveInfo = new PveInfo(Game.instance.data.FindPve((string)city.pveUid));
                    items.Insert(0, pveInfo.pveData);
                }
            }

			listView.SwapData(items, true);
		}

		private void OnSelectedObjectChange()
		{
			if (onTavernCardSelected != null) Utils.Fire(onTavernCardSelected, listView.SelectedObject);
		}

        /// <summary>
        /// Adventures with a status and a nonzero last value come first, newest first, so a last of
        /// 500 precedes 300. Those with no status, or a last of 0, sort after them and compare
        /// equal among themselves.
        /// </summary>
        private int SortByRecent(object a, object b)
        {
            AdventureData data0 = a as AdventureData;
            AdventureData data1 = b as AdventureData;

            AdventureStatus dataStatus0 = Game.instance.user.FindAdventureStatusByUid(data0.uid);
            AdventureStatus dataStatus1 = Game.instance.user.FindAdventureStatusByUid(data1.uid);

            if (dataStatus0 == null && dataStatus1 == null)
                return 0;

            if (dataStatus0 == null)
                return 1;

            if (dataStatus1 == null)
                return -1;

            if ((long)dataStatus0.last == 0 && (long)dataStatus1.last == 0)
                return 0;

            if ((long)dataStatus0.last == 0)
                return 1;

            if ((long)dataStatus1.last == 0)
                return -1;

            return dataStatus1.last.value.CompareTo(dataStatus0.last.value);
        }
	}
}
