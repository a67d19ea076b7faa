/*
 * Fills a TextMeshPro or TextMeshProUGUI on the same object with the text that Game.instance.text
 * returns for textUid. It falls back to defaultText, or to an empty string, when the lookup
 * returns nothing.
 */
using UnityEngine;

namespace Bellanor
{
    [ExecuteInEditMode()]
    public class TextLoader : MonoBehaviour
    {
        public string textUid;
        public string defaultText;

        private TMPro.TextMeshPro _textMeshPro;
        private TMPro.TextMeshProUGUI _textMeshProUGUI;

        /// <summary>
        /// Awake also runs in edit mode, so the component references are cached there as well.
        /// </summary>
        void Awake()
        {
            this._textMeshPro = this.GetComponent<TMPro.TextMeshPro>();
            this._textMeshProUGUI = this.GetComponent<TMPro.TextMeshProUGUI>();
        }

        void Start()
        {
            // In edit mode, Start stops here and leaves the text stored in the scene untouched.
            if (!Application.isPlaying)
            {
                return;
            }

            // Without a game instance, the text is left as it is.
            if (Game.instance != null)
            {
                string text = Game.instance.text.GetText(this.textUid, false, true, false);

                if (string.IsNullOrEmpty(text))
                {
                    text = !string.IsNullOrEmpty(this.defaultText) ? this.defaultText : string.Empty;
                }

                if (this._textMeshPro != null)
                {
                    this._textMeshPro.text = text;
                }

                if (this._textMeshProUGUI != null)
                {
                    this._textMeshProUGUI.text = text;
                }
            }
        }
    }
}
