/*
 * Holds an item level's value, xp and fusionTime, which DeSerialize reads as three consecutive
 * 4-byte ints in that order.
 */
using System.IO;

namespace Bellanor
{
    public class ItemLevelData
    {
        public int value;
        public int xp;
        public int fusionTime;

        public ItemLevelData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            this.value = reader.ReadInt32();
            this.xp = reader.ReadInt32();
            this.fusionTime = reader.ReadInt32();
        }

    }
}
