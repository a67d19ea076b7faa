/*
 * Plays the power-selection tutorial after hero_pvp_powers is done. Its subject is the first
 * customer whose Story exceeds 1. The cloned prefab is tailored to that hero: two goals get
 * hero-specific event names and the intro text gets the hero's display name. Focus stays forced on
 * the hero until the tutorial finishes.
 */
using System.Linq;
using UnityEngine;

namespace Bellanor
{
	public class hero_pvp_select_power : TutorialChecker
	{
    private Customer _hero;

		public override bool StartTutorial(bool firstTutorialOfSession)
		{
			var heroPvpPowers = Game.instance.data.tutorials["hero_pvp_powers"];
			// This is re-picked on every call. It is null when no customer qualifies, which keeps
			// met false.
			_hero = Game.instance.user.Customers.FirstOrDefault(x => x.Story > 1);
			var met = Game.instance.user.Tutorials.HasFlag(heroPvpPowers.index) &&
                !Game.instance.views.IsInTransition() &&
                WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None &&
                _hero != null;

			if (met)
			{
				// create
				if (!_tutorial)
				{
					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialHeroPvPSelectPower");
					_tutorial.gameObject.name = "TutorialHeroPvPSelectPower";

          	// For a hero uid "x", goal 1 waits for event "xCard" and goal 2 waits for "PvPxCard".
          	_tutorial.goals[1].eventName = _hero.Uid + "Card";
						_tutorial.goals[2].eventName = "PvP" + _hero.Uid + "Card";
						_tutorial.intro[0].SetCustomText(string.Format(
							Game.instance.text.GetText("tutorial_hero_select_power_intro"), _hero.data.name));

            Game.instance.user.ForceFocusHero = _hero.Uid;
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
