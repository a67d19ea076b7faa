/*
 * Plays the hero PvP powers tutorial after start_pvp_battle is flagged done, at level 7 or above,
 * with no view transition or open window layer. It also needs at least one customer whose Story is
 * above zero. The first time it is created, it forces focus onto theor. Once finished, the focus
 * override is reset to an empty string.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class hero_pvp_powers : TutorialChecker
	{
		public override bool StartTutorial(bool firstTutorialOfSession)
		{
			var startPvpBattle = Game.instance.data.tutorials["start_pvp_battle"];
			var met = Game.instance.user.Tutorials.HasFlag(startPvpBattle.index) &&
                Game.instance.user.Level >= 7 &&
                !Game.instance.views.IsInTransition() &&
                WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None &&
                Game.instance.user.Customers.Count(x => x.Story > 0) > 0;

			if (met)
			{
				// create
				if (!_tutorial)
				{
					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialHeroPvPPowers");
					_tutorial.gameObject.name = "TutorialHeroPvPPowers";

          Game.instance.user.ForceFocusHero = "theor";
        }

				_tutorial.Play(data.index, data.hideObjectivesPanel);
			}

			return met;
		}

		public override bool TutorialFinished()
		{
      if (_tutorial.IsFinished) {
        Game.instance.user.ForceFocusHero = string.Empty;
      }
			return _tutorial.IsFinished;
		}
	}
}
