/*
 * Holds the PvP, PvP HUD, top panel, navigation and tutorial views of one layout.
 */
namespace Bellanor
{
    public class LayoutPvP : ViewLayout 
    {
        public ViewPvP PvP;
        public ViewPvPHud PvPHud;
        public ViewTopPanel Inventory;
        public ViewNavigation Navigation;
        public ViewTutorial Tutorials;
    }
}
