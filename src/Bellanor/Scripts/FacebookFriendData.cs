/*
 * Holds a friend's id, name and picture URL, plus nameLC, a lowercased copy of the name made once
 * in the constructor; a null name throws there.
 */
namespace Bellanor {
    public class FacebookFriendData {
        public string id;
        public string name;
        public string nameLC;
        public string pictureUrl;


        public FacebookFriendData(string id, string name, string pictureUrl) {
            this.id = id;
            this.name = name;
            this.nameLC = name.ToLower();
            this.pictureUrl = pictureUrl;
        }
    }
}
