/*
 * Holds one PvP power's trigger, target and effect fields, read from a binary stream in
 * declaration order.
 */
using System.IO;

namespace Bellanor
{
    public class PvpPowerData
    {
        public string uid;
        public float probability = 0;
        public int max;
        public string triggers;
        public string triggerTeam;
        public string triggerOffsets;

        public string targetTeam;
        public string targetOffsets;

        public string effect;
        public float value;

        /// <summary>
        /// When uid ends in a digit, that one last character becomes '1', so 'shield3' gives
        /// 'shield1' and 'shield12' gives 'shield11'. Otherwise uid is returned unchanged. An empty
        /// uid throws.
        /// </summary>
        public string assetName
        {
            get
            {
                return char.IsDigit(uid[uid.Length - 1]) ? uid.Substring(0, uid.Length - 1) + "1" : uid;
            }
        }
        
        public void DeSerialize(BinaryReader reader)
        {
            uid = reader.ReadString();
            probability = reader.ReadSingle();
            max = reader.ReadInt32();
            triggers = reader.ReadString();
            triggerTeam = reader.ReadString();
            triggerOffsets = reader.ReadString();
            targetTeam = reader.ReadString();
            targetOffsets = reader.ReadString();
            effect = reader.ReadString();
            value = reader.ReadSingle();
        }
    }
}
