/*
 * Pairs an inventory item proxy with a hero and a flag for whether it is in the hero's PvP slot.
 * All three are set in the constructor and exposed read-only.
 */
namespace Bellanor {

    public class CustomerItem {
        private InventoryItemProxy _iip;
        private Customer _hero;
        private bool _isPvP;

        public CustomerItem(InventoryItemProxy iip, Customer hero, bool isPvP) {
            _iip = iip;
            _hero = hero;
            _isPvP = isPvP;
        }

        public InventoryItemProxy iip {
            get {
                return _iip;
            }
        }

        public Customer hero {
            get {
                return _hero;
            }
        }

        public bool isInPvpSlot {
            get {
                return _isPvP;
            }
        }
    }
}
