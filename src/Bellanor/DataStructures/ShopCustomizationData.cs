/*
 * Holds a shop floor or wall customization read from a binary stream; Build derives type and
 * exclusive from the raw family and isExclusive strings and must run after DeSerialize.
 */
using System.IO;

namespace Bellanor
{
    public class ShopCustomizationData
    {
        public enum Type
        {
            Floor,
            Wall,
        };

        public string uid;
        public string family;
        public string identifier;
        public int cost;
        public int costGold;
		public string isExclusive;
		public string name;

        public ShopCustomizationData()
        {
        }

        /// <summary>
        /// Returns uid as text; a null uid formats as an empty string.
        /// </summary>
        public string texture
        {
            get
            {
                return string.Format("{0}", uid);
            }
        }

        public Type type
        {
            get; private set;
        }

		public bool exclusive
		{
			get; private set;
		}

        /// <summary>
        /// family exactly 'floor' gives Floor, and any other value, including null, gives Wall.
        /// exclusive is true only for exactly 'x', case-sensitive.
        /// </summary>
        public void Build()
        {
            if (family == "floor")
            {
                type = Type.Floor;
            }
            else
            {
                type = Type.Wall;
            }
            exclusive = (isExclusive == "x" ? true : false);
        }

        public void DeSerialize(BinaryReader reader)
        {
            uid = reader.ReadString();
            family = reader.ReadString();
            identifier = reader.ReadString();
            cost = reader.ReadInt32();
            costGold = reader.ReadInt32();
			isExclusive = reader.ReadString();
			name = reader.ReadString();
        }
    }
}
