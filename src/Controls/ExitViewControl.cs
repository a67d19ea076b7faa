/*
 * Closes the assigned view when the exit button is clicked; the click listener is added in Start
 * and removed again in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class ExitViewControl : Control
    {
        public Button exitButton;

        public View view { get; set; }

        protected override void Start()
        {
            base.Start();
            exitButton.onClick.AddListener(OnExit);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            exitButton.onClick.RemoveListener(OnExit);
        }

        private void OnExit()
        {
            // With no view assigned, the click does nothing.
            if (view != null)
                view.ViewClose();
        }
    }
}
