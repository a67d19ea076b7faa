/*
 * Shows one city member's public stats in a list row, with buttons to kick, visit, vote for or
 * invite that member. Setting data moves change subscriptions from the previous member to the new
 * one, and every change (member, member stats or city roster) ends in UpdateUI. OnUpdateUI decides
 * which buttons appear from the local user's relation to the member: mayor, self, world member or
 * pass-by. The button handlers send server commands. A shared ServerCommand carries visit, vote
 * and kick, while the invite goes through Game.instance.ServerSend after a popup confirmation.
 */
using System;
using System.Linq;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;

namespace Bellanor
{
    public class DetailShopkeeperCityMemberControl : ObjectControl
    {
        public TextMeshProUGUI playerStats;
        public ButtonController kickButton;
        public ButtonToggleController voteButton;
        public ButtonController visitButton;
        public ButtonController inviteButton;
        public TextMeshProUGUI lastActiveTitle;
        public TextMeshProUGUI lastActive;
        public TextMeshProUGUI networthTitle;
        public TextMeshProUGUI networth;
        public TextMeshProUGUI cityInvestmentTitle;
        public TextMeshProUGUI cityInvestment;
        public TextMeshProUGUI blueprintTitle;
        public TextMeshProUGUI blueprint;
        public TextMeshProUGUI itemSoldTitle;
        public TextMeshProUGUI itemSold;
        public TextMeshProUGUI itemCraftedTitle;
        public TextMeshProUGUI itemCrafted;
        public TextMeshProUGUI appealScoreTitle;
        public TextMeshProUGUI appealScore;
        public TextMeshProUGUI voteTitle;
        public TextMeshProUGUI vote;
        public ConfirmSmallControl confirmPrefab;

        /// <summary>
        /// Shared by visit, vote and kick. OnVote relies on its response event to re-enable the
        /// vote button.
        /// </summary>
        ServerCommand _command = new ServerCommand();

        /// <summary>
        /// When true, the row hides the kick and vote buttons and shows "?" for votes, the same as
        /// for a world member.
        /// </summary>
        public bool isPassBy { get; set; }

        public override object data
        {
            get { return base.data; }
            // Unsubscribing from the old member before assigning, and subscribing after, keeps at
            // most one member's events tied to this row. A null or non-CityMember value leaves the
            // row with no member subscriptions.
            set
            {
                if (cityMember != null)
                {
                    cityMember.callbackContext.onChanges -= OnCityMemberChange;
                    cityMember.achievementStats.callbackContext.onChanges -= OnCityMemberChange;
                }

                base.data = value;

                if (cityMember != null)
                {
                    cityMember.callbackContext.onChanges += OnCityMemberChange;
                    cityMember.achievementStats.callbackContext.onChanges += OnCityMemberChange;
                }
            }
        }

        CityMember cityMember { get { return data as CityMember; } }

        protected override void Start()
        {
            base.Start();
            kickButton.onClick.AddListener(OnKick);
            visitButton.onClick.AddListener(OnVisit);
            voteButton.onClick.AddListener(OnVote);
            inviteButton.onClick.AddListener(OnInvite);
            // The city roster affects the kick, vote and invite state, so roster changes also
            // refresh the row.
            Game.instance.user.City.members.onChange += OnCityMemberChange;
            playerStats.text = Game.instance.text.GetText("shopkeeper_player_stat");
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            kickButton.onClick.RemoveListener(OnKick);
            visitButton.onClick.RemoveListener(OnVisit);
            voteButton.onClick.RemoveListener(OnVote);
            inviteButton.onClick.RemoveListener(OnInvite);
            Game.instance.user.City.members.onChange -= OnCityMemberChange;
            // Assigning null goes through the setter, which removes the member-change handlers.
            data = null;
        }

        /// <summary>
        /// Two overloads with the same name let one method serve both the CallbackArgs and
        /// CallbackArg event signatures.
        /// </summary>
        void OnCityMemberChange(object sender, CallbackArgs e)
        {
            UpdateUI();
        }

        void OnCityMemberChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }

        protected override void OnUpdateUI()
        {
            if (cityMember != null)
            {
                var mayorId = Game.instance.user.City.mayorId;
                var isWorldMember = cityMember is WorldMember;
                // Kicking needs all four conditions: the local user is the mayor, the row is not
                // the mayor's own, the member is not a world member, and the row is not pass-by.
                kickButton.gameObject.SetActive(Game.instance.user.Id == mayorId && cityMember.id != Game.instance.user.Id && !isWorldMember && !isPassBy);
                visitButton.gameObject.SetActive(cityMember.id != Game.instance.user.Id);
                voteButton.gameObject.SetActive(!isWorldMember && !isPassBy);
                // The toggle shows on when the user's current vote points at this member.
                voteButton.isToggled = (string)Game.instance.user.vote == cityMember.id;
                kickButton.text = Game.instance.text.GetText("kick");
                voteButton.text = Game.instance.text.GetText("vote");
                visitButton.text = Game.instance.text.GetText("visit");
                inviteButton.text = Game.instance.text.GetText("invite");
                // The invite button shows only when no roster entry has this member's lowercased
                // playername. An empty or null name is compared as an empty string.
                inviteButton.gameObject.SetActive(Game.instance.user.City.members.Count(x => x.playername == (!String.IsNullOrEmpty(cityMember.playername) ? cityMember.playername.ToLower() : String.Empty)) == 0);
                // A member already recorded in invitedPlayers keeps a visible but disabled button,
                // so the same player cannot be invited twice from here.
                inviteButton.interactable = inviteButton.gameObject.activeInHierarchy && !Game.instance.chat.invitedPlayers.ContainsKey(cityMember.id);
                lastActiveTitle.text = Game.instance.text.GetText("last_active_title");
                networthTitle.text = Game.instance.text.GetText("networth_title");
                cityInvestmentTitle.text = Game.instance.text.GetText("city_investments_title");
                blueprintTitle.text = Game.instance.text.GetText("blueprints_title");
                itemSoldTitle.text = Game.instance.text.GetText("items_sold_title");
                itemCraftedTitle.text = Game.instance.text.GetText("items_crafted_title");
                appealScoreTitle.text = Game.instance.text.GetText("appeal_score_title");
                voteTitle.text = Game.instance.text.GetText("vote_title");

                var signInTime = Convert.ToDateTime(cityMember.signin).ToLocalTime();
                var signOutTime = Convert.ToDateTime(cityMember.signout).ToLocalTime();
                // A sign-in later than the last sign-out means the member is still online.
                // Otherwise the row shows the time elapsed since sign-out.
                if (signInTime > signOutTime)
                {
                    lastActive.text = Game.instance.text.GetText("online");
                }
                else
                {
                    lastActive.text = String.Format(Game.instance.text.GetText("timespan_ago"), Utils.FormatTimeSpan(DateTime.Now - signOutTime, true));
                }
                networth.text = Utils.abreviateNumber(cityMember.currentAchievementStats.nw);
                cityInvestment.text = Utils.abreviateNumber(cityMember.currentAchievementStats.investor);
                // The blueprint figure is the sum of the seven category counters.
                blueprint.text = Utils.FormatNumber(cityMember.currentAchievementStats.blades + cityMember.currentAchievementStats.sticks + cityMember.currentAchievementStats.range + cityMember.currentAchievementStats.tank + cityMember.currentAchievementStats.spell + cityMember.currentAchievementStats.rogue + cityMember.currentAchievementStats.royals, ',');
                itemSold.text = Utils.abreviateNumber(cityMember.currentAchievementStats.trader);
                itemCrafted.text = Utils.abreviateNumber(cityMember.currentAchievementStats.factory);
                appealScore.text = Utils.abreviateNumber(cityMember.currentAchievementStats.appealScore);
                // Vote counts are not shown for world or pass-by members.
                vote.text = isWorldMember || isPassBy ? "?" : Utils.FormatNumber(Game.instance.user.City.VoteCount(cityMember.id), ',');
            }
        }

        void OnVisit()
        {
            // Visiting oneself does nothing. Otherwise the detail and neighbours views are closed
            // first, so the visit does not open beneath them.
            if (Game.instance.user.Id != cityMember.id)
            {
                var detailView = Game.instance.views.GetView<ViewDetail>();
                if (detailView != null)
                    detailView.ViewClose();
                var friendView = Game.instance.views.GetView<ViewNeighbours>();
                if (friendView != null)
                    friendView.ViewClose();
                _command.Send("command", "VisitUser", "playername", cityMember.playername);
            }
        }

        void OnVote()
        {
            // The button stays disabled until the server answers, and OnVoted then unsubscribes
            // itself. This blocks repeat clicks while a vote is pending.
            _command.onServerResponseEvent += OnVoted;
            voteButton.interactable = false;
            // An untoggled button casts a vote for this member. A toggled one sends the user's own
            // id, which moves the vote off this member.
            if (!voteButton.isToggled)
                _command.Send("command", "VoteForMayor", "memberId", cityMember.id);
            else
                _command.Send("command", "VoteForMayor", "memberId", Game.instance.user.Id);
        }

        void OnVoted()
        {
            _command.onServerResponseEvent -= OnVoted;
            voteButton.interactable = true;
        }

        void OnKick()
        {
            PopupUtils.ConfirmPopupShow(
                Game.instance.text.GetText("kick_player_confirmation_title"),
                string.Format(Game.instance.text.GetText("kick_player_confirmation"), cityMember.name),
                Game.instance.text.GetText("yes"),
                string.Empty,
                () =>
                {
                    // The kick is sent only after the user confirms. The detail view is then
                    // closed.
                    _command.Send("command", "KickCityMember", "memberId", cityMember.id, "memberName", cityMember.name);
                    var detailView = Game.instance.views.GetView<ViewDetail>();
                    if (detailView != null)
                        detailView.ViewClose();
                }, null);
        }

        void OnInvite()
        {
            var confirmation = Clone<ConfirmSmallControl>(confirmPrefab, false);
            // On Yes, the button is disabled at once and the member's id is recorded in
            // invitedPlayers, so OnUpdateUI keeps the button disabled.
            confirmation.callback += (result) =>
            {
                if (result == ConfirmSmallControl.DialogResult.Yes)
                {
                    inviteButton.interactable = false;
                    Game.instance.ServerSend("command", "InviteCityMember", "memberName", cityMember.playername.ToLower());
                    Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("info_invite_sent"), InfoPanel.MessageType.Info);
                    Game.instance.chat.invitedPlayers.Add(cityMember.id, 0);
                }

                // The popup is removed whatever the answer.
                WindowManager.instance.RemovePopupWindow();
            };
            confirmation.topTitle.text = Game.instance.text.GetText("chat_confirm_invite");
            WindowManager.instance.SetPopupWindow(confirmation);
        }
    }
}
