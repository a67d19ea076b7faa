// Replacement for HSMiniJSON.Json (the MiniJSON copy shipped inside the Helpshift plugin): same behaviour as MiniJSON.Json.
namespace HSMiniJSON
{
    public static class Json
    {
        public static object Deserialize(string json)
        {
            return MiniJSON.Json.Deserialize(json);
        }

        public static string Serialize(object obj)
        {
            return MiniJSON.Json.Serialize(obj);
        }
    }
}
