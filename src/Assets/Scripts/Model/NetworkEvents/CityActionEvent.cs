/*
 * Turns a city action result code from the server into an error message in the info panel. The msg
 * field is compared against the static code strings, and each error code maps to its own localized
 * text key. Codes that match none of the branches, CITY_INVITE_SUCCESS among them, push no
 * message. The three city error codes also reset the user's city name to null when it is exactly
 * one space.
 */
namespace Bellanor
{
    [NetworkEventMetaData]
    public class CityActionEvent: NetworkEvent
    {
        public static string CITY_ERROR_FULL = "city_full";
        public static string CITY_ERROR_NO_LONGER_EXISTS = "city_no_longer_exists";
        public static string CITY_ERROR_UNKNOWN = "city_unknown_error";
        public static string CITY_INVITE_SUCCESS = "city_invite_success";
        public static string CITY_INVITE_INVALID_USER = "city_invite_invalid_user";
        public static string CITY_INVITE_OWN_MEMBER = "city_invite_own_member";
        public static string CITY_INVITE_INVALID_OR_EXPIRED = "city_invite_invalid_or_expired";
    
        [NetworkEventAttribute(Alias="msg")]
        public string msg;

        public CityActionEvent()
        {
        }

        public override NetworkEventExecuteResult Execute()
        {

            // String == compares by value, so the server text must match a code exactly, including
            // case.
            if(this.msg == CITY_ERROR_FULL)
            {
                // Only a name of exactly one space is reset to null; any other name is left as it
                // is.
                if(Game.instance.user.City.name == " ")
                    Game.instance.user.City.name.Set(null);
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_join_full", true, true, false), InfoPanel.MessageType.Error);
            }
            else if(this.msg == CITY_ERROR_NO_LONGER_EXISTS)
            {
                if(Game.instance.user.City.name == " ")
                    Game.instance.user.City.name.Set(null);
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_no_longer_exists", true, true, false), InfoPanel.MessageType.Error);
            }
            else if(this.msg == CITY_ERROR_UNKNOWN)
            {
                if(Game.instance.user.City.name == " ")
                    Game.instance.user.City.name.Set(null);
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_unknown", true, true, false), InfoPanel.MessageType.Error);
            }
            else if (this.msg == CITY_INVITE_INVALID_USER)
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_invite_invalid", true, true, false), InfoPanel.MessageType.Error);
            }
            else if (this.msg == CITY_INVITE_OWN_MEMBER)
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_invite_already_in_city", true, true, false), InfoPanel.MessageType.Error);
            }
            else if (this.msg == CITY_INVITE_INVALID_OR_EXPIRED)
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("error_city_invite_invalid_or_expired", true, true, false), InfoPanel.MessageType.Error);
            }
            // Every code, matched or not, finishes with the base implementation's result.
            return base.Execute();
        }
    }
}
