#pragma warning disable 108
namespace Bellanor
{
    using UnityEngine;
    using System.Collections.Generic;
    using System;

    public class DebugMenuSection_OneTimePackages : DebugMenuSection
    {
        public enum ESortType
        {
            None,
            IsValid,
            HasBeenConsumed,
            HasBeenSeen,
            IsExpired,
            IsReleased,
            /// <summary>
            /// Total comes after the last real sort kind, so its value, 6, is the count of kinds
            /// including None.
            /// </summary>
            Total
        }

        Dictionary<ESortType, Func<StarterPackageData, bool>> _sortActions = new Dictionary<ESortType, Func<StarterPackageData, bool>>();
        int _currentSort = 0; // 0 is none, 1 is isValid, 2 is isConsumed, 3 isSeen
        StarterPackageData _selectedPackage;

        public string Search = string.Empty;

        public override string SectionName
        {
            get
            {
                return "One Time Packages";
            }
        }

        public override void DrawMainGUI()
        {
        }
    }
}
