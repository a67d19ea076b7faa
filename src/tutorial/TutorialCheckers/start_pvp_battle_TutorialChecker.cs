/*
 * Plays the PvP battle tutorial once copy_pvp_equipment is flagged done and the UI is idle. The
 * first time it is created, it sets ForceCanStartPvPBattle. If the game state machine is currently
 * in StatePvP, it also activates the PvP match button. TutorialFinished only reports the tutorial
 * state and resets nothing.
 */
using UnityEngine;

namespace Bellanor
{
	public class start_pvp_battle : TutorialChecker
	{
		public override bool StartTutorial(bool firstTutorialOfSession)
		{
			var copyPvpEquipmentTutu = Game.instance.data.tutorials["copy_pvp_equipment"];
			var met = Game.instance.user.Tutorials.HasFlag(copyPvpEquipmentTutu.index) &&
                !Game.instance.views.IsInTransition() &&
                WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None;

			if (met)
			{
				if (!_tutorial)
				{
					_tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialStartPvPBattle");
					_tutorial.gameObject.name = "TutorialStartPvPBattle";

          if (Game.instance.gameMachine.InIn<StatePvP>())
						Game.instance.gameMachine.GetState<StatePvP>().manager.ActicatePvPMatchButton();

					Game.instance.user.ForceCanStartPvPBattle = true;
        }

				_tutorial.Play(data.index, data.hideObjectivesPanel);
			}
			return met;
		}

		public override bool TutorialFinished()
		{
			return _tutorial.IsFinished;
		}
	}
}
