/*
 * Holds one season reward row: rank and gems as 4-byte ints, then iconName as a length-prefixed
 * string, read in that order.
 */
using System.IO;

namespace Bellanor
{
    public class PvPSeasonRewards
    {
        public int rank;
        public int gems;
        public string iconName;
        
        public PvPSeasonRewards()
        {
        }

        public void DeSerialize(BinaryReader reader)
        {
            this.rank = reader.ReadInt32();
            this.gems = reader.ReadInt32();
            this.iconName = reader.ReadString();
        }
    }
}
