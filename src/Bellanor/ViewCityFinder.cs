/*
 * Opens a new city finder control as the full-screen window; the view keeps no reference to it.
 */
using UnityEngine;

namespace Bellanor
{
    public class ViewCityFinder : View
    {
        public CityFinderControl cityFinderPrefab;

        protected override void OnViewInit()
        {
            var cityFinderControl = Control.Clone(cityFinderPrefab, false);
            WindowManager.instance.SetFullScreenWindow(cityFinderControl);
        }
    }
}
