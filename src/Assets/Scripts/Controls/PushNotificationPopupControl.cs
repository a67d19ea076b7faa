/*
 * A popup dialog that shows the title, description and confirm label given to Init, and reports
 * which of its two buttons was pressed. Start hooks both buttons and plays the menu-open sound,
 * and OnDestroy removes those listeners. Either click passes Confirm or Cancel to the stored
 * callback, if one was set, and then asks WindowManager to remove the popup window.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
	public class PushNotificationPopupControl : Control
	{
        public enum DialogResult
        {
            Confirm,
            Cancel,
        }
        
        //prefabs
        public TextMeshProUGUI topTitle;
        public TextMeshProUGUI description;
        
        public ButtonController confirmButton;
        public ButtonController exitButton;
                
        /// <summary>
        /// Set by Init; if it stays null, a click only closes the popup without reporting a result.
        /// </summary>
        System.Action<DialogResult> callback;
        
        protected override void Start()
        {
            base.Start();

            confirmButton.onClick.AddListener(OnConfirmClick);
            exitButton.onClick.AddListener(OnExitClick);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            confirmButton.onClick.RemoveListener(OnConfirmClick);
            exitButton.onClick.RemoveListener(OnExitClick);
        }

        public void Init(string topTitle, string description, string confirmText, System.Action<DialogResult> callback)
        {
            this.topTitle.text = topTitle;
            this.description.text = description;
            confirmButton.text = confirmText;

            this.callback = callback;
        }

        void OnConfirmClick()
        {
            if(callback != null)
            {
                Utils.Fire(callback, DialogResult.Confirm);
            }
            // The callback fires before the popup removal is requested.
            Close();
        }

        void OnExitClick()
        {
            if(callback != null)
            {
                Utils.Fire(callback, DialogResult.Cancel);
            }
            Close();
        }

        void Close()
        {
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
