/*
 * Holds one slot row of gold, level, gems and premium; DeSerialize reads level as a single byte
 * between 4-byte ints, so each record is 13 bytes.
 */
using System.IO;

namespace Bellanor
{
    public class SlotData
    {
        public int gold;
        public int level;
        public int gems;
        public int premium;

        public SlotData()
        {
        }

        public void DeSerialize(BinaryReader reader)
        {
            this.gold = reader.ReadInt32();
            this.level = reader.ReadByte();
            this.gems = reader.ReadInt32();
            this.premium = reader.ReadInt32();
        }
    }
}
