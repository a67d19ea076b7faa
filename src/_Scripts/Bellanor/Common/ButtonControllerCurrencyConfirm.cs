/*
 * Turns a purchase button into a two-step confirmation. Activate checks the user's balance in the
 * chosen currency. If the balance covers the cost, it reskins the button with a "confirm" title
 * and sprites, shows a separate cancel button, and subscribes OnConfirm to the button's click. The
 * next click on the main button runs the stored callback, while a click on the cancel button runs
 * OnCancel; both paths restore the saved look and unsubscribe. The _isActive flag stops a second
 * Activate from adding another listener or overwriting the saved skin while a confirmation is
 * pending.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    
    [RequireComponent(typeof(ButtonController))]
    public class ButtonControllerCurrencyConfirm : Control
    {
        public enum Type
        {
            Gems,
            Gold,
            MayorCoin
        }

        public Button cancelButton;
        public Sprite buttonUp;
        public Sprite buttonDown;
        public Sprite buttonDisabled;
        public Material textsMaterial;

        SpriteState _confirmSS;
        ButtonController _btnController;

        Sprite _prevButtonUp;
        SpriteState _prevSpriteState;
        string _prevTitle;
        Material _prevTextsMaterial; 

        Action _onConfirm;
        bool _isActive;

        protected override void Awake()
        {
            base.Awake();
            _btnController = GetComponent<ButtonController>();

            // The original sprite state is captured once, before any reskin, and reused by every
            // restore. Title, sprite and material are instead re-read on each activation.
            _prevSpriteState = _btnController.button.spriteState;

            // Built once from the inspector sprites and reused on every activation; only the
            // pressed and disabled sprites are set.
            _confirmSS = new SpriteState()
            {
                pressedSprite = buttonDown,
                disabledSprite = buttonDisabled
            };
        }

        protected override void Start()
        {
            base.Start();
            // Added in Start and removed in OnDestroy, so the cancel listener is paired over the
            // component's life.
            cancelButton.onClick.AddListener(OnCancel);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            cancelButton.onClick.RemoveListener(OnCancel);
        }

        /// <summary>
        /// The comparison is &gt;=, so an exact balance passes: with 100 gems and a cost of 100 the
        /// button activates. No currency is deducted in this class; spending is left to onConfirm.
        /// A call made while already active is ignored.
        /// </summary>
        public void Activate(Type type, long cost, Action onConfirm)
        {
            if (!_isActive)
            {
                if (type == Type.Gems)
                {
                    if (Game.instance.user.Gems >= cost)
                    {
                        _isActive = true;
                        _onConfirm = onConfirm;
                        ChangeSkin(true);
                        cancelButton.gameObject.SetActive(true);
                        _btnController.onClick.AddListener(OnConfirm);
                    }
                    else
                    {
                        // Only a gem shortfall gives feedback. The gold and mayor coin branches do
                        // nothing when funds are short.
                        PopupUtils.MissingGemsShow(true);
                    }
                }
                else if(type == Type.Gold)
                {
                    if (Game.instance.user.Gold >= cost)
                    {
                        _isActive = true;
                        _onConfirm = onConfirm;
                        ChangeSkin(true);
                        cancelButton.gameObject.SetActive(true);
                        _btnController.onClick.AddListener(OnConfirm);
                    }
                }
                else if (type == Type.MayorCoin)
                {
                    if (Game.instance.user.City.mayorCoins >= cost)
                    {
                        _isActive = true;
                        _onConfirm = onConfirm;
                        ChangeSkin(true);
                        cancelButton.gameObject.SetActive(true);
                        _btnController.onClick.AddListener(OnConfirm);
                    }
                }
            }
        }

        /// <summary>
        /// The _isActive guard keeps a cancel click while idle from restoring a stale skin or
        /// removing a listener that was never added.
        /// </summary>
        void OnCancel()
        {
            if (_isActive)
            {
                _isActive = false;
                ChangeSkin(false);
                cancelButton.gameObject.SetActive(false);
                _btnController.onClick.RemoveListener(OnConfirm);
            }
        }

        /// <summary>
        /// The callback runs before the skin is restored, so during it the button still shows the
        /// confirm state. This method is only subscribed between a successful Activate and the
        /// following confirm or cancel.
        /// </summary>
        void OnConfirm()
        {
            Utils.Fire(_onConfirm);

            _isActive = false;
            ChangeSkin(false);
            cancelButton.gameObject.SetActive(false);
            _btnController.onClick.RemoveListener(OnConfirm);
        }

        /// <summary>
        /// When isConfirm is true, it saves the title, up sprite and text material before
        /// overwriting them; when false, it writes the saved values back.
        /// </summary>
        void ChangeSkin(bool isConfirm)
        {
            if (isConfirm)
            {
                _prevTitle             = _btnController.title;
                _prevButtonUp          = _btnController.sprite;
                _prevTextsMaterial     = _btnController.textMaterial;

                // With no confirm material assigned, the text keeps its current material while
                // confirming.
                if (textsMaterial != null)
                {
                    _btnController.textMaterial   = textsMaterial;
                    _btnController.titleMaterial  = textsMaterial;
                }

                _btnController.sprite          = buttonUp;
                _btnController.spriteState     = _confirmSS;
                _btnController.title           = Game.instance.text.GetText("confirm");
            }
            else
            {
                _btnController.title           = _prevTitle;
                _btnController.sprite          = _prevButtonUp;
                _btnController.spriteState     = _prevSpriteState;
                // If the button became non-interactable and has a disabled text material, that
                // material is used instead of the saved one. Both text and title get the saved
                // text material, because no separate title material is saved.
                _btnController.textMaterial    = _btnController.interactable || _btnController.textDisabled == null ? _prevTextsMaterial       : _btnController.textDisabled;
                _btnController.titleMaterial   = _btnController.interactable || _btnController.textDisabled == null ? _prevTextsMaterial       : _btnController.textDisabled;
            }
        }
    }
}
