/*
 * Holds the roulette, top panel, tutorial and navigation views of one layout.
 */
namespace Bellanor {
    public class LayoutRoulette : ViewLayout {
        public ViewRoulette ViewRoulette;
        public ViewTopPanel ViewTopPanel;
        public ViewTutorial Tutorials;
        public ViewNavigation Navigation;

    }
}
