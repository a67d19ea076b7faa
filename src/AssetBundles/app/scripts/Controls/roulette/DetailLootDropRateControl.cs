/*
 * Full-screen drop-rate list for either a chest or the roulette. SetChest asks the server for the
 * chest's chances and fills the list when GetChestChancesEvent arrives. SetRoulette builds
 * per-type chances locally from the roulette item weights. Both paths end in AddItemsToList, which
 * turns chances into tenths of a percent summing to 1000 before listing them, and OnExit removes
 * the window, the event listener and the rows.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using System;

namespace Bellanor
{
	public class DetailLootDropRateControl : Control 
	{
        public ButtonController exitButton;
        public ButtonController closeButton;
        public TextMeshProUGUI titleText;
        public TextMeshProUGUI subtitleText;
        public ImageLoader HeaderImage;

        public ListView listView;
        public DetailLootDropRowControl rowPrefab;
        /// <summary>
        /// Kept so each row built from the server reply records which chest it belongs to.
        /// </summary>
        private string _chestId;

        protected override void Start()
        {
            base.Start();
            // the list's rows, as the prefab set them
            listView.itemPrefab = rowPrefab;

            exitButton.onClick.AddListener(OnExit);
            closeButton.onClick.AddListener(OnExit);
            closeButton.text = Game.instance.text.GetText("close");
        }

        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
            Game.instance.serverEventDispatcher.RemoveListener<GetChestChancesEvent>(OnGetChestChancesEvent);
            listView.DeleteAll();
        }
        public void SetChest(string chestId)
        {
            _chestId = chestId;
            Debug.Log("SetChest: " + chestId);
            Game.instance.ServerSend("command", "GetChestChances", "itemUid", chestId);
            // A listener is added on every SetChest call and removed only in OnExit.
            Game.instance.serverEventDispatcher.AddListener<GetChestChancesEvent>(OnGetChestChancesEvent);
            ItemData itemData = Game.instance.data.FindItem(chestId);
            HeaderImage.LoadAsync(chestId);
            titleText.text = itemData.name;
            subtitleText.text = Game.instance.text.GetText("droprates");
        }

        /// <summary>
        /// Each content entry is a dictionary parsed by ItemDropChance; null content gives an empty
        /// list.
        /// </summary>
        void OnGetChestChancesEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            GetChestChancesEvent chestChancesEvt = e.evt as GetChestChancesEvent;
            Debug.Log("DetailLootDropRateControl.OnGetChestChancesEvent received! " + (chestChancesEvt.content != null ? chestChancesEvt.content.Count.ToString() : "null"));

            List<DetailLootDropRowControl.ItemDropChance> itemsChance = new List<DetailLootDropRowControl.ItemDropChance>();

            if (chestChancesEvt.content != null)
            {
                for (int i = 0; i < chestChancesEvt.content.Count; i++)
                {
                    Dictionary<string, object> contentItem = (Dictionary<string, object>)chestChancesEvt.content[i];
                    itemsChance.Add(new DetailLootDropRowControl.ItemDropChance(_chestId, contentItem));
                }
            }

            AddItemsToList(itemsChance);
        }

        public void SetRoulette()
        {
            HeaderImage.LoadAsync("icon_roulette");
            titleText.text = Game.instance.text.GetText("roulette_room");
            subtitleText.text = Game.instance.text.GetText("droprates");

            // Weights are summed per item type and overall, so a type's chance is its weight over
            // the total. For example, gold 60, gems 30 and spin 10 give 0.6, 0.3 and 0.1.
            Dictionary<RouletteLevelData.Item.Type, long> rouletteTypeWeight = new Dictionary<RouletteLevelData.Item.Type, long>();

            long totalWeight = 0;

            for (int i = 0; i < Game.instance.user.Roulette.Items.Count; i++)
            {
                RouletteItemData rouletteItemData = Game.instance.user.Roulette.Items[i];
                Debug.Log("rouletteItemData.type: " + rouletteItemData.type);
                totalWeight += rouletteItemData.weight;

                if (rouletteTypeWeight.ContainsKey(rouletteItemData.type))
                {
                    rouletteTypeWeight[rouletteItemData.type] = rouletteTypeWeight[rouletteItemData.type] + rouletteItemData.weight;
                }
                else
                {
                    rouletteTypeWeight.Add(rouletteItemData.type, rouletteItemData.weight);
                }
            }

            List<DetailLootDropRowControl.ItemDropChance> itemsChance = new List<DetailLootDropRowControl.ItemDropChance>();
            foreach (var kv in rouletteTypeWeight)
            {
                var itemChance = new DetailLootDropRowControl.ItemDropChance();
                // The lower-cased type plus "Aggregate" matches the row's aggregate labels, such
                // as goldAggregate.
                itemChance.Type = kv.Key.ToString().ToLower() + "Aggregate";
                itemChance.Chance = (float)kv.Value / (float)totalWeight;
                itemsChance.Add(itemChance);
            }

            AddItemsToList(itemsChance);
        }

        /// <summary>
        /// Converts each chance to per-mille by rounding Chance times 1000, then gives any
        /// shortfall below 1000 to the largest entry so the shown percentages add to 100.0. For
        /// example, three chances of 1/3 round to 333 each for a total of 999, and the first of
        /// them becomes 334 because only a strictly larger value replaces the current largest. Rows
        /// are then sorted largest first.
        /// </summary>
        void AddItemsToList(List<DetailLootDropRowControl.ItemDropChance> items)
        {
            listView.DeleteAll();

            int total = 0;

            DetailLootDropRowControl.ItemDropChance biggestPercentage = null;
            int biggestPercentageInt = 0;
            for (int i = 0; i < items.Count; i++)
            {
                DetailLootDropRowControl.ItemDropChance itemChancesEvt = items[i];
                itemChancesEvt.ChanceInt = (int)Mathf.Round(itemChancesEvt.Chance * 1000f);
                if (itemChancesEvt.ChanceInt > biggestPercentageInt)
                {
                    biggestPercentage = itemChancesEvt;
                    biggestPercentageInt = itemChancesEvt.ChanceInt;
                }
                total += itemChancesEvt.ChanceInt;  
            }

            int diff = 1000 - total;
            // Only a shortfall is corrected, and only when some entry rounded above zero; a total
            // above 1000 is left as is.
            if (diff > 0 && biggestPercentage != null)
            {
                biggestPercentage.ChanceInt += diff;
            }

            Debug.Log("total: " + total + " diff: " + diff);

            items.Sort(DetailLootDropRowControl.ItemDropChance.SortByChanceInt);

            for (int i = 0; i < items.Count; i++)
            {
                listView.AddItem(items[i]);
            }
        }

	}
}
