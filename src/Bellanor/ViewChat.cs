/*
 * Keeps a chat control on the HUD for as long as this view lives, and tracks that in a static
 * flag.
 */
namespace Bellanor
{
    public class ViewChat : View
    {
        public ChatControl chatPrefab;
        
        /// <summary>
        /// Static, so it is shared by every ViewChat; it is true from init until shutdown.
        /// </summary>
        public static bool isVisible { get; private set; }
        public ChatControl chatControl { get; set; }

        protected override void OnViewInit()
        {
			base.OnViewInit ();
			isVisible = true;
			chatControl = Control.Clone(chatPrefab, false);
            WindowManager.instance.AddUIHudControl(chatControl);
        }

        protected override void OnViewShutdown()
        {
        	isVisible = false;
            // Destroys the HUD control that OnViewInit added.
            Control.Destroy(chatControl);
        }
    }
}
