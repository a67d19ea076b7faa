/*
 * Holds one boost granted by a city customization, read from binary data, and derives icon names
 * from it. The stored int type is viewed as BoostType. assetName and specificAssetName each
 * compute their value on first read and cache it in a private field.
 */
using System.IO;

namespace Bellanor {
    public class CityCustomizationBoostData {
        public enum BoostType {
            Upgrade,
            Quest,
            Power,
            Discipline,
            Resource
        }

        private string _assetName;
        private string _specificAssetName;

        public string modifies;
        public float val;
        public string op;
        public int type;

        public CityCustomizationBoostData() {}

        public BoostType boostType {
            get {
                return (BoostType)type;
            }
        }

        public string assetName {
            get {
                if (_assetName == null) {
                    switch (boostType) {
                        case BoostType.Upgrade:
                            _assetName = "icon_upgrade";
                            break;
                        case BoostType.Quest:
                            _assetName = "icon_adventure";
                            break;
                        case BoostType.Power:
                            _assetName = "level_power";
                            break;
                        case BoostType.Discipline:
                            _assetName = "icon_crafting";
                            break;
                        case BoostType.Resource:
                            // Resource boosts use the text before the first underscore of
                            // modifies, so "wood_rate" gives "wood". A type outside BoostType
                            // leaves the name null, so it is recomputed on every read and null is
                            // returned.
                            _assetName = modifies.Split('_')[0];
                            break;
                    }
                }

                return _assetName;
            }
        }

        public string specificAssetName {
            get {
                if (_specificAssetName == null) {
                    switch (boostType) {
                        case BoostType.Power:
                            // Power boosts take the text after the first dot of modifies as a
                            // customer key, so "power.knight" gives "knight", and the name becomes
                            // that customer's hdAsset plus "_head". Here modifies must contain a
                            // dot.
                            CustomerData data = Game.instance.data.Customers[modifies.Split('.')[1]];
                            _specificAssetName = data.hdAsset + "_head";
                            break;
                        case BoostType.Discipline:
                            _specificAssetName = modifies;
                            break;
                        default:
                            // Other types cache an empty string, so the switch runs only once for
                            // them.
                            _specificAssetName = string.Empty;
                            break;
                    }
                }

                return _specificAssetName;
            }
        }
        
        public void DeSerialize(BinaryReader reader) {
            modifies = reader.ReadString();
            val = reader.ReadSingle();
            op = reader.ReadString();
            type = reader.ReadInt32();
        }
    }
}
