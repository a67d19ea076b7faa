/*
 * Holds sixteen PvP coin reward amounts read from a binary stream and returns them by position.
 */
using System.IO;

namespace Bellanor
{
    public class PvPCoinLevelData
    {
        public int coin0;
        public int coin1;
        public int coin2;
        public int coin3;
        public int coin4;
        public int coin5;
        public int coin6;
        public int coin7;
        public int coin8;
        public int coin9;
        public int coin10;
        public int coin11;
        public int coin12;
        public int coin13;
        public int coin14;
        public int coin15;

        public PvPCoinLevelData()
        {
        }

        /// <summary>
        /// Maps index 0 to coin0 through 15 to coin15, widened to long. Any other index, including
        /// negatives, returns -1: GetCoinReward(3) returns coin3 and GetCoinReward(16) returns -1.
        /// </summary>
        public long GetCoinReward(int index)
        {
            switch(index)
            {
                case 0: return coin0;
                case 1: return coin1;
                case 2: return coin2;
                case 3: return coin3;
                case 4: return coin4;
                case 5: return coin5;
                case 6: return coin6;
                case 7: return coin7;
                case 8: return coin8;
                case 9: return coin9;
                case 10: return coin10;
                case 11: return coin11;
                case 12: return coin12;
                case 13: return coin13;
                case 14: return coin14;
                case 15: return coin15;
            }

            return -1;
        }

        /// <summary>
        /// Reads sixteen 32-bit integers, 64 bytes in all, in the order coin0 to coin15; the stream
        /// must hold them in that order.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
        {
            coin0 = reader.ReadInt32();
            coin1 = reader.ReadInt32();
            coin2 = reader.ReadInt32();
            coin3 = reader.ReadInt32();
            coin4 = reader.ReadInt32();
            coin5 = reader.ReadInt32();
            coin6 = reader.ReadInt32();
            coin7 = reader.ReadInt32();
            coin8 = reader.ReadInt32();
            coin9 = reader.ReadInt32();
            coin10 = reader.ReadInt32();
            coin11 = reader.ReadInt32();
            coin12 = reader.ReadInt32();
            coin13 = reader.ReadInt32();
            coin14 = reader.ReadInt32();
            coin15 = reader.ReadInt32();
        }
    }
}
