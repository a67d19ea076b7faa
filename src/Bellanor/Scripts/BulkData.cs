/*
 * Holds one bulk order read from binary data and turns its six packed text fields into typed
 * requirement and reward lists. DeSerialize fills uid, family, index, level and the raw strings.
 * Build must run afterwards, because it parses item1 to item3 into BulkRequirementData and reward1
 * to reward3 into BulkRewardData, and it replaces both lists on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Bellanor {
    public class BulkData {
        public List<BulkRequirementData> requirements;
        public List<BulkRewardData> rewards;

        public string uid;
        public string family;
        public int index, level;

        public string item1;
        public string item2;
        public string item3;

        public string reward1;
        public string reward2;
        public string reward3;

        public BulkData() {}

        public void Build() {
            requirements = new List<BulkRequirementData>();
            rewards = new List<BulkRewardData>();

            string[] itemList = new string[3] {item1, item2, item3};
            string[] rewardList = new string[3] {reward1, reward2, reward3};

            // requirements
            foreach (string item in itemList) {
                // Each item string must look like uid:quality,quantity. For example, "ore:2,10"
                // gives uid "ore", quality 2 and quantity 10. A null string, a missing colon or
                // comma, or non-numeric parts throw here or in Convert.ToInt64.
                string[] s = item.Split(':');
                string[] s2 = s[1].Split(',');
                BulkRequirementData requirement = new BulkRequirementData();
                
                requirement.uid = s[0];
                requirement.quality = Convert.ToInt64(s2[0]);
                requirement.quantity = Convert.ToInt64(s2[1]);
                
                requirements.Add(requirement);
            }

            // rewards
            foreach (string reward in rewardList) {
                string[] s = reward.Split(':');
                BulkRewardData r = new BulkRewardData();
                
                // Exactly one colon marks an item reward in the same uid:quality,quantity shape.
                // Otherwise the string is read as kind,amount: "gems,5" gives Gems with quantity
                // 5, and any other first part, such as "gold,100", gives Gold.
                if (s.Length == 2) {
                    r.type = BulkRewardData.Type.Item;
                    r.uid = s[0];

                    string[] s2 = s[1].Split(',');
                    r.quality  = Convert.ToInt64(s2[0]);
                    r.quantity = Convert.ToInt64(s2[1]);
                }
                else {
                    s = reward.Split(',');
                    
                    if (s[0] == "gems") {
                        r.type = BulkRewardData.Type.Gems;
                    }
                    else {
                        r.type = BulkRewardData.Type.Gold;
                    }
                    
                    r.quantity = Convert.ToInt64(s[1]);
                }
                
                rewards.Add(r);
            }
        }

        public void DeSerialize(BinaryReader reader) {
            uid = reader.ReadString();
            family = reader.ReadString();
            index = reader.ReadUInt16();
            level = reader.ReadUInt16();
            item1 = reader.ReadString();
            item2 = reader.ReadString();
            item3 = reader.ReadString();
            reward1 = reader.ReadString();
            reward2 = reader.ReadString();
            reward3 = reader.ReadString();
        }
    }
}
