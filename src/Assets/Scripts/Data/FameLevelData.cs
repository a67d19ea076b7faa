/*
 * Holds one fame level's xp, investment and gems, filled in place from a binary stream by
 * DeSerialize.
 */
using UnityEngine;
using System.IO;

namespace Bellanor
{
    public class FameLevelData
    {
        public long xp;
        public int investment;
        public int gems;

        public FameLevelData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            // Reads an 8-byte xp and then two 4-byte ints, so the order here must match the stream
            // layout.
            this.xp = reader.ReadInt64();
            this.investment = reader.ReadInt32();
            this.gems = reader.ReadInt32();
        }
    }
}
