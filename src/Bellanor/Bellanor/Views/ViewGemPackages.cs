/*
 * Opens the gem packages control once, at init: it becomes a popup when the current window layer
 * is Popup or System, and a full-screen window otherwise. The show, hide and shutdown hooks do
 * nothing, so that choice stays fixed for the life of the view.
 */
namespace Bellanor 
{
    public class ViewGemPackages : View
    {
        /// <summary>
        /// Fixed at init, true only when the control was placed as a popup.
        /// </summary>
        public bool isPopup { get { return _isPopup; } }
        private GemPackagesControl gemPackagesControl;
        private bool _isPopup = false;

        public GemPackagesControl gemPackagesPrefab;

        /// <summary>
        /// Called when [view init].
        /// </summary>
        protected override void OnViewInit() {
            gemPackagesControl = Control.Clone<GemPackagesControl>(gemPackagesPrefab);
            if (WindowManager.instance.currentLayer == WindowStacksManager.UILayer.Popup
                || WindowManager.instance.currentLayer == WindowStacksManager.UILayer.System) {
                _isPopup = true;
                WindowManager.instance.SetPopupWindow(gemPackagesControl);
            }
            else {
                WindowManager.instance.SetFullScreenWindow(gemPackagesControl);
            }
        }

        /// <summary>
        /// Called when [view shutdown].
        /// </summary>
        protected override void OnViewShutdown() {
        }

        /// <summary>
        /// Called when [Show].
        /// </summary>
        protected override void OnViewShow() {
        }

        /// <summary>
        /// Called when [Hide].
        /// </summary>
        protected override void OnViewHide() {
        }


        /// <summary>
        /// Does nothing before OnViewInit has created the control.
        /// </summary>
        public void FocusToGemIndex(int index) {
            if (gemPackagesControl != null) {
                gemPackagesControl.FocusToGemIndex(index);
            }
        }
    }
}
