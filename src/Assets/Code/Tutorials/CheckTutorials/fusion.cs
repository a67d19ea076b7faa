/*
 * Decides whether the fusion tutorial should play. Owning any module of family "fusion" counts as
 * already done: the tutorial is cloned, flagged and finished at once, and true is returned.
 * Otherwise it plays when the player is level 6 or higher, on the workshop layout, with no view
 * transition and no UI layer open.
 */
namespace Bellanor
{
    using System.Linq;

    public class fusion : TutorialChecker
    {
        bool _alreadyCompleted;

        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            _alreadyCompleted = 0 < Game.instance.user.Modules.Where(x => x.Family == "fusion").Count();

            if (_alreadyCompleted)
            {
                CreateTuto();
                _tutorial.SetFlag(data.index);
                _tutorial.Finish();
                return true;
            }

            var layout = Game.instance.views.layout;
            var toStartTutorial = Game.instance.user.Level >= 6
                && !Game.instance.views.IsInTransition()
                && WindowManager.instance.currentLayer == WindowStacksManager.UILayer.None
                && layout is LayoutWorkshop;

            if (toStartTutorial)
            {
                CreateTuto();
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }
            return toStartTutorial;
        }

        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }

        /// <summary>
        /// Clones the tutorial only while _tutorial is unset, so both paths share one instance.
        /// </summary>
        void CreateTuto()
        {
            if (!_tutorial)
            {
                _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialFusion");
                _tutorial.gameObject.name = "TutorialFusion";
            }
        }
    }
}
