/*
 * Holds one item unlock step: a Type, a bonus string with its quantity, and a required amount, all
 * set by field assignment.
 */
namespace Bellanor {
    public class ItemUnlockData {
        public enum Type {
            Time,
            Price,
            Recipe,
            Quality,
            Resource,
            Power,
            None,
        }

        public Type type;
        public string bonus;
        public long bonusQuantity;
        public long required;

        public ItemUnlockData() {}
    }
}
