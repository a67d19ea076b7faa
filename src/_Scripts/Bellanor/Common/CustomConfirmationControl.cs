/*
 * Builds a confirmation dialog. Init sets the title and, in list order, clones the button prefab
 * for each ButtonInfo, sets its text, wires its callback and parents it under content, then plays
 * the menu-open sound. Existing children are not cleared, so a second Init call appends more
 * buttons.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Bellanor
{
    public class CustomConfirmationControl : Control
    {
        public TextMeshProUGUI title;
        public RectTransform content;
        public CustomConfirmationButtonControl buttonPrefab;
        
        public void Init(string title, List<ButtonInfo> buttons)
        {
            this.title.text = title;

            foreach (var btn in buttons)
            {
                var control = Clone(buttonPrefab, false);
                control.button.text = btn.text;
                control.button.onClick.AddListener(btn.callback);
                control.SetParent(content);
            }

            Game.instance.soundManager.PlaySound(eSoundId.eSFX_MenuOpen);
        }
        
        /// <summary>
        /// Pairs the label and click callback for one button that Init creates.
        /// </summary>
        public class ButtonInfo
        {
            public string text;
            public UnityAction callback;
        }
    }

    public class CustomConfirmationButtonControl : Control
    {
        public ButtonController button;
    }
}
