/*
 * Plays the PvP party setup tutorial after go_in_pvp is flagged done, at level 7 or above, with no
 * view transition or open window layer. The first time it is created, it forces selection and
 * focus to theor and allows entering PvP. Finishing clears all three overrides.
 */
using UnityEngine;

namespace Bellanor
{
	public class setup_pvp_party : TutorialChecker
	{
		public override bool StartTutorial(bool firstTutorialOfSession)
		{	
			var goPvpTutu = Game.instance.data.tutorials["go_in_pvp"];
			var met = Game.instance.user.Tutorials.HasFlag(goPvpTutu.index) &&
                Game.instance.user.Level >= 7 &&
                !Game.instance.views.IsInTransition() &&
                WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

			if (met)
			{
				// create
				if (!_tutorial)
				{
					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialSetupPvPParty");
					_tutorial.gameObject.name = "TutorialSetupPvPParty";

          Game.instance.user.ForceSelectHero = "theor";
          Game.instance.user.ForceFocusHero = "theor";
          Game.instance.user.ForceCanGoInPvP = true;
        }

				_tutorial.Play(data.index, data.hideObjectivesPanel);
			}

			return met;
		}

		public override bool TutorialFinished()
		{
      if (_tutorial.IsFinished) {
        Game.instance.user.ForceSelectHero = null;
        Game.instance.user.ForceFocusHero = null;
        Game.instance.user.ForceCanGoInPvP = false;
      }
			return _tutorial.IsFinished;
		}
	}
}
