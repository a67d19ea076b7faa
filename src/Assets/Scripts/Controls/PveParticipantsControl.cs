/*
 * Rebuilds a list of the city's PVE contributors, ordered by items gathered from highest to
 * lowest, on every UI update and whenever the control is enabled with data set. Contributors with
 * no matching city member are skipped, and each row receives its rank.
 */
using System.Linq;
using UnityEngine;

namespace Bellanor {
    public class PveParticipantsControl : ObjectControl {
        public ListView listView;

        PveInfo pInfo {
            get { return data as PveInfo; }
        }

        protected override void OnEnable() {
            base.OnEnable();
            if(data != null) {
                UpdateUI();
            }
        }

        protected override void OnUpdateUI() {
            if(data != null) {
                listView.DeleteAll();

				// The index advances only when a row is added, so ranks stay consecutive from 1
				// even when unmatched members are skipped.
				int index = 1;
                foreach(CityPveMember cpm in Game.instance.user.City.pveMembers.OrderByDescending(x => x.itemsGathered.value)) {
                    CityMember cityMember = (from member in Game.instance.user.City.members where member.id == cpm.id select member).SingleOrDefault();
                    if(cityMember != null) {
						listView.AddItem(new PveParticipantControl.Info(cpm, cityMember, pInfo, index));
						index++;
					}
                }
            }
        }
    }

}
