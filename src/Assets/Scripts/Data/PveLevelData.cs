/*
 * Holds a PvE level's cap and mLevel, each read by DeSerialize as an 8-byte long, for 16 bytes in
 * all.
 */
using System.IO;

namespace Bellanor
{
    public class PveLevelData
    {
        public long cap;
        public long mLevel;

        public PveLevelData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            this.cap = reader.ReadInt64();
            this.mLevel = reader.ReadInt64();
        }
    }
}
