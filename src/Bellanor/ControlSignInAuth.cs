/*
 * Shows one sign-in option as a button. SetAuth binds an Auth and names the game object after it.
 * UIUpdate picks the icon and the normal and pressed button sprites for that auth by its name, and
 * a click passes the bound Auth on through OnClick. SetAuth must run before UIUpdate or a click,
 * because both read the bound auth.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace Bellanor
{
    public class ControlSignInAuth : Control
    {
        public ButtonController button;
        public Image image;

        Auth _auth;
        public Auth auth
        {
            get { return _auth; }
        }

        /// <summary>
        /// Default button sprites are used for any auth name that has no dedicated set below.
        /// </summary>
        public Sprite defaultButtonUp;
        public Sprite defaultButtonDown;

        public Sprite facebookButtonUp;
        public Sprite facebookButtonDown;
        public Sprite facebookIcon;

        public Sprite kongregateButtonUp;
        public Sprite kongregateButtonDown;
        public Sprite kongregateIcon;

        public Sprite googleplayButtonUp;
        public Sprite googleplayButtonDown;
        public Sprite googleplayIcon;

        public Sprite gamecenterButtonUp;
        public Sprite gamecenterButtonDown;
        public Sprite gamecenterIcon;

        public Sprite steamButtonUp;
        public Sprite steamButtonDown;
        public Sprite steamIcon;

        public Sprite miniclipButtonUp;
        public Sprite miniclipButtonDown;
        public Sprite miniclipIcon;

        public Sprite u77ButtonUp;
        public Sprite u77ButtonDown;
        public Sprite u77Icon;

        public Sprite armorGamesButtonUp;
        public Sprite armorGamesButtonDown;
        public Sprite armorGamesIcon;

        /// <summary>
        /// Raised with the bound auth on each click; ControlSignIn subscribes OnAuthClick to it.
        /// </summary>
        public Action<Auth> OnClick;

        protected override void Initialize()
        {
            button.onClick.AddListener(OnButton);
        }

        protected override void Shutdown()
        {
            button.onClick.RemoveListener(OnButton);
        }

        public void SetAuth(Auth a)
        {
            _auth = a;
            // The game object is named after the auth, so each clone in the hierarchy can be told
            // apart by auth name.
            gameObject.name = _auth.name;
        }

        /// <summary>
        /// Writes through ref parameters. Names are matched exactly, including case. "kongregate"
        /// and "kongregateMobile" share one set, and "xigua_channel" reuses the googleplay sprites.
        /// Any other name, such as "dev", gets the auth's own icon with the default button sprites.
        /// </summary>
        void GetSprites(ref Sprite icon, ref Sprite buttonDown, ref Sprite buttonUp)
        {
            if (_auth.name == "facebook")
            {
                icon = facebookIcon;
                buttonDown = facebookButtonDown;
                buttonUp = facebookButtonUp;
            }
            else if (_auth.name == "kongregate" || _auth.name == "kongregateMobile")
            {
                icon = kongregateIcon;
                buttonDown = kongregateButtonDown;
                buttonUp = kongregateButtonUp;
            }
            else if (_auth.name == "googleplay")
            {
                icon = googleplayIcon;
                buttonDown = googleplayButtonDown;
                buttonUp = googleplayButtonUp;
            }
			else if (_auth.name == "xigua_channel")
			{
				icon = googleplayIcon;
				buttonDown = googleplayButtonDown;
				buttonUp = googleplayButtonUp;
			}
            else if (_auth.name == "gamecenter")
            {
                icon = gamecenterIcon;
                buttonDown = gamecenterButtonDown;
                buttonUp = gamecenterButtonUp;
            }
            else if (_auth.name == "steam")
            {
                icon = steamIcon;
                buttonDown = steamButtonDown;
                buttonUp = steamButtonUp;
            }
            else if (_auth.name == "miniclip")
            {
                icon = miniclipIcon;
                buttonDown = miniclipButtonDown;
                buttonUp = miniclipButtonUp;
            }
            else if (_auth.name == "u77")
            {
                icon = u77Icon;
                buttonDown = u77ButtonDown;
                buttonUp = u77ButtonUp;
            }
            else if (_auth.name == "armorgames")
            {
                icon = armorGamesIcon;
                buttonDown = armorGamesButtonDown;
                buttonUp = armorGamesButtonUp;
            }
            else
            {
                icon = _auth.GetIcon();
                buttonDown = defaultButtonDown;
                buttonUp = defaultButtonUp;
            }
        }
        
        public void UIUpdate()
        {
            // Nulls only satisfy C#'s rule that ref arguments be assigned; GetSprites sets all
            // three in every branch.
            Sprite icon = null;
            Sprite buttonDown = null;
            Sprite buttonUp = null;
            GetSprites(ref icon, ref buttonDown, ref buttonUp);
            image.sprite = icon;
            button.image.sprite = buttonUp;
            // Assigning a new SpriteState replaces the whole struct, so only the pressed sprite is
            // set and the other states keep their defaults.
            button.spriteState = new SpriteState()
            {
                pressedSprite = buttonDown
            };
        }
        
        void OnButton()
        {
            // Utils.Fire receives the bound auth, so ControlSignIn learns which option was
            // pressed.
            Utils.Fire(OnClick, _auth);
        }
    }
}
