/*
 * Tells the user a discipline is missing and reports Confirm or Cancel to the callback given to
 * Init. Init fills the body text and stores the callback. Confirm reports Confirm, exit reports
 * Cancel, and both then remove the popup. If the popup is destroyed before either button ran, a
 * set callback still receives Cancel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class MissingDisciplinePopupControl : Control
    {
        public enum DialogResult
        {
            Confirm,
            Cancel
        }

        public ButtonController exitButton;
        public ButtonController confirmButton;

        public TMPro.TextMeshProUGUI topText;
        public TMPro.TextMeshProUGUI middleText;

        private Action<DialogResult> callback;
        private bool _hasResultBeenSent;

        protected override void Start()
        {
            base.Start();

            this.topText.text = Game.instance.text.GetText("popup_missing_discipline_title");
            this.confirmButton.text = Game.instance.text.GetText("yes");

            exitButton.onClick.AddListener(OnCancelClick);
            confirmButton.onClick.AddListener(OnConfirmClick);

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            exitButton.onClick.RemoveListener(OnCancelClick);
            confirmButton.onClick.RemoveListener(OnConfirmClick);

            // Close sets _hasResultBeenSent, so a result already given by a button is not followed
            // by an extra Cancel.
            if (!this._hasResultBeenSent && this.callback != null)
            {
                Utils.Fire(this.callback, DialogResult.Cancel);
            }

            this.callback = null;
        }

        /// <summary>
        /// The missingDiscipline key is localized and passed as both format arguments, so the body
        /// template can name it twice. The confirm label's mesh is then rebuilt at once.
        /// </summary>
        public void Init(string missingDiscipline, Action<DialogResult> callback)
        {
            this.middleText.text = string.Format(Game.instance.text.GetText("popup_missing_discipline"), Game.instance.text.GetText(missingDiscipline), Game.instance.text.GetText(missingDiscipline));
            this.confirmButton.buttonText.ForceMeshUpdate();

            this.callback = callback;
        }

        void OnConfirmClick()
        {
            if (this.callback != null)
            {
                Utils.Fire(this.callback, DialogResult.Confirm);
            }

            this.Close();
        }

        void OnCancelClick()
        {
            if (this.callback != null)
            {
                Utils.Fire(this.callback, DialogResult.Cancel);
            }
            
            this.Close();
        }

        /// <summary>
        /// The flag is set before the popup is removed, which keeps OnDestroy from reporting a
        /// second result.
        /// </summary>
        private void Close()
        {
            this._hasResultBeenSent = true;
            WindowManager.instance.RemovePopupWindow();
        }
    }
}
