/*
 * Holds a hero level's xp and power, which DeSerialize reads as an 8-byte long followed by a
 * 4-byte int.
 */
using System.IO;

namespace Bellanor
{
    public class HeroLevelData
    {
        public long xp;
        public int power;

        public HeroLevelData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            this.xp = reader.ReadInt64();
            this.power = reader.ReadInt32();
        }
    }
}
