/*
 * Holds one PvE difficulty row of eight 4-byte ints (required, recommended, minLoot, maxLoot,
 * lootCost, xp, tier, level), which DeSerialize reads back to back, so each record takes exactly
 * 32 bytes of the stream.
 */
using System.IO;

namespace Bellanor
{
    public class PveDifficultyData
    {
        public int required;
        public int recommended;
        public int minLoot;
        public int maxLoot;
        public int lootCost;
        public int xp;
        public int tier;
        public int level;
        public PveDifficultyData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            this.required = reader.ReadInt32();
            this.recommended = reader.ReadInt32();
            this.minLoot = reader.ReadInt32();
            this.maxLoot = reader.ReadInt32();
            this.lootCost = reader.ReadInt32();
            this.xp = reader.ReadInt32();
            this.tier = reader.ReadInt32();
            this.level = reader.ReadInt32();
        }
    }
}
