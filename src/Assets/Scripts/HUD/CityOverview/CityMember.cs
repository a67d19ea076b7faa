/*
 * Network-mapped record of one city member's profile and stats. The current* properties return the
 * signed-in user's values when this member is that player, and the fields received from the
 * network otherwise.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace Bellanor{
	[NetworkObjectMetaData()]
	public class CityMember : NetworkObject, IComparable{
		[NetworkObjectAttributeAlias("name")]
		public string name;
		[NetworkObjectAttributeAlias("playername")]
		public string playername;
		[NetworkObjectAttributeAlias("id")]
		public string id;
		[NetworkObjectAttributeAlias("signin")]
		public string signin;
		[NetworkObjectAttributeAlias("signout")]
		public string signout;
		[NetworkObjectAttributeAlias("level")]
		public long level;
		[NetworkObjectAttributeAlias("xp")]
		public long xp;
		[NetworkObjectAttributeAlias("vote")]
		public string vote;
		[NetworkObjectAttributeAlias("shopkeeper")]
		public Shopkeeper shopkeeper;
		[NetworkObjectAttributeAlias("achStats")]
		public AchievementStats achievementStats;
		[NetworkObjectAttributeAlias("pvpElo")]
		public long pvpElo;
		
        /// <summary>
        /// Tri-state cache: -1 not yet checked, 0 this member is the signed-in user, 1 someone
        /// else.
        /// </summary>
        int _isUser = -1;
        public bool isUser
        {
            get
            {
                // Checked once, on first access; a later change to id or to the signed-in user is
                // not picked up.
                if (this._isUser == -1)
                {
                    this._isUser = Game.instance.user.Id == this.id ? 0 : 1;
                }
                return this._isUser == 0;
            }
        }
        public long currentLevel
        {
            get
            {
                // For the signed-in player the level comes from Game.instance.user rather than the
                // stored field; the next three properties follow the same rule.
                return isUser ? Game.instance.user.Level : level;
            }
        }
        public long currentXp{
            get{
                return isUser ? Game.instance.user.Xp : xp;
            }
        }
        public Shopkeeper currentShopkeeper
        {
            get
            {
                return isUser ? Game.instance.user.Shopkeeper : shopkeeper;
            }
        }
        public AchievementStats currentAchievementStats
        {
            get
            {
                return isUser ? Game.instance.user.AchievementStats : achievementStats;
            }
        }
		
		#region IComparable Implementation
		/// <summary>
		/// obj must be a dictionary with an "id" entry; anything else leaves dict null and the
		/// lookup throws.
		/// </summary>
		public int CompareTo (object obj){
            Dictionary<string, object> dict = obj as Dictionary<string, object>;
            return this.id.CompareTo(dict["id"]);
		}
		#endregion

		public CityMember (){}
	}
}
