/*
 * Holds one PvP elo level row; DeSerialize reads elo, runCost and skipBaseCost as 4-byte ints,
 * then bag as a string, coinLevel as an int and league as a string, strictly in that order.
 */
using System.IO;

namespace Bellanor
{
    public class PvPEloLevelData
    {
        public int elo;
        public int runCost;
        public int skipBaseCost;
        public string bag;
        public int coinLevel;
        public string league;

        public PvPEloLevelData()
        {
        }

        public void DeSerialize(BinaryReader reader)
        {
            this.elo = reader.ReadInt32();
            this.runCost = reader.ReadInt32();
            this.skipBaseCost = reader.ReadInt32();
            this.bag = reader.ReadString();
            this.coinLevel = reader.ReadInt32();
            this.league = reader.ReadString();
        }
    }
}
