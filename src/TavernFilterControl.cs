/*
 * Runs one filter button in the tavern filter bar. On Awake it tags its toggle button with a
 * filter key taken from this object's name, and it re-applies the button's interactable state
 * whenever the button reports being enabled. Clicking the button hides its notification badge.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class TavernFilterControl : ObjectControl
    {
        #region Inspector Fields
        public Image filterImage;
        public ButtonToggleController selectionButton;

        public Sprite selectedBackground;
        public Sprite unselectedBackground;

        public Image notification;
        #endregion

        #region Components Lifecycle
        protected override void Awake()
        {
            base.Awake();

            selectionButton.userData = filter;
            selectionButton.onEnabled += OnButtonEnabled;
            selectionButton.onClick.AddListener(OnClick);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            filterImage.sprite = null;
            selectionButton.onEnabled -= OnButtonEnabled;
        }

        protected override void OnUpdateUI()
        {
            // The button stays clickable only while its isEnabled flag is set.
            selectionButton.interactable = selectionButton.isEnabled;
        }

        void OnButtonEnabled()
        {
            UpdateUI();
        }

        void OnClick()
        {
            notification.gameObject.SetActive(false);
        }
        #endregion

        #region Gets
        public string filter
        {
            // The key is the second underscore-separated part of the name, so "Filter_tier1" gives
            // "tier1"; a name with no underscore throws IndexOutOfRangeException.
            get { return name.Split('_')[1]; }
        }
        #endregion
    }
}
