/*
 * Holds a temporary power offer in which uid, key, power and hash are length-prefixed strings,
 * duration is an 8-byte long and cost is a 4-byte int, all read in declaration order by
 * DeSerialize.
 */
using System.IO;

namespace Bellanor
{
    public class TemporaryPowerData
    {
        public string uid;
        public string key;
        public long duration;
        public string power;
        public int cost;
        public string hash;

        public TemporaryPowerData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            this.uid = reader.ReadString();
            this.key = reader.ReadString();
            this.duration = reader.ReadInt64();
            this.power = reader.ReadString();
            this.cost = reader.ReadInt32();
            this.hash = reader.ReadString();
        }
    }
}
