/*
 * Describes one roulette level: spin price, prize amounts and twelve weighted slots read from a
 * binary stream. After DeSerialize, BuildItems passes each slot string to BuildItem. That yields
 * an Item with a prize type, an optional multiplier or additive modifier and its weight.
 * BuildItems then turns the weights into chances that sum to 1. Items stays null until BuildItems
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bellanor
{
    public class RouletteLevelData
    {
        // Base data
        public long level;

        public long priceSpin;

        public long gold; // Gold probable prizes
        public long gems; // Gems probable prizes
        public string key; // Key probable prizes
        public long item; // Itens probable prizes

        public string roulette1;
        public long w1; // w stands for weight

        public string roulette2;
        public long w2;

        public string roulette3;
        public long w3;

        public string roulette4;
        public long w4;

        public string roulette5;
        public long w5;

        public string roulette6;
        public long w6;

        public string roulette7;
        public long w7;

        public string roulette8;
        public long w8;

        public string roulette9;
        public long w9;

        public string roulette10;
        public long w10;

        public string roulette11;
        public long w11;

        public string roulette12;
        public long w12;

        public List<Item> Items { get; set; }

        /// <summary>
        /// Each call replaces Items, with one entry per slot in slot order, so index 0 comes from
        /// roulette1.
        /// </summary>
        public void BuildItems()
        {
            Items = new List<Item>();

            BuildItem(roulette1, w1);
            BuildItem(roulette2, w2);
            BuildItem(roulette3, w3);
            BuildItem(roulette4, w4);
            BuildItem(roulette5, w5);
            BuildItem(roulette6, w6);
            BuildItem(roulette7, w7);
            BuildItem(roulette8, w8);
            BuildItem(roulette9, w9);
            BuildItem(roulette10, w10);
            BuildItem(roulette11, w11);
            BuildItem(roulette12, w12);

            // calculate drop probabilities, we need extra handling here
            // because a slot might be repeated, so we need to use the same probability
            // change from using chance to weight
            long totalWeight = 0;
            // Chance is weight over the total: weights 10, 30 and 60 on three slots, others 0,
            // give 0.1, 0.3 and 0.6. A repeated slot string keeps a separate entry with its own
            // weight. When the total is 0 or less, every chance stays 0.
            for (int i = 0; i < Items.Count; ++i)
            {
                totalWeight += Items[i].weight;
            }
            if (totalWeight > 0)
                for (int i = 0; i < Items.Count; ++i)
                    Items[i].chance = Items[i].weight / (float)totalWeight;
        }

        /// <summary>
        /// Slot syntax is a kind with at most one modifier: 'gold*1.5' sets mult 1.5, 'key-1' sets
        /// add -1 and 'item+2' sets add 2. '*' is checked first, then '-', then '+', and only the
        /// first two parts of the split are used. The multiplier uses the invariant culture.
        /// </summary>
        void BuildItem(string str, long weight)
        {
            Item item = new Item();
            item.weight = weight;
            string str2 = str;
            if (str.IndexOf('*') >= 0)
            {
                string[] strs = str.Split('*');
                str2 = strs[0];
                item.mult = Convert.ToSingle(strs[1], System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (str.IndexOf('-') >= 0)
            {
                string[] strs = str.Split('-');
                str2 = strs[0];
                item.add = -(Convert.ToInt64(strs[1]));
            }
            else if (str.IndexOf('+') > 0)
            {
                // The '+' must follow at least one character, so a string starting with '+' keeps
                // its full text as the kind.
                string[] strs = str.Split('+');
                str2 = strs[0];
                item.add = Convert.ToInt64(strs[1]);
            }
            // Kind names must match exactly; an unknown name leaves type at its default, Item, the
            // enum's first member.
            switch (str2)
            {
                case "item":
                    item.type = Item.Type.Item;
                    break;
                case "key":
                    item.type = Item.Type.Key;
                    break;
                case "si":
                    item.type = Item.Type.Si;
                    break;
                case "gold":
                    item.type = Item.Type.Gold;
                    break;
                case "gems":
                    item.type = Item.Type.Gems;
                    break;
                case "spin":
                    item.type = Item.Type.Spin;
                    break;
                case "bpf":
                    item.type = Item.Type.Bpf;
                    break;
            }

            Items.Add(item);
        }

        /// <summary>
        /// Numbers are 64-bit integers and key and the slot strings length-prefixed, read as level,
        /// price, gold, gems, key, item, then each slot string followed by its weight.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
        {
            level = reader.ReadInt64();
            priceSpin = reader.ReadInt64();
            gold = reader.ReadInt64();
            gems = reader.ReadInt64();
            key = reader.ReadString();
            item = reader.ReadInt64();
            roulette1 = reader.ReadString();
            w1 = reader.ReadInt64();
            roulette2 = reader.ReadString();
            w2 = reader.ReadInt64();
            roulette3 = reader.ReadString();
            w3 = reader.ReadInt64();
            roulette4 = reader.ReadString();
            w4 = reader.ReadInt64();
            roulette5 = reader.ReadString();
            w5 = reader.ReadInt64();
            roulette6 = reader.ReadString();
            w6 = reader.ReadInt64();
            roulette7 = reader.ReadString();
            w7 = reader.ReadInt64();
            roulette8 = reader.ReadString();
            w8 = reader.ReadInt64();
            roulette9 = reader.ReadString();
            w9 = reader.ReadInt64();
            roulette10 = reader.ReadString();
            w10 = reader.ReadInt64();
            roulette11 = reader.ReadString();
            w11 = reader.ReadInt64();
            roulette12 = reader.ReadString();
            w12 = reader.ReadInt64();
        }

        public class Item
        {
            public enum Type
            {
                Item,
                Si,
                Key,
                Gold,
                Gems,
                Spin,
                Bpf
            }

            public Type type;
            /// <summary>
            /// add 0 and mult 1 are the no-modifier defaults BuildItem keeps unless the slot string
            /// sets one.
            /// </summary>
            public long add = 0;
            public long weight = 0;
            public float chance = 0;
            public float mult = 1f;
        }
    }

    public class RouletteItemData
    {
        public string uid;
        public RouletteLevelData.Item.Type type;
        public long quantity;
        public long quality;
        public float chance;
        public long weight;
    }
}
