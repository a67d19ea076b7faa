/*
 * Holds one item definition read from binary data and derives a starter package, per-level
 * bonuses, and discipline and resource amount maps from it. The package is found by walking the
 * item's parent chain to its root uid and then finding a starter package whose blueprint list
 * names that root; this search runs once and its result is cached. The two maps are built from the
 * flat numeric fields on first read and cached, so later changes to those fields are not reflected
 * in them.
 */
using System.Collections.Generic;
using System.IO;

namespace Bellanor {
    public class ItemData {
        /// <summary>
        /// Set once the package search has run, so a search that finds nothing is not repeated.
        /// </summary>
        private bool _searchPack;
        private StarterPackageData _pack;

        private Dictionary<string, long> _disciplines;
        private Dictionary<string, long> _resources;

        /// <summary>
        /// Not read from the binary data; it must be set before isPackageReleased is read.
        /// </summary>
        public ItemOriginData origin;
        public bool buildItemsParentDone;

        public string uid;
        public int level;
        public int price;
        public int power;
        public int xp;
        public string type;
        public int rare;
        public int iron;
        public int wood;
        public int leather;
        public int herb;
        public int steel;
        public int hardwood;
        public int fabric;
        public int oil;
        public int gems;
        public int mana;
        public string item1;
        public string i1t;
        public int i1q;
        public int i1c;
        public string item2;
        public string i2t;
        public int i2q;
        public int i2c;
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
        public int l1;
        public int l2;
        public int l3;
        public int l4;
        public int l5;
        public string l1B;
        public string l2B;
        public string l3B;
        public string l4B;
        public string l5B;
        public string hash;

        public ItemData() { }

        /// <summary>
        /// Not cached; every read asks Game.instance.text.
        /// </summary>
        public new string name {
            get {
                return Game.instance.text.GetItemsText(this);
            }
        }

        /// <summary>
        /// The root of the item's parent chain, filled by the first read of pack and null before
        /// that.
        /// </summary>
        public string ParentUid { get; private set; }

        public StarterPackageData pack {
            get {
                if (!_searchPack) {
                    _searchPack = true;
                    ParentUid = uid;

                    // Walks up the parents until there is no parent record or the record has no
                    // parent. For example, uid "sword2" with parent "sword1", whose record has a
                    // null parent, ends with ParentUid "sword1". The chain must end without
                    // repeating, or this loop keeps running.
                    while (true) {
                        ItemParentData parent = Game.instance.data.FindItemParent(ParentUid);
                        if (parent == null || parent.parent == null) {
                            break;
                        }

                        ParentUid = parent.parent;
                    }

                    // Blueprints are semicolon-separated uids that must match exactly, so
                    // "a;sword1" matches root "sword1". Packages with null or empty blueprints are
                    // skipped, and the first match in starterPackages enumeration order wins.
                    foreach (StarterPackageData data in Game.instance.data.starterPackages.Values) {
                        if (!string.IsNullOrEmpty(data.blueprints)) {
                            List<string> blueprints = new List<string>(data.blueprints.Split(';'));
                            if (blueprints.IndexOf(ParentUid) >= 0) {
                                _pack = data;
                                break;
                            }
                        }
                    }
                }

                return _pack;
            }
        }

        /// <summary>
        /// Maps levels 1 to 5 to the matching lN bonus string and lN required amount. Any other
        /// level falls back to the level 1 values and passes the level to Debug.Assert, so both
        /// outputs are always assigned.
        /// </summary>
        public void GetBonusAndRequiredForLevel(int level, out string bonus, out int required) {
            switch (level) {
                case 1:
                    bonus = l1B;
                    required = l1;
                    break;

                case 2:
                    bonus = l2B;
                    required = l2;
                    break;

                case 3:
                    bonus = l3B;
                    required = l3;
                    break;

                case 4:
                    bonus = l4B;
                    required = l4;
                    break;

                case 5:
                    bonus = l5B;
                    required = l5;
                    break;

                default:
                    bonus = l1B;
                    required = l1;
                    Debug.Assert("GetBonusAndRequiredForLevel level not found: {0}", level);
                    break;
            }
        }

        public bool isPackageReleased {
            get {
                // Default-origin items count as released. Any other item needs a starter package
                // found through the parent chain, not origin.package, and that package must report
                // isReleased.
                if (origin.origin != ItemOriginData.Origin.Default) {
                    return pack != null && pack.isReleased;
                }

                return true;
            }
        }

        public Dictionary<string, long> disciplines {
            get {
                if (_disciplines == null) {
                    _disciplines = new Dictionary<string, long>();

                    // Only positive amounts are stored, keyed by StaticData.DISCIPLINES in field
                    // order, from index 0 for metalworking to 10 for tinkering, so that array
                    // needs at least 11 entries.
                    if (metalworking > 0)    { _disciplines[StaticData.DISCIPLINES[0]]  = metalworking; }
                    if (woodworking > 0)     { _disciplines[StaticData.DISCIPLINES[1]]  = woodworking; }
                    if (textileworking > 0)  { _disciplines[StaticData.DISCIPLINES[2]]  = textileworking; }
                    if (alchemy > 0)         { _disciplines[StaticData.DISCIPLINES[3]]  = alchemy; }
                    if (channeling > 0)      { _disciplines[StaticData.DISCIPLINES[4]]  = channeling; }
                    if (weaponcrafting > 0)  { _disciplines[StaticData.DISCIPLINES[5]]  = weaponcrafting; }
                    if (armormaking > 0)     { _disciplines[StaticData.DISCIPLINES[6]]  = armormaking; }
                    if (craftsmanship > 0)   { _disciplines[StaticData.DISCIPLINES[7]]  = craftsmanship; }
                    if (jewelry > 0)         { _disciplines[StaticData.DISCIPLINES[8]]  = jewelry; }
                    if (enchanting > 0)      { _disciplines[StaticData.DISCIPLINES[9]]  = enchanting; }
                    if (tinkering > 0)       { _disciplines[StaticData.DISCIPLINES[10]] = tinkering; }
                }
                return _disciplines;
            }
        }

        public Dictionary<string, long> resources {
            get {
                if (_resources == null) {
                    _resources = new Dictionary<string, long>();

                    // Follows the same pattern with StaticData.RESOURCES, where mana maps to index
                    // 8 and gems to 9. For example, iron 5 and wood 0 give a single entry,
                    // RESOURCES[0] = 5.
                    if (iron > 0)     { _resources[StaticData.RESOURCES[0]] = iron; }
                    if (wood > 0)     { _resources[StaticData.RESOURCES[1]] = wood; }
                    if (leather > 0)  { _resources[StaticData.RESOURCES[2]] = leather; }
                    if (herb > 0)     { _resources[StaticData.RESOURCES[3]] = herb; }
                    if (steel > 0)    { _resources[StaticData.RESOURCES[4]] = steel; }
                    if (hardwood > 0) { _resources[StaticData.RESOURCES[5]] = hardwood; }
                    if (fabric > 0)   { _resources[StaticData.RESOURCES[6]] = fabric; }
                    if (oil > 0)      { _resources[StaticData.RESOURCES[7]] = oil; }
                    if (mana > 0)     { _resources[StaticData.RESOURCES[8]] = mana; }
                    if (gems > 0)     { _resources[StaticData.RESOURCES[9]] = gems; }
                }
                return _resources;
            }
        }

        /// <summary>
        /// Field order and widths must match the writer. level is 16-bit; rare, the resource
        /// amounts and l1 to l5 are unsigned 16-bit (0 to 65535); i1q, i1c, i2q and i2c are single
        /// bytes; and the discipline fields are 32-bit.
        /// </summary>
        public void DeSerialize(BinaryReader reader) {
            uid = reader.ReadString();
            level = reader.ReadInt16();
            price = reader.ReadInt32();
            power = reader.ReadInt32();
            xp = reader.ReadInt32();
            type = reader.ReadString();
            rare = reader.ReadUInt16();
            iron = reader.ReadUInt16();
            wood = reader.ReadUInt16();
            leather = reader.ReadUInt16();
            herb = reader.ReadUInt16();
            steel = reader.ReadUInt16();
            hardwood = reader.ReadUInt16();
            fabric = reader.ReadUInt16();
            oil = reader.ReadUInt16();
            // gems is read before mana, which follows the declaration order rather than the
            // RESOURCES index order.
            gems = reader.ReadUInt16();
            mana = reader.ReadUInt16();
            item1 = reader.ReadString();
            i1t = reader.ReadString();
            i1q = reader.ReadByte();
            i1c = reader.ReadByte();
            item2 = reader.ReadString();
            i2t = reader.ReadString();
            i2q = reader.ReadByte();
            i2c = reader.ReadByte();
            metalworking = reader.ReadInt32();
            woodworking = reader.ReadInt32();
            textileworking = reader.ReadInt32();
            alchemy = reader.ReadInt32();
            channeling = reader.ReadInt32();
            weaponcrafting = reader.ReadInt32();
            armormaking = reader.ReadInt32();
            craftsmanship = reader.ReadInt32();
            jewelry = reader.ReadInt32();
            enchanting = reader.ReadInt32();
            tinkering = reader.ReadInt32();
            l1 = reader.ReadUInt16();
            l2 = reader.ReadUInt16();
            l3 = reader.ReadUInt16();
            l4 = reader.ReadUInt16();
            l5 = reader.ReadUInt16();
            l1B = reader.ReadString();
            l2B = reader.ReadString();
            l3B = reader.ReadString();
            l4B = reader.ReadString();
            l5B = reader.ReadString();
            hash = reader.ReadString();
        }
    }
}
