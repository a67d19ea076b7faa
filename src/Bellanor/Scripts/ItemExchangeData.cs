/*
 * Records moving an inventory item proxy from one hero to another, with isFromPvpSet taken from
 * the constructor's isPvpSet argument.
 */
namespace Bellanor {
    public class ItemExchangeData {
        public Customer fromHero;
        public Customer toHero;
        public InventoryItemProxy iip;
        public bool isFromPvpSet;

        public ItemExchangeData(Customer fromHero, Customer toHero, InventoryItemProxy iip, bool isPvpSet) {
            this.fromHero = fromHero;
            this.toHero = toHero;
            this.iip = iip;
            this.isFromPvpSet = isPvpSet;
        }
    }
}
