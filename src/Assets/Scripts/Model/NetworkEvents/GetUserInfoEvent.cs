/*
 * Copies another player's details into the matching member of the user's city. Execute finds the
 * member whose id equals _id and updates its achievement stats, shopkeeper, signin and signout.
 * When no member matches, nothing changes.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class GetUserInfoEvent : NetworkEvent
	{
        [NetworkEventAttribute(Alias="_id")]
        public string id;
        
        [NetworkEventAttribute(Alias="signin")]
        public string signin;
        
        [NetworkEventAttribute(Alias="signout")]
        public string signout;
        
        [NetworkEventAttribute(Alias="achStats")]
        public Dictionary<string, object> achievementStats;
        
        [NetworkEventAttribute(Alias="shopkeeper")]
        public Dictionary<string, object> shopkeeper;
        
		public GetUserInfoEvent() : base()
		{
		}

        public override NetworkEventExecuteResult Execute()
		{
            // SingleOrDefault throws if two members share the id and returns null when none does.
            var member = Game.instance.user.City.members.SingleOrDefault(x => x.id == this.id);
            
            if (member != null)
            {
                member.achievementStats.UpdateFrom(this.achievementStats);
                member.shopkeeper.UpdateFrom(this.shopkeeper);
                member.signin = this.signin;
                member.signout = this.signout;
            }
            
			return NetworkEventExecuteResult.Stop;
		}
	}
}
