/*
 * Plays the PvP equipment-copy tutorial once the setup_pvp_party tutorial is flagged done, no view
 * transition is running and no window layer is open. The first time it is created, it forces hero
 * selection and focus to theor. When the tutorial reports finished, both overrides are cleared and
 * one EquipPvpHeroCopyAllSlots command is sent to the server for each of the five listed heroes.
 */
using UnityEngine;

namespace Bellanor
{
	public class copy_pvp_equipment : TutorialChecker
	{
		public override bool StartTutorial(bool firstTutorialOfSession)
		{
			var setupPvpPartyTutu = Game.instance.data.tutorials["setup_pvp_party"];
			var met = Game.instance.user.Tutorials.HasFlag(setupPvpPartyTutu.index) &&
                !Game.instance.views.IsInTransition() &&
                WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

			if (met)
			{
				// create
				if (!_tutorial)
				{
					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialCopyPvPEquipment");
					_tutorial.gameObject.name = "TutorialCopyPvPEquipment";

          Game.instance.user.ForceSelectHero = "theor";
          Game.instance.user.ForceFocusHero = "theor";
        }

				_tutorial.Play(data.index, data.hideObjectivesPanel);
			}

			return met;
		}

		public override bool TutorialFinished()
		{
			if (_tutorial.IsFinished)
      {
        Game.instance.user.ForceSelectHero = null;
        Game.instance.user.ForceFocusHero = null;

        // Every call that finds the tutorial finished sends all five commands.
        Game.instance.ServerSend("command", "EquipPvpHeroCopyAllSlots", "hero", "theor");
        Game.instance.ServerSend("command", "EquipPvpHeroCopyAllSlots", "hero", "melina");
        Game.instance.ServerSend("command", "EquipPvpHeroCopyAllSlots", "hero", "minh");
        Game.instance.ServerSend("command", "EquipPvpHeroCopyAllSlots", "hero", "garreth");
        Game.instance.ServerSend("command", "EquipPvpHeroCopyAllSlots", "hero", "clovis");
      }

			return _tutorial.IsFinished;
		}
	}
}
