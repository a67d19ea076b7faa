/*
 * A hero or worker head icon on an unlock tree card, with a name bubble; the static
 * _currentSelectedHero makes opening one bubble close the bubble opened before, across every icon.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class UnlockTreeHero : MonoBehaviour
    {
        public Image            heroHeadImage;
        public GameObject       bubble;
        public TextMeshProUGUI  bubbleText;

        private static UnlockTreeHero   _currentSelectedHero = null;

        public void ShowBubble()
        {
            if (_currentSelectedHero != null)
            {
                _currentSelectedHero.bubble.SetActive(false);
            }
            bubble.SetActive(true);
            _currentSelectedHero = this;
        }

        public void Grayout()
        {
            // The material is copied so desaturating this icon leaves the others unaffected, and
            // the name is hidden behind "???".
            heroHeadImage.material = Instantiate(heroHeadImage.material);
            heroHeadImage.material.shader = Shader.Find("Custom/UiDesaturate");
            heroHeadImage.material.SetFloat("_Amount", 1);
            heroHeadImage.material.SetFloat("_Contrast", 0.5f);
            bubbleText.text = "???";
        }
    }
}
