/*
 * Renders one city member row (name, mayor badge, rank-styled level text and a rank icon) and, on
 * tap, asks the server for that member's user info, then opens a detail view with the reply. Both
 * private accessors read from data, which must hold an Info. Tapping subscribes to
 * GetUserInfoEvent before sending the request, and the reply handler unsubscribes itself on
 * arrival.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
	/// <summary>
	/// Control for each city member widget in the list.
	/// </summary>
	public class CityFinderMemberControl : SelectableObjectControl
	{
		/// <summary>
		/// Payload held in data; because the accessors use "as" and then dereference, data of any
		/// other type makes them throw NullReferenceException.
		/// </summary>
		public class Info
		{
            public CityMember member;
			public bool isMayor;
			public Info(CityMember member, bool isMayor)
			{
                this.member = member;
				this.isMayor = isMayor;
			}
		}
		public TextMeshProUGUI memberName;
        public TextMeshProUGUI memberLevel;
		public ImageLoader levelIcon;
		public Image mayorImage;
		public ButtonController selectButton;

        private CityMember member
        {
            get
            {
                return (data as Info).member;
            }
        }

		private bool isMayor
		{
			get
			{
				return (data as Info).isMayor;
			}
		}

		protected override void Start()
		{
			base.Start();
			// Added in Start and removed in OnDestroy, so the button never calls back into a
			// destroyed control.
			selectButton.onClick.AddListener (OnSelectButton);
		}

		protected override void OnDestroy()
		{
			selectButton.onClick.RemoveListener (OnSelectButton);
			base.OnDestroy();
		}

		protected override void OnUpdateUI()
		{
            memberName.text = member.name;
			mayorImage.gameObject.SetActive(isMayor);

			// Without achievementStats the rank falls back to pvpNoIconRanking, which fails the
			// strict greater-than test below and so always gets the normal style.
			long level = member.achievementStats != null ?
            member.achievementStats.pvpSeasonRank.value :
				Game.instance.data.Constants.pvpNoIconRanking;
			// The epic style applies only when pvpNoIconRanking < rank <= pvpEpicRanking; with
			// bounds of 0 and 10, rank 5 is epic while 0 and 11 are normal. The number shown is
			// member.level, not the rank.
			memberLevel.text = string.Format ("{0}{1}",
                level > Game.instance.data.Constants.pvpNoIconRanking && 
				level <= Game.instance.data.Constants.pvpEpicRanking ? 
				                          StylesUtils.MATERIAL_LEVEL_EPIC : StylesUtils.MATERIAL_LEVEL_NORMAL,
                member.level);
			levelIcon.LoadAsync(Game.instance.data.GetLevelIconName(level));
		}

		private void OnSelectButton()
		{
            // Subscribing before sending means the handler is already in place when the reply
            // arrives.
            Game.instance.serverEventDispatcher.AddListener<GetUserInfoEvent>(OnUserInfoEvent);
            Game.instance.ServerSend("command", "GetUserInfo", "playername", member.playername);
        }

        private void OnUserInfoEvent(object sender, NetworkEventDispatcher.EventArgs e)
        {
            // Removes itself on the first reply, so each request is handled once.
            Game.instance.serverEventDispatcher.RemoveListener<GetUserInfoEvent>(OnUserInfoEvent);
            GetUserInfoEvent evt = e.evt as GetUserInfoEvent;

            // An empty or null id opens no view.
            if (!string.IsNullOrEmpty(evt.id))
            {
                // The reply's id and data build a WorldMember, which ViewDetail receives as its
                // shopkeeper.
                WorldMember shopkeeper = new WorldMember { id = evt.id };
                shopkeeper.UpdateFrom(evt.data);
                ViewDetail view = Game.instance.views.ViewCreate<ViewDetail>();
                view.shopkeeper = shopkeeper;
                view.ViewShow();
            }
        }
	}
}
