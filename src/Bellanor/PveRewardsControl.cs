using UnityEngine;
using UnityEngine.UI;

namespace Bellanor {
	using System.Linq;
    // MonoBehaviour class

    public class PveRewardsControl : ObjectControl {
		public ListView listView;
		PveInfo pInfo {
			get {
				return data as PveInfo;
			}
		}
		/// <summary>
		/// The list is rebuilt from scratch on every update.
		/// </summary>
		protected override void OnUpdateUI() {
			if (data != null) {
				listView.DeleteAll ();
				City city = Game.instance.user.City;
				CityPveMember member = city.pveMembers.SingleOrDefault (x => x.id == Game.instance.user.Id);
				// Stays -1 when there is no row to focus.
				int index = -1;
				if (!city.pveEnded) {
					//STANDARD INSTANCE REWARDS
					for (int i = 0; i < pInfo.pveData.rewards.Count; i++) {
						listView.AddItem (new PveRewardControl.Info (pInfo, i));

						// index desicion for scrolling
						// if player has participated in pve
						if (member != null) {
							// if index hasn't been set and the player is on this tier or has gotten passed it
							if (index < 0 && pInfo.IsItemPastCap (i)) {
								// this means the player hasn't claimed rewards for the tier he/she is on, and will focus him/her on the current one
								if (!member.IsRewardClaimed (i)) {
									index = i;
								}
							} else if (index < 0) {
								index = i;
							}
						} else {
							// player hasn't participated, focus on first block
							index = 0;
						}
					}
					// ENDLESS INSTANCE REWARD
					if (pInfo.isLastTier) {
						listView.AddItem (new PveRewardControl.Info (pInfo, -1));
						if (index < 0) {
							index = pInfo.pveLevels.Count;
						}
					}
				} else {
					//PVE CYCLE ENDED, only claimable rewards must be shown
					CityPveMember savedMember = Game.instance.user.City.pveMembers.SingleOrDefault (x => x.id == Game.instance.user.Id);
					if (savedMember != null) {
						// After the cycle ends, only rows up to the member's rewardMax are listed.
						for (int i = 0; i < savedMember.rewardMax; i++) {
							listView.AddItem (new PveRewardControl.Info (pInfo, i));

							// if index hasn't been set and the player is on this tier or has gotten passed it
							if(index < 0 && pInfo.IsItemPastCap(i) && !(member.IsRewardClaimed(i))) {
								index = i;
							}
						}
					}
				}

				if (index >= 0) {
					listView.FocusOnItemIndex (index, true);
				}
			}
		}
	}
}
