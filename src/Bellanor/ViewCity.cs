/*
 * Places the city HUD inside cityPanel and opens a detail view when an improvement is clicked,
 * unless canClick blocks it.
 */
using UnityEngine;
using UnityEngine.UI;
using Ui2DControl = Bellanor.Control;

namespace Bellanor
{   
    public class ViewCity : View
    {
        public Image improvementCityFocus;
        public CityHudControl cityPrefab;
        CityHudControl cityControl;

        public RectTransform cityPanel;

        public CityHudControl GetCityHud()
        {
            return cityControl;
        }

        /// <summary>
        /// Virtual so a subclass can block improvement clicks; here it always allows them.
        /// </summary>
        public virtual bool canClick
        {
            get { return true; }
        }

        protected override void OnViewInit()
        {
            // Parented under cityPanel instead of being shown as a full-screen window, and
            // destroyed on shutdown.
            cityControl = Control.Clone(cityPrefab, false);
            cityControl.SetParent(cityPanel);
        }

        protected override void OnViewShutdown()
        {
            Control.Destroy(cityControl);
        }

        protected override void OnViewShow()
        {

        }

        protected override void OnViewHide()
        {

        }

        public void OnImprovementControlClick(ImprovementData improvementData, bool isMaxed = false)
        {
            if (canClick)
            { 
                // isMaxed and building are set on the new detail view before ViewShow, so it opens
                // with them.
                ViewDetail v = Game.instance.views.ViewCreate<ViewDetail>();
                v.isMaxed = isMaxed;
                v.building = improvementData;
                v.ViewShow();
            }
        }
    }
}
