/*
 * A card-list panel that clears the current game selection on Start and on Attach, except while
 * the inventory view is in fusion mode. It renames its exit button to a fixed name when attached
 * and to a generic name when detached.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Bellanor
{
    public class CardsListControl : Control
    {

        public enum AnimMode
        {
            Bottom,
            LeftBottom
        }

        public RectTransform cardsPanel;
        public RectTransform contextPanel;
        public ImageLoader contextImage;
        public Transform hdRoot;
        public RectTransform contextTextContainer;
        public TextMeshProUGUI contextText;

        public Button contextTextButton;

        public ButtonController backgroundExitButton;
        public ButtonController exitButton;

        protected override void Start()
        {
            base.Start();
            Unselect();
        }

        public override void Attach()
        {
            base.Attach();
            Unselect();
            exitButton.name = "CardsListExitButton";
        }

        public override void Detach()
        {
            base.Detach();
            exitButton.name = "unnamed_exit";
        }

        /// <summary>
        /// The selection is kept only when an inventory view exists and is in fusion mode; a
        /// missing view counts as not fusion.
        /// </summary>
        private void Unselect()
        {
            ViewInventory inventoryView = Game.instance.views.GetView<ViewInventory>();
            if (inventoryView == null || !inventoryView.isFusion)
            {
                GameModule.UnselectCurrent();
            }
        }
    }
}
