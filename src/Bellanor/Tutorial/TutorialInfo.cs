/*
 * Defines serializable tutorial event, info and goal records. Each TutorialEvent holds an event
 * name, a info type and a parameter string, and ParseParams turns that string into alpha,
 * animation, highlight and gem values while preparing the display text. TutorialInfoData groups
 * the events shown by one info panel.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;

namespace Bellanor
{
[System.Serializable]
public class TutorialEvent
{
	public eTutorialInfoType tutorialType;
	public string eventName = string.Empty;
	public string additionalParams = string.Empty;

	private string _customText = null;
	private string _formattedText = null;
	/// <summary>
	/// Defaults used when ParseParams finds no matching key; _freeGems stays -1 until a giveGems
	/// value is parsed.
	/// </summary>
	private float _alpha = 0.8f;
    public bool showHighlight = true;
	string _animName = "animation";
	int _freeGems = -1;

	public TutorialEvent() { }

	public float GetAlpha()
	{
		return _alpha;
	}

	public string GetAnimation()
	{
		return _animName;
	}

	public int GetGiveFreeGems()
	{
		return _freeGems;
	}

	public string GetFormattedText()
	{
		return _formattedText;
	}

	public string highLight { get; set; }

	/// <summary>
	/// Non-empty text is wrapped at once, so ParseParams later keeps it rather than loading the
	/// localized text for eventName.
	/// </summary>
	public void SetCustomText(string s)
	{
		_customText = s;
		if (string.IsNullOrEmpty(_customText))
		{
			_formattedText = _customText;
		}
		else
		{
			_formattedText = Utils.ToMultiLineString(_customText, 25, true);
		}
	}

	public string GetCustomText()
	{
		return _customText;
	}

	/// <summary>
	/// Reads entries of the form key=value separated by semicolons. For example,
	/// "a=0.5;anim=idle;giveGems=10" gives alpha 0.5, animation "idle" and 10 gems.
	/// </summary>
	public void ParseParams()
	{
		/*
		 * a= alpha: float
		*/

		if (_formattedText == null)
		{
			_formattedText = Utils.ToMultiLineString(Game.instance.text.GetText(eventName, true, false, false), 25, true);
		}

		if (string.IsNullOrEmpty(additionalParams )) return;

		string[] splitParams = additionalParams.Split( ';' );
		foreach( string s in splitParams )
		{
			string[] param = s.Split( '=' );
			if( param[0] == "a" )
			{
				// The invariant culture makes "0.5" parse the same on every locale; a value that
				// fails to parse sets alpha to 0, not back to 0.8.
				float.TryParse( param[1] , NumberStyles.Float, CultureInfo.InvariantCulture, out _alpha );
			}
			else if (param[0] == "anim")
			{
				_animName = param[1];
			}
            else if(param[0] == "highlight")
            {
                // A bad value sets showHighlight to false, and a bad giveGems value below sets the
                // gems to 0.
                bool.TryParse(param[1], out showHighlight);
            }
			else if (param[0] == "giveGems")
			{
				int.TryParse(param[1], out _freeGems);
			}
		}
	}
}

public class TutorialInfoData
{
	public eTutorialInfoType infoType;
	public List< TutorialEvent > events = new List< TutorialEvent >();

	public TutorialInfoData() { }
}

[System.Serializable]
public class TutorialGoal
{
	public eTutorialEventType eTutorialEventType;
	public string eventName = string.Empty;

	public TutorialGoal()
	{

	}
}
}
