/*
 * Holds one city customization entry read from binary data, including a count-prefixed list of
 * boosts that each read their own fields from the same reader.
 */
using System.Collections.Generic;
using System.IO;

namespace Bellanor {
    public class CityCustomizationData {
        public string uid;
        public string family;
        public int level;
        public string kind;
        public int cost;
        public int fame;
        public List<CityCustomizationBoostData> upgrades;
        public string hash;

        public CityCustomizationData() {}

        public void DeSerialize(BinaryReader reader) {
            uid = reader.ReadString();
            family = reader.ReadString();
            level = reader.ReadInt32();
            kind = reader.ReadString();
            cost = reader.ReadInt32();
            fame = reader.ReadInt32();

            // The 16-bit count becomes the list's capacity. Add never exceeds it, so Capacity
            // stays equal to that count and bounds the loop; a count of 0 reads no boosts.
            upgrades = new List<CityCustomizationBoostData>(reader.ReadUInt16());
            for (int i = 0; i < upgrades.Capacity; i++) {
                CityCustomizationBoostData boost = new CityCustomizationBoostData();
                boost.DeSerialize(reader);
                upgrades.Add(boost);
            }

            hash = reader.ReadString();
        }
    }
}
