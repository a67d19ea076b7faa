/*
 * A ButtonController that keeps a toggled state and shows it by swapping sprites, playing an up or
 * down animation clip and switching the text's font material. A click first fires onToggle with
 * this instance, which a group controller can use to set states. It then flips the state for a
 * single toggle, or only switches it on otherwise, and finally fires onToggled. isEnabled just
 * stores a flag and fires onEnabled.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Bellanor
{

    public class ButtonToggleController : ButtonController 
    {
        public Sprite spriteUp;
        public Sprite spriteDown; 
        public AnimationClip animUp;
        public AnimationClip animDown;
        public Material selectedFont;
        public Material unselectedFont;

        public bool isSingleToggle;

        private bool _isToggled;
        private bool _isEnabled;

        public Action<ButtonToggleController> onToggle;

        public Action onToggled;
        public Action onEnabled;

        /// <summary>
        /// Visuals are applied only when the value changes, except for single toggles, which
        /// reapply them on every set. Each visual is skipped unless all of its assets are assigned.
        /// </summary>
        public bool isToggled
        {
            get
            {
                return _isToggled;
            }
            set
            {
                if (_isToggled != value || isSingleToggle)
                {
                    _isToggled = value;

                    if (_button.transition == Selectable.Transition.SpriteSwap && spriteDown != null && spriteUp != null)
                    {
                        sprite = _isToggled ? spriteDown : spriteUp;
                    }

                    if (animUp != null && animDown != null)
                    {
                        _animation.Play(_isToggled ? animUp.name : animDown.name, PlayMode.StopAll);
                    }

                    if (buttonText != null && selectedFont != null && unselectedFont != null)
                    {
                        buttonText.fontSharedMaterial = _isToggled ? selectedFont : unselectedFont;
                    }
                }
            }
        }

        public bool isEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                _isEnabled = value;
                Utils.Fire(onEnabled);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // With a sprite-swap transition, the current sprite becomes the up sprite and the
            // pressed sprite becomes the down sprite, replacing any inspector values.
            if (_button.transition == Selectable.Transition.SpriteSwap)
            {
                spriteUp = sprite;
                spriteDown = _button.spriteState.pressedSprite;
            }
        }

        protected override void OnClick()
        {
            base.OnClick();

            // onToggle fires before the local state changes, so a listener that sets isToggled
            // runs before the flip or switch-on below.
            Utils.Fire(onToggle, this);

            if (isSingleToggle)
            {
                isToggled = !_isToggled;
            }
            else
            {
                // A non-single toggle cannot be switched off by clicking it again; it only goes
                // false when other code sets isToggled, such as a group controller.
                if (!isToggled)
                {
                    isToggled = true;
                }
            }

            Utils.Fire(onToggled);
        }
    }
}
