/*
 * Holds one adventure reward entry: a kind from Type, a uid, and a quantity pair minQty and
 * maxQty, all filled by the constructor.
 */
namespace Bellanor {
    public class AdventureRewardData {
        public enum Type {
            None,
            Gold,
            Gems,
            Item,
            Recipe
        }

        public Type type;
        public string uid;
        public long minQty;
        public long maxQty;

        public AdventureRewardData(Type type, string uid, long minQty, long maxQty) {
            this.type = type;
            this.uid = uid;
            this.minQty = minQty;
            this.maxQty = maxQty;
        }
    }
}
