/*
 * Opens the avatar control as the full-screen window when the view initialises.
 */
using UnityEngine;
using Ui2DControl = Bellanor.Control;

namespace Bellanor
{
    public class ViewAvatar : View
    {
        public AvatarControl avatarPrefab;

        private AvatarControl avatarControl;
        protected override void OnViewInit()
        {
            // The clone is stored in avatarControl, but no other method of this view reads that
            // field.
            avatarControl = Control.Clone(avatarPrefab, false);
            WindowManager.instance.SetFullScreenWindow(avatarControl);
        }

        protected override void OnViewShutdown()
        {   
         
        }

        protected override void OnViewShow()
        {
           
        }

        protected override void OnViewHide()
        {
        
        }
    }
}
