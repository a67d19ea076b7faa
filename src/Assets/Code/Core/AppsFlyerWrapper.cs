/*
 * Turns each attribution event into one line in the Game log category. Every public tracker passes
 * its own method name and one text value to Track, and the Checkout and Purchase trackers first
 * join their two values with one space.
 */
namespace Bellanor
{
    // The game's wrapper over the AppsFlyer attribution SDK, which is not part of this build:
    // each call only goes to the game's own log.
    public static class AppsFlyerWrapper
    {
        /// <summary>
        /// The output has the form "AppsFlyer.&lt;name&gt;: &lt;value&gt;". The name is always the
        /// calling tracker's method name, written as a literal.
        /// </summary>
        static void Track(string name, string value)
        {
            Logger.Log(LogCategory.Game, "AppsFlyer.{0}: {1}", name, value);
        }

        public static void TrackSignIn(string userId)
        {
            Track("TrackSignIn", userId);
        }

        public static void TrackLevelUp(long level)
        {
            // The level goes as its decimal text, so 12 becomes "12".
            Track("TrackLevelUp", level.ToString());
        }

        public static void TrackAchievement(string uid)
        {
            Track("TrackAchievement", uid);
        }

        public static void TrackTutorialComplete(string name)
        {
            Track("TrackTutorialComplete", name);
        }

        public static void TrackCityCreate(string cityName)
        {
            Track("TrackCityCreate", cityName);
        }

        public static void TrackCityJoin(string cityName)
        {
            Track("TrackCityJoin", cityName);
        }

        public static void TrackCheckout(string id, string cost)
        {
            // The id and cost become one value: id "pack" with cost "4.99" is logged as "pack
            // 4.99".
            Track("TrackCheckout", id + " " + cost);
        }

        public static void TrackPurchase(string id, string cost)
        {
            Track("TrackPurchase", id + " " + cost);
        }
    }
}
