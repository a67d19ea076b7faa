/*
 * Loads the banned word list from a 2-byte count followed by that many length-prefixed strings,
 * kept in stream order.
 */
using System.Collections.Generic;
using System.IO;

namespace Bellanor
{
    public class ProfanityData
    {
        public List<string> bannedWords;

        public ProfanityData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            bannedWords = new List<string>(length);
            // Capacity equals the count given to the constructor, so it bounds the loop, and a
            // count of zero gives an empty list.
            for (int i = 0; i < bannedWords.Capacity; i++ )
            {
                string str = reader.ReadString();
                bannedWords.Add(str);
            }
        }
    }
}
