/*
 * A card-list panel that clears the current game selection on Start and on Attach. While attached,
 * its exit button is named "CardsListShortExitButton", which differs from the other card lists,
 * and it gets a generic name after Detach.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Bellanor
{
    public class CardsListShortControl : Control
    {

        public RectTransform cardsPanel;
        public ButtonController backgroundExitButton;
        public ButtonController exitButton;

        public Animator buttonAnimator;
        public Animator animator;

        public RectTransform contextContainer;
        public TextMeshProUGUI contextText;
        public Button contextTextButton;
        
        public RectTransform hdRoot;
        public Image nextBubbleArrow;

        protected override void Start()
        {
            base.Start();
            GameModule.UnselectCurrent();
        }

        public override void Attach()
        {
            base.Attach();
            GameModule.UnselectCurrent();
            exitButton.name = "CardsListShortExitButton";
        }

        public override void Detach()
        {
            base.Detach();
            exitButton.name = "unnamed_exit";
        }
    }
}
