/*
 * Data-driven NPC script. An NPCBehaviour holds an ordered list of NPCSequenceItem steps, built
 * with the helper methods, and each NPC's StateData records which step that NPC is on.
 * InteractiveNPCAI calls Update every frame; Update ticks the current step and, once IsComplete
 * reports true, Next stops it and starts the following step, going back to the first after the
 * last so the sequence loops. Steps act on the NPC through InteractiveNPCAI methods for pathing,
 * speech bubble and animation. Start runs the first step's setup; Update alone never calls it.
 */
using System;
using System.Collections.Generic;
using Bellanor;
using Bellanor.NPC;
using UnityEngine;

namespace Bellanor.NPC
{
    [Serializable]
    public class NPCBehaviour
    {
        public enum EOnPlayerInteracted
        {
            ContinueSequence,               // simply continue the funcition of this sequence (i.e. play an animation and stop)
            NewBehaviour                    // override default behavioru with new behaviour
        }

        /// <summary>
        /// Entry settings are kept apart from SequenceItems and are not run by Update or Next.
        /// </summary>
        public NPCSequenceItem_EnterScene EnterSceneInstruction;
        public NPCBehaviour OnPlayerInteractedBehaviour;
        public List<NPCSequenceItem> SequenceItems = new List<NPCSequenceItem>();

        /// <summary>
        /// Per-NPC progress only; step fields such as Wait's countdown or PlayAnimation's playing
        /// flag live in the items themselves, so NPCs sharing one behaviour also share those
        /// fields.
        /// </summary>
        public class StateData
        {
            public int SequenceIndex = 0;
            public bool Active = true;       // is this behaviour active?

            public StateData(InteractiveNPCAI ai)
            {
                AI = ai;
            }

            public InteractiveNPCAI AI { get; private set; }
        }

        public void Start(StateData stateData)
        {
            // Indexes without a bounds check, so an empty SequenceItems list throws here.
            SequenceItems[stateData.SequenceIndex].Start(stateData.AI);
        }

        private void Next(StateData stateData)
        {
            var currentItem = SequenceItems[stateData.SequenceIndex];
            if (currentItem != null)
            {
                Debug.Log("Finished current " + currentItem.GetType());
                currentItem.Stop(stateData.AI);
            }

            // Worked example with 3 items: after index 2 finishes the index becomes 3, which is
            // not below 3, so it resets to 0 and item 0 is started again.
            stateData.SequenceIndex++;
            if (stateData.SequenceIndex < SequenceItems.Count)
            {
                currentItem = SequenceItems[stateData.SequenceIndex];
                currentItem.Start(stateData.AI);
            }
            else
            {
                stateData.SequenceIndex = 0;
                Start(stateData);
            }
        }

        public void Update(StateData stateData, float dt)
        {
            var currentItem = SequenceItems[stateData.SequenceIndex];
            if (currentItem != null)
            {
                // Completion is checked before and after ticking, so a step that finishes during
                // this frame advances at once. Steps that are complete from the start, such as
                // ActivateInteraction, are started by Next and only left on the following Update,
                // which means one such step per frame.
                if (!currentItem.IsComplete(stateData.AI))
                {
                    currentItem.Update(stateData.AI, dt);

                    if (currentItem.IsComplete(stateData.AI))
                    {
                        Next(stateData);
                    }
                }
                else
                {
                    Next(stateData);
                }
            }
        }

        #region helper functions

        public void Reset()
        {
            // Clears entry, steps and interaction behaviour so the helper methods can build a new
            // sequence from empty.
            EnterSceneInstruction = null;
            SequenceItems.Clear();
            OnPlayerInteractedBehaviour = null;
        }

        public void EnterSceneAtRandomEntrance()
        {
            EnterSceneInstruction = new NPCSequenceItem_EnterScene();
            EnterSceneInstruction.EntryType = NPCSequenceItem_EnterScene.EEntryType.CHOOSE_RANDOM_ENTRANCE;
        }

        public void MoveToRandomWaypoint()
        {
            SequenceItems.Add(new MoveToRandomWaypoint());
        }

        public void ActivateSpeechBubble(string imageName)
        {
            SequenceItems.Add(new ActivateInteraction(imageName));
        }

        public void DeactivateSpeechBubble()
        {
            SequenceItems.Add(new DeactivateInteraction());
        }

        public void Wait(float waitTime)
        {
            // The duration goes into TimeToWait; the countdown itself starts at the item's Start.
            var wait = new Wait();
            wait.TimeToWait = waitTime;
            SequenceItems.Add(wait);
        }

        /// <summary>
        /// Both overloads copy the names into a new PlayAnimation step, which picks one at random
        /// when it starts, so at least one name is needed.
        /// </summary>
        public void PlayAnimation(List<string> animations)
        {
            var playAnim = new PlayAnimation();
            for (int i = 0; i < animations.Count; i++)
            {
                playAnim.Animations.Add(animations[i]);
            }
            SequenceItems.Add(playAnim);
        }

        public void PlayAnimation(params string[] animationNames)
        {
            var playAnim = new PlayAnimation();
            for (int i = 0; i < animationNames.Length; i++)
            {
                playAnim.Animations.Add(animationNames[i]);
            }
            SequenceItems.Add(playAnim);
        }

        public void PlayResetAnimation(string animationName)
        {
            var playAnim = new PlayAnimation();
            playAnim.Animations.Add(animationName);
            // The step counts as complete at once, so the sequence moves on while the animation is
            // still playing.
            playAnim.EndImmediately = true;
            SequenceItems.Add(playAnim);
        }

        public void ExitScene()
        {
            SequenceItems.Add(new ExitSceneAndDestroy());
        }

        #endregion

        public void RebuildFrom(string json)
        {
            var schematic = MiniJSON.Json.Deserialize(json);
        }
    }

    #region NPC instructions

    [Serializable]
    public class NPCSequenceItem_EnterScene
    {
        public enum EEntryType
        {
            CHOOSE_RANDOM_ENTRANCE,
            TARGET_LOCATION,
            AtStartPosition,
        };

        public EEntryType EntryType;
        public Vector2 TargetLocation = new Vector2();
    }

    [Serializable]
    public class NPCSequenceItem
    {
        public string SequenceItemType;

        public NPCSequenceItem()
        {
            // Stores the runtime type name, for example "Bellanor.NPC.Wait" for a Wait step.
            SequenceItemType = GetType().ToString();
        }

        public virtual void Start(InteractiveNPCAI ai)
        {
        }

        public virtual void Update(InteractiveNPCAI ai, float dt)
        {
        }

        public virtual void Stop(InteractiveNPCAI ai)
        {
        }

        public virtual bool IsComplete(InteractiveNPCAI ai)
        {
            // Steps that do not override this finish as soon as they are started.
            return true;
        }
    }

    [Serializable]
    public class MoveToRandomWaypoint : NPCSequenceItem
    {
        public override void Start(InteractiveNPCAI ai)
        {
            ai.PickNewWanderPoint();
        }

        public override bool IsComplete(InteractiveNPCAI ai)
        {
            // InteractiveNPCAI.OnArrivedAtTarget clears currentPath, which ends this step.
            return ai.currentPath == null;
        }
    }

    [Serializable]
    public class ActivateInteraction : NPCSequenceItem
    {
        /// <summary>
        /// The default is replaced by the constructor argument.
        /// </summary>
        public string ImageName = "icon_quest";

        public ActivateInteraction(string imageName)
        {
            this.ImageName = imageName;
        }

        public override void Start(InteractiveNPCAI ai)
        {
            ai.TurnOnSpeechBubble(ImageName);
        }
    }

    [Serializable]
    public class DeactivateInteraction : NPCSequenceItem
    {
        public override void Start(InteractiveNPCAI ai)
        {
            ai.TurnOffSpeechBubble();
        }
    }

    [Serializable]
    public class Wait : NPCSequenceItem
    {
        public float TimeToWait = 10.0f;
        /// <summary>
        /// The countdown is reloaded from TimeToWait on each Start, so every pass through a looping
        /// sequence waits the full time; with TimeToWait 3 and dt 0.5 the step completes after 6
        /// updates.
        /// </summary>
        private float _timeToWait = 10.0f;

        public override void Start(InteractiveNPCAI ai)
        {
            _timeToWait = TimeToWait;
        }

        public override void Update(InteractiveNPCAI ai, float dt)
        {
            _timeToWait -= dt;
        }

        public override bool IsComplete(InteractiveNPCAI ai)
        {
            return _timeToWait <= 0.0f;
        }
    }

    [Serializable]
    public class PlayAnimation : NPCSequenceItem
    {
        public List<string> Animations = new List<string>();
        public bool EndImmediately = false;
        string _selectedAnimation;
        bool _playing = false;

        public override void Start(InteractiveNPCAI ai)
        {
            _playing = true;
            // The integer Random.Range excludes its upper bound, so any index from 0 to Count - 1
            // can be picked.
            _selectedAnimation = Animations[UnityEngine.Random.Range(0, Animations.Count)];
            // Completion is reported through the callback, which clears _playing.
            ai.PlayAnimation(_selectedAnimation, false, OnAnimationComplete);
        }

        void OnAnimationComplete ()
        {
            _playing = false;
        }

        public override bool IsComplete(InteractiveNPCAI ai)
        {
            if(EndImmediately) return true;
            return ! _playing;
        }
    }

    [Serializable]
    public class ExitSceneAndDestroy : NPCSequenceItem
    {
    }

    #endregion
}
