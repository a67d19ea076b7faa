/*
 * Shows the user's city name and a population-over-cap count on a banner, and refreshes the count
 * whenever the city raises its change event, from Start until destruction.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Bellanor;

namespace Bellanor
{
    public class NeighbourBannerControl : Control
    {
        public TextMeshProUGUI topText;
        public Text asianFallbackName;
	    public TextMeshProUGUI descText1;
	    public TextMeshProControl descText2;
	
	    protected override void Start()
	    {
		    base.Start();
		    
		    string name = Game.instance.user.City.GetName();
		    // Names that IsAsianLanguage accepts go into the plain Text field and the other field
		    // is cleared, so only one field shows the name.
		    if (Game.instance.IsAsianLanguage(name))
		    {
			    asianFallbackName.text = name;
			    topText.text = string.Empty;
		    }
		    else
		    {
			    asianFallbackName.text = string.Empty;
			    topText.text = name;
		    }
		    
		    descText1.text = string.Format("{0}:", Game.instance.text.GetText("players"));

		    // OnDestroy removes this handler again, so the city's event stops holding a reference
		    // to a destroyed banner.
		    Game.instance.user.City.callbackContext.onChanges += OnCityChanges;
		    UpdateUI();
	    }
	
	    protected override void OnDestroy()
	    {
		    base.OnDestroy();
		    Game.instance.user.City.callbackContext.onChanges -= OnCityChanges;
	    }
	
	    private void OnCityChanges(object sender, CallbackArgs e)
	    {
		    UpdateUI();
	    }

	    private void UpdateUI()
	    {
		    // A pop of 12 and a cap of 20 show as "12/20".
		    descText2.text = string.Format("{0}/{1}", Game.instance.user.City.pop.ToString(), Game.instance.user.City.cap.ToString());
	    }
    }
}
