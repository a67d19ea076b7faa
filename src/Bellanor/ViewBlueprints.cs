/*
 * Opens the blueprints control as the full-screen window and removes the current full-screen
 * window when the view shuts down.
 */
using UnityEngine;
using Ui2DControl = Bellanor.Control;

namespace Bellanor
{
    public class ViewBlueprints : View
    {
        public BlueprintsControl blueprintsPrefab;

        private BlueprintsControl blueprintsControl;
        protected override void OnViewInit()
        {
            // Cloned without a parent, then given to WindowManager to show.
            blueprintsControl = Control.Clone(blueprintsPrefab, false);
            WindowManager.instance.SetFullScreenWindow(blueprintsControl);
        }

        protected override void OnViewShutdown()
        {   
            WindowManager.instance.RemoveCurrentFullScreenWindow();
        }

        protected override void OnViewShow()
        {
           
        }

        protected override void OnViewHide()
        {
        
        }
    }
}
