/*
 * Shows a live-ops announcement whose title, body, icon and date range come from an Info object
 * set as the control's data. OnUpdateUI builds the text keys and the icon name from
 * Info.cookieName. Every close button removes the popup, and the HUD counters raised in Start are
 * lowered in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class LiveopsPopupControl : ObjectControl
    {
        public class Info
        {
            public string cookieName;
            public DateTime begin;
            public DateTime end;
        }

        /// <summary>
        /// Uses an as cast, so it is null when data holds something other than an Info.
        /// </summary>
        private Info info
        {
            get
            {
                return this.data as Info;
            }
        }

        public Button[] closeButtons;

        public TMPro.TextMeshProUGUI title;
        public TMPro.TextMeshProUGUI text;
        public TMPro.TextMeshProUGUI dateText;
        public ImageLoader icon;

        protected override void Start()
        {
            base.Start();
            
            for (int i = 0; i < this.closeButtons.Length; i++)
            {
                this.closeButtons[i].onClick.AddListener(this.OnAccept);
            }

            // Incremented here and decremented in OnDestroy; the pairs must stay balanced.
            ++Game.instance.playerHud.shortMenu;
            ++Game.instance.playerHud.showGemsMode;
            ++Game.instance.playerHud.showGoldMode;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            for (int i = 0; i < this.closeButtons.Length; i++)
            {
                this.closeButtons[i].onClick.RemoveListener(this.OnAccept);
            }

            --Game.instance.playerHud.shortMenu;
            --Game.instance.playerHud.showGemsMode;
            --Game.instance.playerHud.showGoldMode;
        }

        protected override void OnUpdateUI()
        {
            // For a cookieName of x, the keys are x_title and x_text and the icon is
            // icon_liveops_x.
            this.title.text = Game.instance.text.GetText(string.Format("{0}_title", this.info.cookieName));
            this.text.text = Game.instance.text.GetText(string.Format("{0}_text", this.info.cookieName));
            this.icon.LoadAsync(string.Format("icon_liveops_{0}", this.info.cookieName));
            // Both dates use ToShortDateString, so their format follows the current culture.
            this.dateText.text = string.Format("{0} - {1}", this.info.begin.ToShortDateString(), this.info.end.ToShortDateString());
        }

        private void OnAccept()
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
