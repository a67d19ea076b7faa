/*
 * Describes one thing an improvement unlocks: a Type, the unlocked uid, a max, an unlockedAt
 * value, and an isNew flag that defaults to false.
 */
namespace Bellanor {
    public class ImprovementUnlockData {
        public enum Type {
            Hero,
            Adventure,
            Worker,
            Resource,
            Population,
            Building,
            Pve,
            Pvp,
            Customer,
        }

        public Type type;
        public string unlock;
        public long max;
        public long unlockedAt;
        public bool isNew;

        private CustomerData _pvpHero;

        public ImprovementUnlockData(Type type, string unlock, long max, long unlockedAt, bool isNew = false) {
            this.type = type;
            this.unlock = unlock;
            this.max = max;
            this.unlockedAt = unlockedAt;
            this.isNew = isNew;
        }

        public CustomerData pvpHero {
            get {
                // Looks up the customer only for Pvp entries and caches it. Other types always
                // return null, and a null lookup is tried again on the next read.
                if (_pvpHero == null && type == Type.Pvp) {
                    _pvpHero = Game.instance.data.FindCustomer(unlock);
                }

                return _pvpHero;
            }
        }
    }
}
