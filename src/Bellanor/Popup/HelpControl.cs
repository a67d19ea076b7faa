/*
 * Help center dialog whose FAQ, ask and rate buttons forward to Help.instance. ShowDialog is the
 * entry point: it clones the prefab, stores the close callback and registers the clone as a popup.
 * Close and exit go through CloseDialog. The stored callback runs from OnDestroy, so the caller
 * learns the dialog ended however it was removed.
 */
using System;
using UnityEngine;

namespace Bellanor
{
    public class HelpControl : Control
    {
        private Action<HelpControl> _onClose;

        public TMPro.TextMeshProUGUI titleText;
        public ButtonController faqButton;
        public ButtonController askButton;
        public ButtonController rateButton;
        public ButtonController closeButton;
        public ButtonController exitButton;
        
        /// <summary>
        /// The callback is stored before SetPopupWindow, so it is in place before the popup can be
        /// shown or destroyed.
        /// </summary>
        public static HelpControl ShowDialog(HelpControl prefab, System.Action<HelpControl> closeCallback)
        {
            HelpControl popup = Clone(prefab);

            popup._onClose = closeCallback;
            WindowManager.instance.SetPopupWindow(popup);

            return popup;
        }

        public void CloseDialog()
        {
            WindowManager.instance.RemovePopupWindow(this);
        }
        
        protected override void Start()
        {
            base.Start();

            this.titleText.text = Game.instance.text.GetText("settings_help_center");
            this.faqButton.text = Game.instance.text.GetText("help_center_faq");
            this.askButton.text = Game.instance.text.GetText("help_center_ask");
            this.rateButton.text = Game.instance.text.GetText("help_center_rate");
            this.closeButton.text = Game.instance.text.GetText("close");

            this.faqButton.onClick.AddListener(this.OnFaq);
            this.askButton.onClick.AddListener(this.OnAsk);
            this.rateButton.onClick.AddListener(this.OnRate);
            this.closeButton.onClick.AddListener(this.OnClose);
            this.exitButton.onClick.AddListener(this.OnClose);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        protected override void OnDestroy()
        {
            // The close callback runs first, while the listeners are still attached. The listeners
            // are removed next, and the base teardown runs last.
            this._onClose(this);

            this.faqButton.onClick.RemoveListener(this.OnFaq);
            this.askButton.onClick.RemoveListener(this.OnAsk);
            this.rateButton.onClick.RemoveListener(this.OnRate);
            this.closeButton.onClick.RemoveListener(this.OnClose);
            this.exitButton.onClick.RemoveListener(this.OnClose);

            base.OnDestroy();
        }

        private void OnFaq()
        {
            // FAQs are opened in the game's current language.
            Help.instance.onShowFAQsClick(Game.instance.currentLanguage);
        }

        private void OnAsk()
        {
            Help.instance.onShowConversationClick();
        }

        private void OnRate()
        {
            Help.instance.onShowReviewReminderClick();
            // Rating opens the review reminder and closes this dialog; FAQ and ask leave it open.
            this.CloseDialog();
        }

        private void OnClose()
        {
            this.CloseDialog();
        }
    }
}
