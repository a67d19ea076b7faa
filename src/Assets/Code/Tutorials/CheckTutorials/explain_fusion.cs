/*
 * Plays the fusion explanation tutorial when the player is level 6 or higher, on the workshop
 * layout, outside a view transition, and has startExplainFusionTuto set. The tutorial object is
 * cloned once and replayed on later qualifying calls.
 */
namespace Bellanor
{
    public class explain_fusion : TutorialChecker
    {
        public override bool StartTutorial(bool firstTutorialOfSession)
        {
            var layout = Game.instance.views.layout;
            var toStartTutorial = Game.instance.user.Level >= 6
                && !Game.instance.views.IsInTransition()
                && layout is LayoutWorkshop
                && Game.instance.user.startExplainFusionTuto;

            if (toStartTutorial)
            {
                if (!_tutorial)
                {
                    _tutorial = Game.instance.assets.CloneGameObject<Tutorial>("TutorialExplainFusion");
                    _tutorial.gameObject.name = "TutorialExplainFusion";
                    // Cleared only when the tutorial is first cloned, not on each replay.
                    Game.instance.user.ForceCanUpgradeModule = string.Empty;
                }
                _tutorial.Play(data.index, data.hideObjectivesPanel);
            }

            return toStartTutorial;
        }

        /// <summary>
        /// Reads _tutorial, which only StartTutorial assigns, so a successful start must come
        /// first.
        /// </summary>
        public override bool TutorialFinished()
        {
            return _tutorial.IsFinished;
        }
    }
}
