/*
 * Holds one module's stats as read from a binary stream, plus lazily derived lookups. DeSerialize
 * fills the public fields in a fixed order. On first use, the discipline getters call
 * UpdateDiscipline, which scans the discipline fields through GetDisciplinesQuantityFromIndex and
 * caches the first nonzero one as uid, quantity and index. resourceIndex caches the position of
 * resource in StaticData.RESOURCES the same way, and name asks the game's text service for display
 * text.
 */
using System.IO;

namespace Bellanor
{
    public class ModuleData
    {
        /// <summary>
        /// _disciplineUid doubles as the computed flag for all three discipline caches: null means
        /// not yet computed, and UpdateDiscipline sets it to a StaticData.DISCIPLINES entry or
        /// string.Empty. Values changed by a later DeSerialize are not picked up.
        /// </summary>
        string _disciplineUid;
        int _disciplineQuantity;
        StaticData.DISCIPLINES_INDEX _disciplineIndex;

        public string uid;
        public string family;
        public string type;
        public int level;
        public int levelRequirement;
        public int cost;
        public int costGold;
        public int time; // in miliseconds
        public string anchor;
        public int width; // in grid space
        public int height; // in grid space
        public int maximum; // max stack size to not allow overstacking
        public int metalworking;
        public int woodworking;
        public int textileworking;
        public int alchemy;
        public int channeling;
        public int weaponcrafting;
        public int armormaking;
        public int craftsmanship;
        public int jewelry;
        public int enchanting;
        public int tinkering;
        public int appealScore;
        public int capacity; // storage capacity increase
        public int resStorage;
        public int energyCapacity;
        public int energyBonus;
        public int storage; // extra inventory spaces
        public string energyItemtype; // string of assetname to check for equipment type
        public string resource; // Asset Name
        /// @ Showroom Management only (piece capacity)
        /// <summary>
        /// Specifies how large a particular stack on a showroom can be before overstacking.
        /// </summary>
        public int fusionMax;
        public int fusionSlots;
        public float craftMultiplier;
        public float questMultiplier;
        public float fusetimeMultiplier;
        public float fusesuccessMultiplier;
        public float healMultiplier;
        public float masteryMultiplier;
        public string hash;
        public int extraSlots;

        /// <summary>
        /// -1 marks the index as not yet looked up; a lookup that itself yields -1 leaves it unset,
        /// so the search runs again on the next access.
        /// </summary>
        int _resourceIndex = -1;

        public ModuleData()
        {
        }

        public string name
        {
            get
            {
                // Resolved through Game.instance.text on every access; nothing is cached here.
                return Game.instance.text.GetModuleText(this);
            }
        }

        public string DisciplineUid
        {
            get
            {
                if (_disciplineUid == null)
                {
                    UpdateDiscipline();
                }

                return _disciplineUid;
            }
        }

        public int DisciplineQuantity
        {
            get
            {
                if (_disciplineUid == null) // also will need to re-evaluate if the quantity is 0
                {
                    UpdateDiscipline();
                }

                return _disciplineQuantity;
            }
        }

        public StaticData.DISCIPLINES_INDEX disciplineIndex
        {
            get
            {
                if (_disciplineUid == null) // also will need to re-evaluate if the quantity is 0
                {
                    UpdateDiscipline();
                }

                return _disciplineIndex;
            }
        }

        public int resourceIndex
        {
            get
            {
                if (_resourceIndex == -1)
                {
                    _resourceIndex = StaticData.RESOURCES.IndexOf(resource);
                }

                return _resourceIndex;
            }
        }

        /// <summary>
        /// Maps a DISCIPLINES_INDEX value to the matching per-discipline field. MASTERY always
        /// yields 0, so UpdateDiscipline can never pick it.
        /// </summary>
        int GetDisciplinesQuantityFromIndex(int dicsiplineIndex)
        {
            switch ((StaticData.DISCIPLINES_INDEX)dicsiplineIndex)
            {
                case StaticData.DISCIPLINES_INDEX.METALWORKING: return metalworking;
                case StaticData.DISCIPLINES_INDEX.WOODWORKING: return woodworking;
                case StaticData.DISCIPLINES_INDEX.TEXTILEWORKING: return textileworking;
                case StaticData.DISCIPLINES_INDEX.ALCHEMY: return alchemy;
                case StaticData.DISCIPLINES_INDEX.CHANNELING: return channeling;
                case StaticData.DISCIPLINES_INDEX.WEAPONCRAFTING: return weaponcrafting;
                case StaticData.DISCIPLINES_INDEX.ARMORMAKING: return armormaking;
                case StaticData.DISCIPLINES_INDEX.CRAFTSMANSHIP: return craftsmanship;
                case StaticData.DISCIPLINES_INDEX.JEWELRY: return jewelry;
                case StaticData.DISCIPLINES_INDEX.ENCHANTING: return enchanting;
                case StaticData.DISCIPLINES_INDEX.TINKERING: return tinkering;
                // mastery does not exist as a discipline
                case StaticData.DISCIPLINES_INDEX.MASTERY: return 0;
                default:
                    Debug.Assert("discipline index not found: {0}", dicsiplineIndex);
                    return 0;
            }
        }

        /// <summary>
        /// Picks the first index whose quantity is nonzero, scanning up to
        /// StaticData.DISCIPLINES.Count. If only woodworking is nonzero, say 12, the loop stops at
        /// i = (int)WOODWORKING and stores that index, quantity 12 and DISCIPLINES[i]. With every
        /// field 0 it stores quantity 0 and an empty uid, and _disciplineIndex keeps its default
        /// value.
        /// </summary>
        void UpdateDiscipline()
        {
            // Runs only while the caches are empty; every caller checks _disciplineUid first.
            Debug.Assert(_disciplineUid == null);

            // this is really ugly code
            // we are generating a discipline given a module
            // we make the assumption that only 1 discipline exist on any module
            // therefore we need to determine which discipline is the one in existence
            // in the future when we support more discipline on module, this part of code needs to change
            for (int i = 0; i < StaticData.DISCIPLINES.Count; ++i)
            {
                int quantity = GetDisciplinesQuantityFromIndex(i);
                if (quantity != 0)
                {
                    _disciplineIndex = (StaticData.DISCIPLINES_INDEX)i;
                    _disciplineQuantity = quantity;
                    _disciplineUid = StaticData.DISCIPLINES[i];
                    return;
                }
            }
            _disciplineQuantity = 0;
            _disciplineUid = string.Empty;
        }

        /// <summary>
        /// Reads fields in exactly the order and widths of the stream. Strings are length-prefixed
        /// BinaryReader strings, and level, levelRequirement, width and height are single bytes
        /// (0-255). maximum and the discipline values are unsigned 16-bit (0-65535), the costs,
        /// time and capacities are 32-bit ints, and the multipliers are 32-bit floats. Reordering
        /// or changing any read shifts every later field.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
        {
            uid = reader.ReadString();
            family = reader.ReadString();
            type = reader.ReadString();
            level = (int)reader.ReadByte();
            levelRequirement = (int)reader.ReadByte();
            cost = reader.ReadInt32();
            costGold = reader.ReadInt32();
            time = reader.ReadInt32();
            anchor = reader.ReadString();
            width = (int)reader.ReadByte();
            height = (int)reader.ReadByte();
            maximum = reader.ReadUInt16();
            metalworking = reader.ReadUInt16();
            woodworking = reader.ReadUInt16();
            textileworking = reader.ReadUInt16();
            alchemy = reader.ReadUInt16();
            channeling = reader.ReadUInt16();
            weaponcrafting = reader.ReadUInt16();
            armormaking = reader.ReadUInt16();
            craftsmanship = reader.ReadUInt16();
            jewelry = reader.ReadUInt16();
            enchanting = reader.ReadUInt16();
            tinkering = reader.ReadUInt16();
            appealScore = reader.ReadInt32();
            capacity = reader.ReadInt32();
            resStorage = reader.ReadInt32();
            energyCapacity = reader.ReadInt32();
            energyBonus = reader.ReadInt32();
            storage = reader.ReadInt32();
            energyItemtype = reader.ReadString();
            resource = reader.ReadString();
            fusionMax = reader.ReadInt32();
            fusionSlots = reader.ReadInt32();
            craftMultiplier = reader.ReadSingle();
            questMultiplier = reader.ReadSingle();
            fusetimeMultiplier = reader.ReadSingle();
            fusesuccessMultiplier = reader.ReadSingle();
            healMultiplier = reader.ReadSingle();
            masteryMultiplier = reader.ReadSingle();
            hash = reader.ReadString();
            extraSlots = reader.ReadInt32();
        }
    }
}
