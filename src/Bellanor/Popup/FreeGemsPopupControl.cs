/*
 * Offers free gems. The free button runs the caller-supplied onFree action and then closes; exit
 * only closes. Closing removes the current full-screen window, not a popup.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class FreeGemsPopupControl : Control
    {
        public Action onFree
        {
            get;
            set;
        }

        public TMPro.TextMeshProUGUI topText;
        public TMPro.TextMeshProUGUI middleText;
        public ButtonController freeButton;
        public ButtonController exitButton;

        protected override void Start()
        {
            base.Start();
            
            this.topText.text = Game.instance.text.GetText("get_free_gems_title");
            this.middleText.text = Game.instance.text.GetText("get_free_gems_body");
            this.freeButton.text = Game.instance.text.GetText("free");

            this.freeButton.onClick.AddListener(OnFree);
            this.exitButton.onClick.AddListener(OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            this.freeButton.onClick.RemoveListener(OnFree);
            this.exitButton.onClick.RemoveListener(OnExit);
        }
        
        void OnFree()
        {
            // onFree is fired before the window is removed, so the caller's action runs while this
            // control still exists.
            Utils.Fire(this.onFree);
            OnExit();
        }
        
        void OnExit()
        {
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }
    }
}
