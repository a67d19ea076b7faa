/*
 * Draws one ranked row of PVE contributors from an Info bundle: the rank number, the loot icon,
 * the member's name with a material marking the local player, and the items that member gathered.
 * Drawing is skipped while data is null.
 */
using Spine.Unity;
using UnityEngine;
using TMPro;

namespace Bellanor {
    public class PveParticipantControl : SelectableObjectControl {
		public TextMeshProUGUI indexText;
		public TextMeshProControl pveMemberName;
        public TextMeshProUGUI pveMemberItems;
        public ImageLoader pveLootImage;

        /// <summary>
        /// Carries the PVE record, the matching city member, the shared PveInfo and the one-based
        /// rank that the list passes for each row.
        /// </summary>
        public class Info {
            public CityPveMember pveMember;
            public CityMember cityMember;
            public PveInfo pInfo;
            public int index;
			public Info(CityPveMember pveMember, CityMember cityMember, PveInfo pInfo, int index) {
                this.pveMember = pveMember;
                this.cityMember = cityMember;
                this.pInfo = pInfo;
				this.index = index;
            }
        }


        /// <summary>
        /// These accessors return null, or 0 for index, while no data is set.
        /// </summary>
        CityPveMember pveMember { get { return data != null ? (data as Info).pveMember : null; } }
        CityMember cityMember { get { return data != null ? (data as Info).cityMember : null; } }
        PveInfo pInfo { get { return data != null ? (data as Info).pInfo : null; } }
		int index { get { return data != null ? (data as Info).index : 0; } }
        protected override void OnUpdateUI() {
            if(data != null) {
				indexText.text = string.Format("{0}.", Utils.FormatNumber(index));
                pveLootImage.LoadAsync("icon_" + pInfo.pveData.loot);
				pveMemberName.text = cityMember.name;
				if(cityMember.playername == Game.instance.user.PlayerName.value) {
					pveMemberName.SetMaterial("player");
				} else {
					pveMemberName.SetMaterial("user");
				}
				pveMemberItems.text = Utils.FormatNumber((long)pveMember.itemsGathered);
            }
        }        
        
    }
}
