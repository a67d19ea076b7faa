/*
 * Holds improvement definitions read from binary data, each with two count-prefixed lists of
 * BoostData boosts. A BoostData stores its kind as a plain int that can be read through either of
 * two enums. ImprovementData gets its display name from the game's text lookup and its asset name
 * from asset or family.
 */
using System.Collections.Generic;
using System.IO;

namespace Bellanor {

    public class BoostData {
        public enum CollectiveBoostType {
            None,
            CustomerPower,
            Discipline,
            DisciplineCapacity,
            QuestTime,
            ResourceRate,
            WorkerXp,
            PlayerXp,
            Upgrade,
            Pve
        }

        public enum IndividualBoostType {
            None,
            CustomerXp,
            QuestTime,
            ResourceQuantity,
            WorkerXp,
            PlayerXp,
            Energy,
            Upgrade,
            Pve
        }	

        public string modifies;
        public float val;
        public string op;
        public int type;

        public BoostData() { }

        /// <summary>
        /// Both views cast the same int, so the meaning depends on which enum the caller applies.
        /// For example, 1 is CustomerPower collectively but CustomerXp individually, and QuestTime
        /// is 4 in one enum and 2 in the other.
        /// </summary>
        public CollectiveBoostType collectiveBoostType {
            get {
                return (CollectiveBoostType)type;
            }
        }

        public IndividualBoostType individualBoostType {
            get {
                return (IndividualBoostType)type;
            }
        }

        public void DeSerialize(BinaryReader reader) {
            modifies = reader.ReadString();
            val = reader.ReadSingle();
            op = reader.ReadString();
            type = reader.ReadInt32();
        }
    }

    public class ImprovementData {
        public string uid;
        public string family;
        public int level;
        public long amount;
        public string parent;
        public int population;
        public int tavern;
        public string resource;
        public int resourceRate;
        public string worker;
        public int workerMaxLevel;
        public string hero;
        public int heroMaxLevel;
        public string adventure;
        public int adventureMaxBoss;
        public int pveMax;
        public string pvpHero;
        public string collective;
        public string individual;
        public string asset;
        public List<BoostData> collectives;
        public List<BoostData> individuals;
        public string hash;

        public ImprovementData() { }

        /// <summary>
        /// Not cached; every read asks Game.instance.text.
        /// </summary>
        public new string name {
            get {
                return Game.instance.text.GetImprovementsText(this);
            }
        }

        /// <summary>
        /// Falls back to family when asset is null or empty, so an empty asset with family "forge"
        /// gives "forge".
        /// </summary>
        public string assetName {
            get {
                if (!string.IsNullOrEmpty(asset))
                    return asset;
                else
                    return family;
            }
        }

        /// <summary>
        /// Field order and widths must match the writer. population and resourceRate are 16-bit,
        /// tavern and the max-level, boss and pveMax fields are single bytes (0 to 255), and amount
        /// is 64-bit.
        /// </summary>
        public void DeSerialize(BinaryReader reader) {
            uid = reader.ReadString();
            family = reader.ReadString();
            level = reader.ReadInt32();
            amount = reader.ReadInt64();
            parent = reader.ReadString();
            population = reader.ReadInt16();
            tavern = reader.ReadByte();
            resource = reader.ReadString();
            resourceRate = reader.ReadInt16();
            worker = reader.ReadString();
            workerMaxLevel = reader.ReadByte();
            hero = reader.ReadString();
            heroMaxLevel = reader.ReadByte();
            adventure = reader.ReadString();
            adventureMaxBoss = reader.ReadByte();
            pveMax = reader.ReadByte();
            pvpHero = reader.ReadString();
            collective = reader.ReadString();
            individual = reader.ReadString();
            asset = reader.ReadString();

            // Collective boosts are read before individual ones. Each list's 16-bit count sets its
            // Capacity, which bounds the loop because Add never grows it.
            collectives = new List<BoostData>(reader.ReadUInt16());
            for (int i = 0; i < collectives.Capacity; i++) {
                BoostData boost = new BoostData();
                boost.DeSerialize(reader);
                collectives.Add(boost);
            }

            individuals = new List<BoostData>(reader.ReadUInt16());
            for (int i = 0; i < individuals.Capacity; i++) {
                BoostData boost = new BoostData();
                boost.DeSerialize(reader);
                individuals.Add(boost);
            }

            hash = reader.ReadString();
        }
    }
}
