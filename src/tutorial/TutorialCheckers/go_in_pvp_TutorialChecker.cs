/*
 * Plays the go-in-PvP tutorial once clovis is unlocked, the user is level 7 or higher and the UI
 * is idle. The first time it is created, it allows entering PvP and refreshes the navigation
 * control's visibility so the change shows at once. On finish it forces hero selection to theor.
 */
using UnityEngine;

namespace Bellanor
{
	public class go_in_pvp : TutorialChecker
	{
		/// <summary>
		/// The customer is looked up once and then reused by later calls.
		/// </summary>
		private Customer _clovis;

		public override bool StartTutorial(bool firstTutorialOfSession)
		{
			if (_clovis == null)
			{
				_clovis = Game.instance.user.FindCustomerByUid("clovis");
			}

			var met = !_clovis.Locked &&
								Game.instance.user.Level >= 7 &&
                !Game.instance.views.IsInTransition() &&
                WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

			if (met)
			{
				// create
				if (!_tutorial)
				{
					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialGoInPvP");
					_tutorial.gameObject.name = "TutorialGoInPvP";

          Game.instance.user.ForceCanGoInPvP = true;
          Game.instance.views.GetLayoutView<ViewNavigation>().GetNavigationControl().UpdateVisibility();
				}

				_tutorial.Play(data.index, data.hideObjectivesPanel);
			}

			return met;
		}

		public override bool TutorialFinished()
		{
			if (_tutorial.IsFinished)
			{
        Game.instance.user.ForceSelectHero = "theor";
			}

			return _tutorial.IsFinished;
		}
	}
}
