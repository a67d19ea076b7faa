/*
 * Holds the promotion for one template and fires onChange only when a different instance is
 * assigned; assigning the same one again does nothing.
 */
using System;
using UnityEngine;
using TMPro;
using Bellanor;
using UnityEngine.Events;

namespace Bellanor
{
    public class PromotionTemplateData : Control
    {
        private Promotion _promotion;
        public Promotion promotion
        {
            get { return _promotion; }

            set
            {
                if (_promotion != value)
                {
                    _promotion = value;
                    Utils.Fire(onChange);
                }
            }
        }

        public System.Action onChange { get; set; }
    }
}
