/*
 * Holds the scene references for a hero's visual effects: its animator, the ground marker, the
 * skill, buff, debuff and power images and texts, the broken-item display, and the shadow sprites
 * and colors for the normal and injured looks. It has no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class PvPHeroFx : MonoBehaviour
    {
        public Animator animator;
        public PvPHeroFxGround ground;
        public ImageLoader skillImg;
        public Image buffImg;
        public Image debuffImg;
        public Image powerImg;
        public TextMeshProUGUI textBuff;
        public TextMeshProUGUI textDebuff;
        public TextMeshProUGUI textPower;

        public ItemControl itemPrefab;
        public RectTransform brokenContent;
        public RectTransform brokenItemContent;

        public ItemControl brokenItemControl { get; set; }
        
        /// <summary>
        /// Paired values: sShadow with cShadow, and sInjured with cInjured.
        /// </summary>
        public SpriteRenderer shadow;
        public Sprite sShadow;
        public Sprite sInjured;
        public Color cShadow;
        public Color cInjured;
    }
}
