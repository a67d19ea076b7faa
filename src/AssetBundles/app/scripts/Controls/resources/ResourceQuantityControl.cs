/*
 * Shows one Resource's stored amount as a tweened counter and sends a StoreResource server command
 * when pressed, or when entered with the left button held. The text material switches between full
 * and recharging by comparing Stored with Storage. Start reads the Resource from data and
 * subscribes to Stored.onChange, and OnDestroy unsubscribes.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
    public class ResourceQuantityControl : ObjectControl
	{
        public Image resourceImage;
        public TextMeshProUGUI resourceQuantity;
        public Button button;
        public Material resourceRecharging;
        public Material resourceFull;
        public FxTarget fxTarget;

        /// <summary>
        /// One command object is reused for every store request; its isInCall flag stops a second
        /// send while one is pending.
        /// </summary>
        private ServerCommand _command;
        private Resource _resource { get { return data as Resource; } }
        private TextTweener _tweener;

        protected override void Start()
        {
            base.Start();
            _command = new ServerCommand();
            fxTarget.SetTargetName(_resource.Uid);
            _resource.Stored.onChange += OnResourceChange;

            //We need full numeric precision. We can't display as 1.52k or something
            _tweener = new TextTweener(resourceQuantity, _resource.Stored, "{0}");

            resourceImage.sprite = Game.instance.assets.GetTexture(_resource.Uid);
            resourceQuantity.fontSharedMaterial = _resource.Stored >= _resource.Storage ? resourceFull : resourceRecharging;
        }

        public void OnMouseDown()
        {
            if (IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.cameraMode = IsoCamera.CameraMode.Locked;
            }
            StoreResource();
        }

        /// <summary>
        /// Entering with the left button held also collects, so sweeping across several resource
        /// icons collects each one.
        /// </summary>
        public void OnMouseEnter()
        {
            if (Input.GetMouseButton(0))
            {
                StoreResource();
            }
        }

        /// <summary>
        /// Sends nothing when the user can't collect, a call is in flight, the resource can't
        /// store, or TotalAmount is zero or less; otherwise the whole TotalAmount goes in one
        /// request.
        /// </summary>
        public void StoreResource()
        {
            if (!Game.instance.user.CanCollectResources())
            {
                return;
            }
            long amt = _resource.TotalAmount;
            if (!_command.isInCall &&
                _resource.CanStore() &&
                amt > 0)
            {
                _command.Send("command", "StoreResource", "resource", _resource.Uid, "amount", amt);
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_ResourceCollect, _resource.Uid, eSoundId.eSFX_GenericItemSelect);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _resource.Stored.onChange -= OnResourceChange;
        }

        protected override void OnUpdateUI()
        {
        }

        /// <summary>
        /// Before tweening, the material drops to recharging only if Stored is now below Storage.
        /// After the half-second linear tween it becomes full only if Stored has reached Storage
        /// and the tweener shows that final value. The null check covers the text being destroyed
        /// before the tween ends.
        /// </summary>
        private void OnResourceChange(object sender, CallbackArg e)
        {
            resourceQuantity.fontSharedMaterial = _resource.Stored < _resource.Storage ? resourceRecharging : resourceQuantity.fontSharedMaterial;
            _tweener.TweenTo(_resource.Stored, 0.5, TweenerEasing.Linear, () => {
                if (resourceQuantity != null)
                {
                    resourceQuantity.fontSharedMaterial = _resource.Stored >= _resource.Storage && _resource.Stored == _tweener.Current ? resourceFull : resourceRecharging;
                }
            } );
        }

        protected override void OnEnable()
        {
            // Resets the image scale every time the control is enabled, before the base enable
            // logic runs.
            resourceImage.transform.localScale = Vector3.one;
            base.OnEnable();
        }
    }
}
