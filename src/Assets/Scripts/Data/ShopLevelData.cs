/*
 * Holds one shop level row: an 8-byte cost, a 4-byte gems count, and then two single-byte limits.
 */
using System.IO;

namespace Bellanor
{
    public class ShopLevelData
    {
        public long cost;
        public int gems;
        public int maximumVisitors;
        public int maximumFurniture;

        public ShopLevelData ()
        {
        }

        public void DeSerialize(BinaryReader reader)
        {
            this.cost = reader.ReadInt64();
            this.gems = reader.ReadInt32();
            // The visitor and furniture limits are stored as one unsigned byte each, so they range
            // from 0 to 255 even though the fields are ints.
            this.maximumVisitors = reader.ReadByte();
            this.maximumFurniture = reader.ReadByte();
        }
    }
}
