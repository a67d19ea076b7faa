/*
 * Holds the chest, top panel, tutorial and navigation views of one layout.
 */
namespace Bellanor {
    public class LayoutChest : ViewLayout {
        public ViewChest ViewChest;
        public ViewTopPanel ViewTopPanel;
        public ViewTutorial Tutorials;
        public ViewNavigation Navigation;

    }
}
