/*
 * Links an entry to its parent uid with a Type; ItemData walks these links to find an item's root.
 */
namespace Bellanor {
    public class ItemParentData {
        public enum Type {
            Item,
            Worker,
            Secret
        }

        public Type type;
        public string parent;

        public ItemParentData() {}

        public ItemParentData(Type type, string parent) {
            this.type = type;
            this.parent = parent;
        }
    }
}
