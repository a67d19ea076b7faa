/*
 * Shows a localized prompt to invite friends through Facebook, with two reward descriptions.
 * Invite swaps this popup for a friend search popup cloned from a prefab; decline and exit just
 * remove it.
 */
using UnityEngine;

namespace Bellanor
{
    public class FacebookTutorialPopupControl : Control
    {
        public TMPro.TextMeshProUGUI title;

        public TMPro.TextMeshProUGUI topText;

        public TMPro.TextMeshProUGUI bottomText;

        public TMPro.TextMeshProUGUI firstRewardDesc;

        public TMPro.TextMeshProUGUI secondRewardDesc;

        public ButtonController inviteButton;

        public ButtonController declineButton;

        public ButtonController exitButton;

        public CityFacebookSearchControl cityFacebookSearchPrefab;

        protected override void Start()
        {
            base.Start();

            this.title.text = Game.instance.text.GetText("facebook_invite_title");
            this.topText.text = Game.instance.text.GetText("social_recruit_a_friend2");
            this.bottomText.text = Game.instance.text.GetText("facebook_invite_description");
            this.firstRewardDesc.text = Game.instance.text.GetText("social_reward_1_desc");
            this.secondRewardDesc.text = Game.instance.text.GetText("social_reward_2_desc");
            this.inviteButton.text = Game.instance.text.GetText("invite");
            this.declineButton.text = Game.instance.text.GetText("not_now");

            this.inviteButton.onClick.AddListener(this.OnInvite);
            this.declineButton.onClick.AddListener(this.OnExit);
            this.exitButton.onClick.AddListener(this.OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            this.inviteButton.onClick.RemoveListener(this.OnInvite);
            this.declineButton.onClick.RemoveListener(this.OnExit);
            this.exitButton.onClick.RemoveListener(this.OnExit);

            // The flag is cleared on destroy, so it is reset however the popup goes away: invite,
            // decline or exit.
            Game.instance.user.ForceShowFacebookInvitationRewards = false;
        }

        private void OnInvite()
        {
            // The search popup is cloned and handed to the window manager only after this popup
            // has been removed.
            WindowManager.instance.RemovePopupWindow(this);
            
            CityFacebookSearchControl popup = Clone(this.cityFacebookSearchPrefab);
            WindowManager.instance.SetPopupWindow(popup);
        }

        private void OnExit()
        {
            WindowManager.instance.RemovePopupWindow(this);
        }
    }
}
