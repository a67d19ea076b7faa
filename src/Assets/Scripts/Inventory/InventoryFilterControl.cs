/*
 * Shows one filter toggle's icon: the filter key is taken from the GameObject name and stored on
 * the button, and each time the button's enabled state changes the icon is redrawn, disabled
 * buttons using a tinted material copy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class InventoryFilterControl : ObjectControl
    {
        public Image filterImage;
        public ButtonToggleController selectionButton;
        public Sprite selectedBackground;
        public Sprite unselectedBackground;
        
        public Color transparent;

        public Material desaturate;
        private Material _desaturate;

        public string filter
        {
            // The name must contain an underscore. "Filter_fav" gives "fav", while a name with no
            // underscore throws IndexOutOfRangeException.
            get { return name.Split('_')[1]; }
        }

        protected override void Awake()
        {
            base.Awake();

            selectionButton.userData = filter;
            selectionButton.onEnabled += OnButtonEnabled;

            if (_desaturate == null)
            {
                // A per-instance copy, so setting its colour to transparent leaves the shared
                // desaturate asset unchanged.
                _desaturate = Instantiate(desaturate) as Material;
                _desaturate.SetColor("_Color", transparent);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            filterImage.sprite = null;

            selectionButton.onEnabled -= OnButtonEnabled;
        }

        protected override void OnUpdateUI()
        {
            // Enabled buttons clear back to the Image's default material.
            filterImage.material = selectionButton.isEnabled ? null : _desaturate;
            selectionButton.interactable = selectionButton.isEnabled;
        }

        private void OnButtonEnabled()
        {
            UpdateUI();
        }
    }

}
