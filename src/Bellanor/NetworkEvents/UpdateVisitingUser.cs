/*
 * Moves the game state machine into a StateVisit built from this event, unless isArchived is set.
 * For an archived user it instead shows an error message using the "visit_inactive" text key.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkEventMetaData()]
    public class UpdateVisitingUser : NetworkEvent
    { 
        [NetworkEventAttributeAlias("isArchived")]
        public bool isArchived;

        public override NetworkEventExecuteResult Execute()
        {
            if(!isArchived)
            {
                // The whole event is passed to StateVisit.
                Game.instance.gameMachine.TransitionTo(new StateVisit(this));
            }
            else
            {
                Game.instance.infoPanel.PushMessage(Game.instance.text.GetText("visit_inactive"), InfoPanel.MessageType.Error);
            }
			return base.Execute();
        }
    }
}
