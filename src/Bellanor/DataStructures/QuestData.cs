/*
 * Holds one quest row read from a binary stream: a hero field, six equipment and quantity pairs
 * numbered 0 to 5, companions numbered 1 to 5, and timing and reward fields. Each Get method maps
 * a slot number to the matching field and has its own out-of-range result.
 */
using System.IO;
using Debug = Bellanor.Debug;

namespace Bellanor
{
    public class QuestData
    {
        public string uid;
        public int index; // row

        // amount of difficulty by rarity added to the quest
        public int difficulty;

        // used to determine which enemies can appear
        public int level;

        // quest[ms]      result[ms]
        // 120000  ->     120000
        // 120001  ->     300000
        // 300338  ->     300000
        // 300339  ->     480000
        // 480677  ->     480000
        public long duration; // milliseconds

        public string hero; // example: "questReward0"

        public string equipment0;
        public int q0;

        public string companion1;

        public string equipment1;
        public int q1;

        public string companion2;

        public string equipment2;
        public int q2;

        public string companion3;

        public string equipment3;
        public int q3;

        public string companion4;

        public string equipment4;
        public int q4;

        public string companion5;

        public string equipment5;
        public int q5;

        // Progression stuff
        public string reward;


        public QuestData()
        {
        }

        /// <summary>
        /// Slots 0-5 map to equipment0-equipment5; any other index returns null.
        /// </summary>
        public string GetEquipment(int index)
        {
            if (index == 0)
            {
                return equipment0;
            }
            else if (index == 1)
            {
                return equipment1;
            }
            else if (index == 2)
            {
                return equipment2;
            }
            else if (index == 3)
            {
                return equipment3;
            }
            else if (index == 4)
            {
                return equipment4;
            }
            else if (index == 5)
            {
                return equipment5;
            }
            return null;
        }

        /// <summary>
        /// Slots 0-5 map to q0-q5, widened to long; any other index returns -1. Each quantity is
        /// read as a byte, so a stored value is 0-255.
        /// </summary>
        public long GetEquipmentQuantity(int index)
        {
            if (index == 0)
            {
                return q0;
            }
            else if (index == 1)
            {
                return q1;
            }
            else if (index == 2)
            {
                return q2;
            }
            else if (index == 3)
            {
                return q3;
            }
            else if (index == 4)
            {
                return q4;
            }
            else if (index == 5)
            {
                return q5;
            }
            return -1;
        }

        /// <summary>
        /// There is no companion0, so index 0, like any index outside 1-5, returns string.Empty
        /// rather than the null GetEquipment uses.
        /// </summary>
        public string GetCompanion(int index)
        {
            if (index == 1)
            {
                return companion1;
            }
            else if (index == 2)
            {
                return companion2;
            }
            else if (index == 3)
            {
                return companion3;
            }
            else if (index == 4)
            {
                return companion4;
            }
            else if (index == 5)
            {
                return companion5;
            }
            return string.Empty;
        }

        /// <summary>
        /// Order and widths must match the stream: index and the q values are single bytes (0-255),
        /// difficulty and level unsigned 16-bit, duration a signed 64-bit millisecond count, and
        /// strings length-prefixed. Slot 0 has no companion, so equipment0 follows hero directly,
        /// while slots 1-5 each read companion, equipment, quantity.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
        {
            uid = reader.ReadString();
            index = reader.ReadByte();

            difficulty = reader.ReadUInt16();
            level = reader.ReadUInt16();

            duration = reader.ReadInt64();

            hero = reader.ReadString();

            equipment0 = reader.ReadString();
            q0 = reader.ReadByte();

            companion1 = reader.ReadString();
            equipment1 = reader.ReadString();
            q1 = reader.ReadByte();

            companion2 = reader.ReadString();
            equipment2 = reader.ReadString();
            q2 = reader.ReadByte();

            companion3 = reader.ReadString();
            equipment3 = reader.ReadString();
            q3 = reader.ReadByte();

            companion4 = reader.ReadString();
            equipment4 = reader.ReadString();
            q4 = reader.ReadByte();

            companion5 = reader.ReadString();
            equipment5 = reader.ReadString();
            q5 = reader.ReadByte();

            reward = reader.ReadString();
        }
    }
}
