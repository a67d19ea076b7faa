/*
 * Opens the city editor control as the full-screen window, passing true as the second argument.
 */
using UnityEngine;
using Ui2DControl = Bellanor.Control;

namespace Bellanor
{
    public class ViewCityEditor : View
    {
        public CityEditorControl editorPrefab;
        CityEditorControl editorControl;
        protected override void OnViewInit()
        {
            editorControl = Control.Clone(editorPrefab, false);
            WindowManager.instance.SetFullScreenWindow(editorControl, true);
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
