namespace Bellanor
{
    // The game's wrapper over its analytics service. This build sends nothing outward:
    // each call only goes to the game's own log.
    public static class Analytics
    {
        public static void LogEvent(string name)
        {
            Logger.Log(LogCategory.Game, "Analytics.LogEvent: {0}", name);
        }

        public static void LogEventServer(string name, long value)
        {
            Logger.Log(LogCategory.Game, "Analytics.LogEventServer: {0} {1}", name, value);
        }

        public static void LogAssert(string message)
        {
            Logger.Log(LogCategory.Game, "Analytics.LogAssert: {0}", message);
        }

        public static void LogSignIn(string userId, string secretKey)
        {
            Logger.Log(LogCategory.Game, "Analytics.LogSignIn: {0}", userId);
        }

        public static void EndLoading()
        {
            Logger.Log(LogCategory.Game, "Analytics.EndLoading");
        }
    }
}
