/*
 * Shows a single tutorial info prefab for one TutorialInfoData and reports when it has finished.
 * data must be set before Init runs, because Init picks the prefab from data.infoType. Init then
 * clones the prefab, copies the flags into it and places it under the window manager's tutorial
 * root. Update reports whether the info has finished, and ShutDown plays its exit animation and
 * destroys it.
 */
using UnityEngine;
using DarkTonic.MasterAudio;

namespace Bellanor
{
public class TutorialGenericInfoPlayer
{
	protected bool _isFirst;
	protected bool _isLast;
	protected TutorialInfo _info;
	protected float _alpha = -1;
	
	public TutorialInfoData data;
	public int index;

	public TutorialGenericInfoPlayer()
    {
	}

	public void Init(bool isFirst, bool isLast, bool forceBlockAll, bool disableAutoComplete)
    {
		// InfoRight, InfoRightBarman and InfoRightCarpenter all use the same right-side prefab.
		switch( data.infoType )
        {
		case eTutorialInfoType.InfoLeft:
			_info = Game.instance.assets.CloneGameObject<TutorialInfo>("info_genericLeft");
			break;
		case eTutorialInfoType.InfoLeftLowBubble:
			_info = Game.instance.assets.CloneGameObject<TutorialInfo>("info_genericLeft_lowBubble");
			break;
		case eTutorialInfoType.InfoRight:
		case eTutorialInfoType.InfoRightBarman:
		case eTutorialInfoType.InfoRightCarpenter:
			_info = Game.instance.assets.CloneGameObject<TutorialInfo>("info_genericRight");
			break;
		default:
			Debug.Assert( false , "wrong enum, see a programmer" );
			break;
		}

		_info.data = data;
		_isFirst = _info.isFirst = isFirst;
		_isLast = _info.isLast = isLast;
		_info.forceBlockAll = forceBlockAll;
		_info.disableAutoComplete = disableAutoComplete;
		// false keeps the prefab's local position, rotation and scale under the new parent rather
		// than its world values.
		_info.transform.SetParent( WindowManager.instance.tutorialObjectsRoot, false );
	}

	public void ShutDown()
    {
		if( _info != null )
        {
			// Destruction runs in the AnimOut callback, so the object stays alive until its exit
			// animation ends.
			_info.AnimOut(() => { Utils.DestroyChildren(_info.transform, true); Game.instance.DestroyObject(_info); });
		}
	}
	
	public bool Update()
    {
		// Requires Init to have run first, since _info is only assigned there.
		return _info.Finished();
	}

	protected void DisableHighLightObject()
    {
		WindowManager.instance.inputBlocker.UnLock();
	}
	
	public void SetAlpha( float alpha )
    {
		_alpha = alpha;
	}
}
}
