/*
 * Holds one shopkeeper customization entry of strings, an int cost and level, a fullHead flag and
 * a hash, which DeSerialize reads in declaration order from a binary stream; hasIcon is read as a
 * string, not a flag.
 */
using System.IO;

namespace Bellanor
{
    public class ShopkeeperCustomizationData
    {
        public string uid;
        public string gender;
        public string family;
        public string hasIcon;
        public int cost;
        public int level;
        public string assetName;
        public bool fullHead;
        public string hash;
        public ShopkeeperCustomizationData()
        {
        }

        public void DeSerialize(BinaryReader reader)
        {
            this.uid = reader.ReadString();
            this.gender = reader.ReadString();
            this.family = reader.ReadString();
            this.hasIcon = reader.ReadString();
            this.cost = reader.ReadInt32();
            this.level = reader.ReadInt32();
            this.assetName = reader.ReadString();
            // The flag is stored as one byte, where zero means false and any nonzero value means
            // true.
            this.fullHead = reader.ReadByte() == 0 ? false : true;
            this.hash = reader.ReadString();
        }
    }
}
