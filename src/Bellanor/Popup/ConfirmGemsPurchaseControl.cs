/*
 * Shows a confirm-or-cancel dialog for a gems purchase and reports the choice to the Action given
 * to Init. The prefab sets the mode. If a cancel button is assigned, it is a popup that the window
 * manager removes; if not, it is a plain panel that hides itself. Start wires the buttons for that
 * mode and OnDestroy removes the same listeners.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ConfirmGemsPurchaseControl : Control
    {
        public enum DialogResult
        {
            Confirm,
            Cancel
        }

        public Button exitButton;

        public ButtonController cancelButton;
        public ButtonController confirmButton;

        public TMPro.TextMeshProUGUI confirmText;
        
        private Action<DialogResult> callback;
        private bool _hasResultBeenSent;

        /// <summary>
        /// Popup mode comes from the prefab alone: it is true only when cancelButton was assigned.
        /// Start, OnDestroy and OnConfirmClick all branch on it.
        /// </summary>
        public bool isPopup
        {
            get
            {
                return this.cancelButton != null;
            }
        }

        protected override void Start()
        {
            base.Start();

            confirmButton.text = Game.instance.text.GetText("confirm");

            // In popup mode both cancel and exit report Cancel and remove the popup. In panel mode
            // exit acts as a click catcher that reports Cancel and only deactivates the object.
            if (isPopup)
            {
                confirmText.text = Game.instance.text.GetText("gems_purchase_confirm_title");
                cancelButton.text = Game.instance.text.GetText("cancel");

                cancelButton.onClick.AddListener(OnCancelClick);
                exitButton.onClick.AddListener(OnCancelClick);
            }
            else
            {
                exitButton.onClick.AddListener(OnClickCatcher);
            }

            confirmButton.onClick.AddListener(OnConfirmClick);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (isPopup)
            {
                cancelButton.onClick.RemoveListener(OnCancelClick);
                exitButton.onClick.RemoveListener(OnCancelClick);
            }
            else
            {
                exitButton.onClick.RemoveListener(OnClickCatcher);
            }

            confirmButton.onClick.RemoveListener(OnConfirmClick);

            // Close sets _hasResultBeenSent, so a popup answered through its buttons is not
            // answered twice. Any other destruction with a callback set still reports Cancel.
            if (!_hasResultBeenSent && this.callback != null)
            {
                Utils.Fire(this.callback, DialogResult.Cancel);
            }

            this.callback = null;
        }

        public void Init(Action<DialogResult> callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Answers the dialog from code. Confirm takes the confirm-button path; any other value
        /// goes through OnClickCatcher, which reports Cancel and deactivates the object instead of
        /// removing a popup.
        /// </summary>
        public void ForceCallback(DialogResult result)
        {
            if (result == DialogResult.Confirm)
            {
                OnConfirmClick();
            }
            else
            {
                OnClickCatcher();
            }
        }

        void OnConfirmClick()
        {
            if (this.callback != null)
            {
                Utils.Fire(this.callback, DialogResult.Confirm);
            }

            // After Confirm is reported, a popup removes itself through Close, while a panel only
            // hides through Cancel.
            if (this.isPopup)
            {
                this.Close();
            }
            else
            {
                this.Cancel();
            }
        }
        
        void OnCancelClick()
        {
            if (this.callback != null)
            {
                Utils.Fire(this.callback, DialogResult.Cancel);
            }

            this.Close();
        }

        void OnClickCatcher()
        {
            if (this.callback != null)
            {
                Utils.Fire(this.callback, DialogResult.Cancel);
            }

            this.Cancel();
        }

        void Cancel()
        {
            this.gameObject.SetActive(false);
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_GenericClick);
        }

        /// <summary>
        /// The flag is set before removal so that OnDestroy does not add a Cancel.
        /// </summary>
        private void Close()
        {
            this._hasResultBeenSent = true;
            WindowManager.instance.RemovePopupWindow(null);
        }
    }
}
