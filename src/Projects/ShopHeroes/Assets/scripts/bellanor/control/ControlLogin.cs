/*
 * Loading screen control that drives a progress slider and status text. It loads a random splash
 * sprite asynchronously, shows it once ready and cycles through localized loading tips.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Bellanor
{
public class ControlLogin : Control
{
	public Slider 			statusSlider;
	public TextMeshProUGUI	statusText;
	public TextMeshProUGUI	versionText;
	public ButtonController	tipsButton;			
	public TextMeshProUGUI 	tipsText;
	public TextMeshProUGUI 	tipsTitleText;
	public int				tipsIndex;
	public Text 			copyRightText;
	
	public Image			splashImage;
	public Image			webGlBeta;
	
	public int				spashCount	= 4;
	
	private bool 	_loaded;
	private ResourceRequest splashRequest;
	private Sprite _initialSprite;
	
	public bool	IsLoaded
	{
		get
		{
			return _loaded;
		}
	}
	
	protected override void Awake ()
	{
		base.Awake();

		_initialSprite = splashImage.sprite;

		// The integer Random.Range excludes its upper bound, so a count of 4 loads Splash1 to
		// Splash3.
		splashRequest = Resources.LoadAsync<Sprite>("Textures/Splash" + Random.Range(1, spashCount));

		tipsButton.onClick.AddListener(OnTips);
		copyRightText.text = Application.identifier.Equals(BuildSettings.GetStorefrontBundleId(eStorefront.Huawei)) ? "著作权人：示例游戏工作室" : string.Empty;
		
	}

	protected override void Shutdown()
	{
		base.Shutdown();


		// Only the asynchronously loaded sprite is unloaded; the initial sprite is left alone.
		if(this.splashImage.sprite!=this._initialSprite)
		{
			Sprite oldSprite				= this.splashImage.sprite;
			this.splashImage.sprite			= null;
			Resources.UnloadAsset(oldSprite);
		}

		tipsButton.onClick.RemoveListener(OnTips);
	}

	public void Update()
	{
		// Once the splash has been swapped in, Update does nothing more.
		if(this.splashImage.sprite!=this._initialSprite)
		{
			return;
		}

		if(splashRequest!=null && this.splashRequest.isDone)
		{
			this.splashImage.sprite	= this.splashRequest.asset as Sprite;
			this.splashRequest		= null;
			_loaded					= true;
		}
	}

	public void OnTips()
	{
		if (tipsIndex != 0)
		{
			tipsIndex++;
			SetTips();
		}
		else
		{
			// The first tap picks a random tip from 1 to 10, and later taps advance by one.
			tipsIndex = UnityEngine.Random.Range(1, 11);
			SetTips();
		}
		
	}
	
	void SetTips()
	{
		tipsText.text = Game.instance.text.GetText("loading_tip_" + tipsIndex + "");
		// A result starting with "[" restarts the cycle at tip 1.
		if (tipsText.text.StartsWith("["))
		{
			tipsIndex = 1;
			tipsText.text = Game.instance.text.GetText("loading_tip_" + tipsIndex + "");
		}	
	}
	
	public void SetProgress(float value)
	{
		statusSlider.value = value;
	}

	public void SetText(string text)
	{
		// Null or empty text leaves the current status unchanged.
		if(!string.IsNullOrEmpty(text) )
			statusText.text = text;
	}
}
}
