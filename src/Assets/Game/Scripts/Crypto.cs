namespace Crypto
{
    // The frame transform that every message to and from the game's server passes through.
    // Its algorithm is not in the first commit; frames go as plain JSON text.
    public static class Crypto
    {
        public static string EncryptText(string text)
        {
            return text;
        }

        public static string DecryptText(string text)
        {
            return text;
        }
    }
}
