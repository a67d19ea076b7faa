/*
 * Tags where an item comes from, Default or Package, with an optional starter package that
 * defaults to null.
 */
namespace Bellanor {
    public class ItemOriginData {
        public enum Origin {
            Default,
            Package
        }

        public Origin origin;
        public StarterPackageData package;

        public ItemOriginData(Origin origin, StarterPackageData package = null) {
            this.origin = origin;
            this.package = package;
        }
    }
}
