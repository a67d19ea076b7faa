/*
 * One row in the drop-rate list. ItemDropChance carries either a parsed server entry or a roulette
 * aggregate, and OnUpdateUI maps its Type to a label and an icon and prints ChanceInt as a
 * percentage with one decimal.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class DetailLootDropRowControl : SelectableObjectControl
    {
        public TextMeshProUGUI nameText;
        public TextMeshProUGUI chanceText;
        public ImageLoader Icon;

        public class ItemDropChance
        {
            public ItemDropChance()
            {

            }

            /// <summary>
            /// Parses one server entry: uid and type default to empty, c (quantity) defaults to 1
            /// and q (quality) to 0. The w entry is required and becomes Chance, so an entry
            /// without it throws KeyNotFoundException.
            /// </summary>
            public ItemDropChance(string chestId, Dictionary<string, object> contentItem)
            {
                ChestId = chestId;
                Uid = contentItem.ContainsKey("uid") ? contentItem["uid"].ToString() : string.Empty;
                Type = contentItem.ContainsKey("type") ? contentItem["type"].ToString() : string.Empty;
                Quantity = contentItem.ContainsKey("c") ? int.Parse(contentItem["c"].ToString()) : 1;
                Chance = float.Parse(contentItem["w"].ToString());
                Quality = contentItem.ContainsKey("q") ? int.Parse(contentItem["q"].ToString()) : 0;
            }

            public string Uid;
            public string Type;
            public int Quantity;
            public float Chance;
            public int Quality;

            public string ChestId { get; private set; }
            /// <summary>
            /// Tenths of a percent, set by AddItemsToList; 1000 means 100%.
            /// </summary>
            public int ChanceInt;

            /// <summary>
            /// Comparison for largest-first order by ChanceInt; ties compare equal.
            /// </summary>
            public static int SortByChanceInt(ItemDropChance a, ItemDropChance b)
            {
                if (a.ChanceInt > b.ChanceInt)
                    return -1;
                if (b.ChanceInt > a.ChanceInt)
                    return 1;
                return 0;
            }
        }

        protected override void OnUpdateUI()
        {
            ItemDropChance itemChance = ItemDropChanceData;
            if (ItemDropChanceData != null)
            { 

                string name = string.Empty;
                string iconName = string.Empty;
                // Plain types and their Aggregate forms share labels, so chest entries and
                // roulette totals read the same. recipe and item rows show quantity, title and
                // quality with no icon name. rareAggregate and qualityAggregate pick different
                // text for chest_primal, and any unlisted type is used directly as a text key with
                // an empty icon name.
                switch(itemChance.Type)
                {
                    case "recipe":
                    case "item":
                        ItemData itemData = Game.instance.data.FindItem(itemChance.Uid);
                        name = string.Format("{0}x {1} q:{2}", itemChance.Quantity, Utils.FormatTitle(itemData.name), itemChance.Quality);
                        break;
                    case "gold":
                    case "goldAggregate":
                        name = Game.instance.text.GetText("gold");
                        iconName = "icon_coin";
                        break;
                    case "key":
                    case "keyAggregate":
                        name = Game.instance.text.GetText("streak_keys");
                        iconName = "icon_key_chest_wood";
                        break;
                    case "spin":
                    case "spinAggregate":
                        name = Game.instance.text.GetText("roulette_spins");
                        iconName = "icon_free_spin";
                        break;
                    case "gems":
                    case "gemsAggregate":
                        name = Game.instance.text.GetText("gems_iap");
                        iconName = "icon_gem";
                        break;
                    case "bpf":
                    case "bpfAggregate":
                        name = Game.instance.text.GetText("roulette_bpf");
                        iconName = "fragment.$ns";
                        break;
                    case "si":
                    case "siAggregate":
                    case "specialAggregate":
                        name = Game.instance.text.GetText("droprates_artifact");
                        iconName = "level_artifacts";
                        break;
                    case "recipeAggregate":
                        name = Game.instance.text.GetText("blueprint");
                        iconName = "recipe";
                        break;
                    case "rareAggregate":
                        if(itemChance.ChestId == "chest_primal") {
                            name = Game.instance.text.GetText("droprates_primalchest_epic_mythical_ability");
                        }
                        else {
                            name = Game.instance.text.GetText("droprates_chest_flawless_mythical_withability");
                        }
                        iconName = "items_great";
                        break;
                    case "qualityAggregate":
                        if(itemChance.ChestId == "chest_primal") {
                            name = Game.instance.text.GetText("droprates_primalchest_epic_mythical_noability");
                        }
                        else {
                            name = Game.instance.text.GetText("droprates_chest_flawless_mythical_noability");
                        }
                        iconName = "items_common";
                        break;
                    case "itemAggregate":
                        name = Game.instance.text.GetText("streak_items");
                        iconName = "level_items";
                        break;
                    default:
                        name = Game.instance.text.GetText(itemChance.Type);
                        break;
                }

                nameText.text = name;
                Icon.LoadAsync(iconName);
                // For example, ChanceInt 125 gives intPart 12 and decimalPart 5, shown as "12.5%",
                // and 1000 shows as "100.0%".
                int intPart = itemChance.ChanceInt / 10;
                int decimalPart = itemChance.ChanceInt - (intPart * 10);
                chanceText.text = string.Format("{0}.{1}%", intPart, decimalPart);
            }
        }
        /// <summary>
        /// Null when data isn't an ItemDropChance, and then OnUpdateUI leaves the row unchanged.
        /// </summary>
        public ItemDropChance ItemDropChanceData { get { return (data as ItemDropChance); } }
    }
}
