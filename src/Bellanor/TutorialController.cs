/*
 * Holds the active tutorial. When the tutorial changes, it passes the new one to the pointer and
 * fires onTutorialChange, and does neither if the same tutorial is set again. The pointer must be
 * assigned, since the setter always writes to it.
 */
using System;
using UnityEngine;

namespace Bellanor
{
    public class TutorialController : Control
    {
        Tutorial _tutorial;
        public Tutorial tutorial
        {
            get
            {
                return _tutorial;
            }

            set
            {
                if (_tutorial != value)
                {
                    _tutorial = value;
                    pointer.tutorial = value;
                    Utils.Fire(onTutorialChange, _tutorial);
                }
            }
        }

        public TutorialPointerController pointer;

        public Action<Tutorial> onTutorialChange;
    }
}
