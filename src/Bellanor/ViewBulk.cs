/*
 * Opens the bulk control as the full-screen window after the base init, and removes it on
 * shutdown.
 */
using UnityEngine;
using Ui2DControl = Bellanor.Control;

namespace Bellanor
{
    public class ViewBulk : View
    {
        public BulkControl bulkPrefab;

        private BulkControl bulkControl;

        protected override void OnViewInit()
        {
            // The base view init runs before the clone is shown.
            base.OnViewInit();
            bulkControl = Control.Clone(bulkPrefab, false);
            WindowManager.instance.SetFullScreenWindow(bulkControl);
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
