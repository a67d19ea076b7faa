/*
 * Holds a serializable array that pairs discipline ID strings with TextMeshPro text elements, and
 * defines no behaviour of its own.
 */
using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using Spine.Unity;

namespace Bellanor
{
    public class AllTradesDisciplineControl : Control
    {
        /// <summary>
        /// Serializable lets Unity store these entries as elements of the array below.
        /// </summary>
        [Serializable]
        public class DisciplineLevel
        {
            public string disciplineID;
            public TextMeshProUGUI disciplineLevel;
        }

        public DisciplineLevel[] disciplines;
    }
}
