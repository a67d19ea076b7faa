/*
 * One building card in the unlock tree: it shows the building's image and name, adds hero or
 * worker head icons side by side, can be desaturated when locked, and can show an arrow to the
 * next tier with an optional level label.
 */
using UnityEngine.UI;
using TMPro;
using UnityEngine;

namespace Bellanor
{
    public class UnlockTreeBuilding : MonoBehaviour
    {
        public TextMeshProUGUI   buildingName;
        public Image             image;
        public GameObject        heroPrefab;
        public GameObject        workerPrefab;
        public GameObject        unlockTreeArrow;
        public GameObject        arrowLevelRoot;
        public TextMeshProUGUI   arrowLevelText;

        /// <summary>
        /// Counts the icons added to this card, heroes and workers together, and sets each one's
        /// horizontal offset.
        /// </summary>
        private int _numHeroUnlock = 0;

        public void AddUnlockHero(string headName, string name, bool locked)
        {
            AddUnlockInternal(heroPrefab, headName, name, locked);
        }

        public void AddUnlockWorker(string headName, string name, bool locked)
        {
            AddUnlockInternal(workerPrefab, headName, name, locked);
        }

        void AddUnlockInternal(GameObject objectPrefab, string headName, string name, bool locked)
        {
            GameObject temp = Instantiate(objectPrefab);
            UnlockTreeHero hero = temp.GetComponent<UnlockTreeHero>();
            hero.transform.SetParent(transform, false);
            hero.heroHeadImage.sprite = Game.instance.assets.GetTexture(headName + "_head");
            hero.gameObject.SetActive(true);
            // Each icon moves 0.5 units further along x than the one before: the first stays in
            // place and the third moves 1.0.
            hero.transform.Translate(0.5f * _numHeroUnlock++, 0, 0);
            hero.bubbleText.text = name;
            if (locked)
            {
                hero.Grayout();
            }
        }
        public void Grayout()
        {
            // The material is copied first so the desaturating shader and its settings change this
            // card only, not every image sharing the material.
            image.material = Instantiate(image.material);
            image.material.shader = Shader.Find("Custom/UiDesaturate");
            image.material.SetFloat("_Amount", 1);
            image.material.SetFloat("_Contrast", 0.5f);

            buildingName.gameObject.SetActive(false);
        }

        /// <summary>
        /// The default of -1 shows the arrow without a level label.
        /// </summary>
        public void SetArrowEnbale(int level = -1)
        {
            unlockTreeArrow.SetActive(true);
            if (level != -1)
            {
                arrowLevelRoot.SetActive(true);
                arrowLevelText.text = level.ToString();
            }
        }
    }
}
