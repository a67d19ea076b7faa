namespace Bellanor
{
    // The game's GDPR consent helper. This build (China storefronts) has no consent dialog of its own:
    // the platform's login agreement stands for it, so the policy counts as accepted.
    public static class GDPRUtil
    {
        public static bool isGDPR_PolicyAccepted
        {
            get { return true; }
        }
    }
}
