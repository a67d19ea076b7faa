/*
 * Describes one PvE entry as raw strings read from a binary stream, then parsed into reward and
 * bonus lists. DeSerialize fills uid, loot, bulkIcon, adventure, the bonus string and thirty
 * reward strings. Build must then run before rewards, bonuses or FindPveBonus are used, since both
 * lists stay null until it does. Build turns each reward string into a PveRewardData through
 * ParseReward and splits the bonus string into PveBonusData entries. The name, loot, description
 * and enemy texts come from the game's text service on each access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Bellanor
{
    public class PveData
    {
        public List<PveRewardData> rewards;
        public List<PveBonusData> bonuses;

        public string uid;
        public string loot;
        public string bulkIcon;
        public string adventure;
        public string bonus;
        public string reward1;
        public string reward2;
        public string reward3;
        public string reward4;
        public string reward5;
        public string reward6;
        public string reward7;
        public string reward8;
        public string reward9;
        public string reward10;
        public string reward11;
        public string reward12;
        public string reward13;
        public string reward14;
        public string reward15;
        public string reward16;
        public string reward17;
        public string reward18;
        public string reward19;
        public string reward20;
        public string reward21;
        public string reward22;
        public string reward23;
        public string reward24;
        public string reward25;
        public string reward26;
        public string reward27;
        public string reward28;
        public string reward29;
        public string reward30;
        public string hash;

        public PveData()
        {
        }

        public string name
        {
            get
            {
                return Game.instance.text.GetPveText(this);
            }
        }

        public string lootName
        {
            get
            {
                return Game.instance.text.GetPveLoot(this);
            }
        }

        public string description
        {
            get
            {
                return Game.instance.text.GetPveDescription(this);
            }
        }

        public string enemy
        {
            get
            {
                return Game.instance.text.GetPveEnemy(this);
            }
        }

        /// <summary>
        /// Returns the bonus with this uid, or null when none matches. SingleOrDefault throws
        /// InvalidOperationException if two bonuses share the uid, and ArgumentNullException if
        /// Build has not run.
        /// </summary>
        public PveBonusData FindPveBonus(string uid)
        {
            return bonuses.SingleOrDefault(x => x.uid == uid);
        }

        /// <summary>
        /// rewards keeps slot order, so rewards[0] comes from reward1 and rewards[29] from
        /// reward30. Calling Build again replaces both lists.
        /// </summary>
        public void Build()
        {
            rewards = new List<PveRewardData>();

            string[] list = new string[] { reward1, reward2, reward3, reward4, reward5, reward6, reward7, reward8, reward9, reward10, reward11, reward12, reward13, reward14, reward15, reward16, reward17, reward18, reward19, reward20, reward21, reward22, reward23, reward24, reward25, reward26, reward27, reward28, reward29, reward30, };
            // No slot is skipped, so each of the thirty strings needs a reward in one of the forms
            // ParseReward accepts.
            foreach (var rewardItems in list)
            {
                string[] list2 = rewardItems.Split('|');
                // A string that '|' splits into exactly two parts is a recipe: 'bp_axe|gold,500'
                // gives a Recipe with uid bp_axe and an alt of 500 gold. Any other part count,
                // including strings with two '|', is parsed whole.
                if (list2.Length == 2) // this data features alts
                {
                    var recipeReward = new PveRewardData();
                    recipeReward.type = PveRewardData.Type.Recipe;
                    recipeReward.uid = list2[0];
                    recipeReward.alt = ParseReward(list2[1]);
                    rewards.Add(recipeReward);
                }
                else
                {
                    rewards.Add(ParseReward(rewardItems));
                }
            }

            bonuses = new List<PveBonusData>();
            // The bonus string is comma-separated uid:multiplier pairs, so 'b1:1.5,b2:2' yields
            // two bonuses with 1.5 and 2. The invariant culture makes '.' the decimal separator,
            // and each pair needs its ':' or props[1] throws.
            string[] list3 = bonus.Split(',');
            foreach (var bonusStr in list3)
            {
                string[] props = bonusStr.Split(':');
                bonuses.Add(new PveBonusData()
                    {
                        uid = props[0],
                        rewardMultiplier = Convert.ToSingle(props[1], CultureInfo.InvariantCulture)
                    });
            }
        }

        /// <summary>
        /// Accepts two shapes. 'uid:quality,quantity' gives an Item, so 'sword:3,2' is quality 3,
        /// quantity 2. Otherwise 'kind,quantity' gives Gems when kind is exactly 'gems' and Gold
        /// for any other kind, so 'gold,1000' is 1000 gold.
        /// </summary>
        PveRewardData ParseReward(string reward)
        {
            string[] rewardProps = reward.Split(':');
            PveRewardData pveRewardData = new PveRewardData();
            if (rewardProps.Length == 2)
            {
                pveRewardData.type = PveRewardData.Type.Item;
                pveRewardData.uid = rewardProps[0];
                string[] details = rewardProps[1].Split(',');
                pveRewardData.quality = Convert.ToInt64(details[0]);
                pveRewardData.quantity = Convert.ToInt64(details[1]);
            }
            else
            {
                rewardProps = reward.Split(',');
                if (rewardProps[0] == "gems")
                {
                    pveRewardData.type = PveRewardData.Type.Gems;
                }
                else
                {
                    pveRewardData.type = PveRewardData.Type.Gold;
                }
                pveRewardData.quantity = Convert.ToInt64(rewardProps[1]);
            }

            return pveRewardData;
        }


        /// <summary>
        /// Reads thirty-six length-prefixed strings in declaration order from uid to hash; the
        /// stream must match.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
        {
            uid = reader.ReadString();
            loot = reader.ReadString();
            bulkIcon = reader.ReadString();
            adventure = reader.ReadString();
            bonus = reader.ReadString();
            reward1 = reader.ReadString();
            reward2 = reader.ReadString();
            reward3 = reader.ReadString();
            reward4 = reader.ReadString();
            reward5 = reader.ReadString();
            reward6 = reader.ReadString();
            reward7 = reader.ReadString();
            reward8 = reader.ReadString();
            reward9 = reader.ReadString();
            reward10 = reader.ReadString();
            reward11 = reader.ReadString();
            reward12 = reader.ReadString();
            reward13 = reader.ReadString();
            reward14 = reader.ReadString();
            reward15 = reader.ReadString();
            reward16 = reader.ReadString();
            reward17 = reader.ReadString();
            reward18 = reader.ReadString();
            reward19 = reader.ReadString();
            reward20 = reader.ReadString();
            reward21 = reader.ReadString();
            reward22 = reader.ReadString();
            reward23 = reader.ReadString();
            reward24 = reader.ReadString();
            reward25 = reader.ReadString();
            reward26 = reader.ReadString();
            reward27 = reader.ReadString();
            reward28 = reader.ReadString();
            reward29 = reader.ReadString();
            reward30 = reader.ReadString();
            hash = reader.ReadString();
        }
    }

    /// <summary>
    /// quality is set only for Item rewards and alt only for Recipe rewards; other fields keep
    /// their defaults.
    /// </summary>
    public class PveRewardData
    {
        // reward
        public enum Type
        {
            Gems,
            Gold,
            Item,
            Recipe, // Main recipe
        }

        public Type type;
        public string uid;
        public long quality;
        public long quantity;
        public PveRewardData alt;
    }

    public class PveBonusData
    {
        public string uid;
        public float rewardMultiplier;
    }
}
