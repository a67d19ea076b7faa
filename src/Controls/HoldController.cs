/*
 * Reports a press-and-hold on this UI element. While the pointer stays down, frame time
 * accumulates until it exceeds delayFor, and then onHoldChange fires true once. Releasing fires
 * false only if true was sent, and the next Update clears both the timer and the flag.
 */
using System;
using UnityEngine.EventSystems;

namespace Bellanor
{
    public class HoldController : UIBehaviour, IPointerDownHandler, IPointerUpHandler
    {
        public Action<bool> onHoldChange;

        public float delayFor;

        private bool _hasSentEvent;

        private bool _isPointerDown;
        private float _waitedFor;

        public void OnPointerDown(PointerEventData evt)
        {
            this._isPointerDown = true;
        }

        public void OnPointerUp(PointerEventData evt)
        {
            if (this._isPointerDown)
            {
                this._isPointerDown = false;
                if (this._hasSentEvent)
                {
                    Utils.Fire(this.onHoldChange, false);
                }
            }
        }

        void Update()
        {
            if (this._isPointerDown)
            {
                // The time is added in the else branch, so true fires on the frame after the limit
                // is crossed; with delayFor 0.5 at 60 fps, that is about the 32nd held frame.
                if (this._waitedFor > this.delayFor)
                {
                    if (!this._hasSentEvent)
                    {
                        this._hasSentEvent = true;

                        Utils.Fire(this.onHoldChange, true);
                    }
                }
                else
                {
                    this._waitedFor += UnityEngine.Time.deltaTime;
                }
            }
            else
            {
                this._hasSentEvent = false;
                this._waitedFor = 0;
            }
        }
    }
}
