/*
 * Gives the selection button a filter key, taken from this object's name, when the component
 * wakes.
 */
using UnityEngine;

namespace Bellanor
{
	public class CityEditorFilterControl : Control
	{
	    public ButtonToggleController selectionButton;

        public string filter
        {
            get
            {
                // Returns the text after the first underscore, so "Filter_Farms" yields "Farms"; a
                // name without an underscore throws.
                return name.Split('_')[1];
            }
        } 

	    protected override void Awake ()
	    {
	        base.Awake();

            selectionButton.userData = filter;
        }
	}
}
