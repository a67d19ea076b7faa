/*
 * Holds the hero HUD references: the animator, the grid square and its selection and side colors,
 * the bubble control and the canvas. It has no behaviour.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PvPHeroHud : Control
    {
        public Animator animator;
        public RectTransform gridSquareContent;
        public Image gridSquareImage;
        public Color colorSelectHero;
        public Color colorAttacker;
        public Color colorDefender;

        public PvPHeroBubbleControl bubble;
        public Canvas canvas;
    }
}
