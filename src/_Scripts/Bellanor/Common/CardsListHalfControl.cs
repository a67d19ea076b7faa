/*
 * A card-list panel that clears the current game selection on Start and on Attach with no
 * conditions. Like CardsListControl, it names its exit button "CardsListExitButton" while attached
 * and gives it a generic name after Detach.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Bellanor
{
    public class CardsListHalfControl : Control
    {

        public RectTransform cardsPanel;
        public RectTransform contextPanel;

        public TextMeshProUGUI contextText;
        public RectTransform contextTextContainer;
        public Button backgroundExitButton;
        public Button exitButton;
        public ButtonController contextButton;

        public RectTransform hdRoot;

        public Image nextBubbleArrow;
        public Animator animator;


        protected override void Start()
        {
            base.Start();
            GameModule.UnselectCurrent();
        }

        public override void Attach()
        {
            base.Attach();
            GameModule.UnselectCurrent();
            exitButton.name = "CardsListExitButton";
        }

        public override void Detach()
        {
            base.Detach();
            exitButton.name = "unnamed_exit";
        }
    }
}
