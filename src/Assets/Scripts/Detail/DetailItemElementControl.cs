using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// Detail Item Element Control
    /// </summary>
    public class DetailItemElementControl : Control
    {
        // Show extra item information
        public TMPro.TextMeshProUGUI rightText;
        // Show the item image
        public ImageLoader image;
        // Item background
        public Image background;
        // Tooltip prefab for detailed description
        public TooltipControl tooltipPrefab;
        // The tooltip on click
        public ButtonController tooltipButton;

        // Private tooltip instance
        private TooltipControl _tooltipControl;
        private string _tooltipText;
        private Material _tooltipMaterial;

        protected override void Start()
        {
            base.Start();
            tooltipButton.onClick.AddListener(OnTooltip);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            tooltipButton.onClick.RemoveListener(OnTooltip);
            if (_tooltipControl != null) Control.Destroy(_tooltipControl);
        }

        public string tooltipText { get { return _tooltipText; } set { _tooltipText = value; } }

        public Material tooltipMaterial { get { return _tooltipMaterial; } set { _tooltipMaterial = value; } }

        private void OnTooltip()
        {
            if (tooltipText != string.Empty)
            {
                _tooltipControl = Control.Clone(tooltipPrefab, false);
                _tooltipControl.Init(rectTransform, tooltipText, null);
                if (tooltipMaterial != null) _tooltipControl.tooltip.fontSharedMaterial = tooltipMaterial;
            }
        }

        public void SetEmpty()
        {
            // Empty all component
            image.gameObject.SetActive(false);
            tooltipText = string.Empty;
            tooltipMaterial = null;
            rightText.text = string.Empty;

            // Create a separate material "instance" so we don't alter all element
            var mat = Instantiate(background.material);
            mat.color = new Color(mat.color.r, mat.color.g, mat.color.b, 0.35f);
            background.material = mat;
        }
    }
}
