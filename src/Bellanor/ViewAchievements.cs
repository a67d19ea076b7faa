/*
 * Opens the shopkeeper detail screen as the full-screen window, tied to this view, and removes it
 * when the view shuts down.
 */
using UnityEngine;
using Ui2DControl = Bellanor.Control;

namespace Bellanor
{
    public class ViewAchievements : View
    {
        public DetailShopkeeperControl shopkeeperPrefab;

        private DetailShopkeeperControl wControl;
        protected override void OnViewInit()
        {
            // isPassBy is cleared and the view is set before the control becomes the full-screen
            // window.
            wControl = Control.Clone(shopkeeperPrefab, false);
            wControl.isPassBy = false;
            wControl.view = this;
            WindowManager.instance.SetFullScreenWindow(wControl);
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
