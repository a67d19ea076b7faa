// Stand-in for the game's native plugin (Bellanor.BellanorNative, the iOS/Android bridge).
// Plain desktop answers: not an Amazon or Steam build, no image sharing, no Android permission
// granted, no watch connected; the calls that would reach the platform do nothing.
namespace Bellanor
{
    public static class BellanorNative
    {
        public static bool isAmazon
        {
            get { return false; }
        }

        public static bool isSteam
        {
            get { return false; }
        }

        public static bool SupportShareImage
        {
            get { return false; }
        }

        public static bool initialized { get; private set; }

        public static void Init()
        {
            initialized = true;
        }

        public static void ShareImage(string path, string text)
        {
        }

        public static bool CheckAndroidPermission(string permission)
        {
            return false;
        }

        public static void RequestAndroidPermission(string permission)
        {
        }

        public static bool WatchConnected()
        {
            return false;
        }

        public static void LinkWatchId(string watchId, string serverAddress)
        {
        }
    }
}
