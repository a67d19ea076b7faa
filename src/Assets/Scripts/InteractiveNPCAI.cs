/*
 * Drives an interactive NPC on the shop floor. Each frame it advances the NPC's default behaviour
 * sequence through NPCBehaviour.Update while the state data is active, and the sequence items call
 * back into it to pick wander paths and switch the speech bubble on and off. While the bubble is
 * on, a click opens a ViewInteractiveNPC, and when that view closes the NPC's OnTalkedToAction can
 * stop the sequence and send it out of the scene. On destroy it records on the NPC that it is out
 * of the scene and the time it left.
 */
using UnityEngine;
using Bellanor.NPC;

namespace Bellanor
{
    public class InteractiveNPCAI : BaseAI
    {
        /// <summary>
        /// Set by TurnOnSpeechBubble and cleared by TurnOffSpeechBubble; OnInputMouseUpAsButton
        /// ignores clicks while it is false.
        /// </summary>
        public bool CanClick { get; set; }

        public InteractiveNPC NPC;
        /// <summary>
        /// Holds this NPC's position in the sequence and its Active flag; once Active is false,
        /// OnUpdate stops advancing the sequence.
        /// </summary>
        public NPCBehaviour.StateData DefaultBehaviourStateData;
        public WaypointGroup WanderingWaypointGroup;

        public InteractiveNPCAI()
        {

        }

        protected override void OnStart()
        {
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Marks the NPC record as gone and stamps the time, using Time.time seconds since
            // startup.
            NPC.InScene = false;
            NPC.LastSpawnTime = Time.time;
        }

        protected override eFloorId GetDefaultFloor()
        {
            return eFloorId.eShop;
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();

            // Both checks are needed: with no NPC, or with the state inactive, the behaviour
            // sequence is not ticked.
            if (NPC != null && DefaultBehaviourStateData.Active)
            {
                NPC.DefaultBehaviour.Update(DefaultBehaviourStateData, Time.deltaTime);
            }
        }

        protected override void OnArrivedAtTarget()
        {
            Debug.Log("arrived at target");
            base.OnArrivedAtTarget();

            // MoveToRandomWaypoint.IsComplete tests for a null path, so clearing it here is what
            // lets the sequence move on after arrival.
            currentPath = null;
        }

        public void PickNewWanderPoint ()
        {
            var initialPos = new Vector2i(_isoX, _isoY);
            // The current tile is passed so the group can choose a waypoint relative to where the
            // NPC stands.
            var waypoint = WanderingWaypointGroup.SelectRandomWaypoint(initialPos);
            var newDestination = new Vector2i(waypoint.IsoPlacement.isoPos.x,waypoint.IsoPlacement.isoPos.y);
            currentPath = floor.FindPath(initialPos, newDestination, this);
        }

        public void TurnOnSpeechBubble(string image)
        {
            CanClick = true;
            _bubble.ScaleIn();
            // Each call adds one handler and TurnOffSpeechBubble removes one, so on and off calls
            // need to be paired to keep a single subscription.
            _bubble.OnClick += OnInputMouseUpAsButton;
            SetSpeechBubbleData(image);
        }

        public void SetSpeechBubbleData(string image, bool useOutline = true, float size = 2)
        {
            _bubble.UpdateInnerImage(image, useOutline);
            // Scales uniformly, so the default size 2 gives (2, 2, 2).
            _bubble.UpdateInnerImageScale(Vector3.one * size);
            _bubble.bubbleImage.color = Color.white;
        }

        public void TurnOffSpeechBubble()
        {
            CanClick = false;
            _bubble.ScaleOut();
            _bubble.OnClick -= OnInputMouseUpAsButton;
        }

        protected override void OnInputMouseUpAsButton ()
        {
            Debug.Log("CanClick: " + CanClick);
            // Clicks are also ignored while any window layer is open.
            if (!CanClick || WindowManager.instance.currentLayer != WindowStacksManager.UILayer.None)
                return;

            var view = Game.instance.views.ViewCreate<ViewInteractiveNPC>();
            view.NPC = NPC;
            // Hooks OnViewClosed so the NPC's talked-to action runs when the player dismisses the
            // view.
            view.OnClose = OnViewClosed;
            view.ViewShow();
        }

        private void OnViewClosed()
        {
            // Only LeaveScene is handled; any other action leaves the NPC running its sequence.
            switch (NPC.OnTalkedToAction)
            {
                case InteractiveNPC.EOnTalkedToAction.LeaveScene:
                    LeaveScene();
                    break;
            }
        }

        private void LeaveScene()
        {
            // Deactivating first means OnUpdate no longer advances the sequence after this point.
            DefaultBehaviourStateData.Active = false;
            GoOutAndDestroy();
        }
    }
}
