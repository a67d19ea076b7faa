/*
 * Runs one tutorial on a GameObject. Play stores the flag index, then either spawns an intro
 * tutorial from a prefab for Update to wait on, or builds players from the serialized intro and
 * help event lists and registers with the navigation view's controller. Update then starts the
 * intro sequence once no blocking window is open and advances through the players one at a time,
 * locking the iso camera while a sequence plays. Finish marks it done and, for a nonzero flag,
 * records completion locally and on the server, queues any outro tutorial and destroys the
 * GameObject.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace Bellanor
{
    public class Tutorial : MonoBehaviour
    {
        [HideInInspector]
        public List<TutorialGoal> goals = new List<TutorialGoal>();

        [HideInInspector]
        public List<TutorialEvent> sequence = new List<TutorialEvent>();

        [HideInInspector]
        public List<TutorialEvent> intro = new List<TutorialEvent>();

        public Tutorial tutorialIntroPrefab;
        Tutorial _tutorialIntro;

        public Tutorial tutorialOutroPrefab;

        public string title;
        public string description;
        public string goal;

        /// <summary>
        /// Seconds TimeDelayTutorial waits after cloning before calling Play, unless it is the
        /// session's first tutorial.
        /// </summary>
        public float timeToStart = 2.0f;

        public bool setServerFlag = true;
        public bool setClientFlag = true;

        /// <summary>
        /// Lets the intro start while a window layer is open; otherwise Update waits for
        /// UILayer.None.
        /// </summary>
        public bool canStartOverFullScreen;
        public bool forceBlockInput;
        /// <summary>
        /// With an empty goals list, finishes as soon as the last player of a sequence completes.
        /// </summary>
        public bool autoFinishIfNoGoal;
        public bool disableAutoComplete;

        /// <summary>
        /// Seconds Update waits after the intro prefab tutorial finishes before destroying it and
        /// building this tutorial's players.
        /// </summary>
        public float afterIntroDelay;
        public bool repeatingTutorial;
        public bool ignoreCurrentLayerHighlight;

        public bool hasFollowUpTriggerTutorial;

        bool _finished;
        bool _introPlayed;
        /// <summary>
        /// Public because TimeDelayTutorial sets it before the intro starts; the end of a sequence
        /// and RestoreCamera clear it.
        /// </summary>
        public bool sequencePlaying;

        /// <summary>
        /// Position of the player being updated in _currentSequencePlayer; -1 means none, which
        /// also holds during PlaySequenceWithDelay's wait.
        /// </summary>
        int _currentEventIndex = -1;

        /// <summary>
        /// Stays -1 until Play or SetFlag, and Update does not start the intro while it is -1;
        /// Finish treats 0 as no flag to record.
        /// </summary>
        int _flagToSet = -1;

        bool _ignoreObjective;

        /// <summary>
        /// Zoom speed restored on the iso camera when a sequence ends or the tutorial is destroyed,
        /// after sequences lowered it to 5.
        /// </summary>
        float _isoCamSpeed = 25;

        float _delayToStartSequence;

        float _afterIntroTimer;

        List<TutorialGenericInfoPlayer> _currentSequencePlayer;

        List<TutorialGenericInfoPlayer> _tutorialIntroPlayers = new List<TutorialGenericInfoPlayer>();
        List<TutorialGenericInfoPlayer> _tutorialHelpPlayers = new List<TutorialGenericInfoPlayer>();


        public bool IsFinished { get { return _finished; } }
        public bool IgnoreObjective { get { return _ignoreObjective; } }

        /// <summary>
        /// An intro prefab is played as its own Tutorial with flag 0, so its Finish neither records
        /// a flag nor destroys it; Update takes care of both.
        /// </summary>
        public void Play(int flagToSet, bool ignoreObjective)
        {
            _flagToSet = flagToSet;
            _ignoreObjective = ignoreObjective;

            if (tutorialIntroPrefab != null)
            {
                _tutorialIntro = Instantiate(tutorialIntroPrefab);
                _tutorialIntro.Play(0, ignoreObjective);
                return;
            }
            PlayInternal();
        }

        void PlayInternal()
        {
            SetupTutorialPlayers(sequence, _tutorialHelpPlayers);
            SetupTutorialPlayers(intro, _tutorialIntroPlayers);

            Game.instance.views.GetLayoutView<ViewNavigation>().tutorialController.tutorial = this;
        }

        public void SetFlag(int flagToSet)
        {
            _flagToSet = flagToSet;
        }

        /// <summary>
        /// Groups events into runs, each becoming one player. A Highlight event joins no run; its
        /// name is written as highLight on every earlier event back to the previous Highlight. An
        /// event whose type differs from the run's last non-highlight event closes the run, and the
        /// following event starts the next one. Example: types A, A, B, C give runs [A, A, B] and
        /// [C].
        /// </summary>
        List<TutorialInfoData> BuildInfosData(List<TutorialEvent> events)
        {
            List<TutorialInfoData> dataInfos = new List<TutorialInfoData>();
            if (events.Count == 0)
                return dataInfos;

            TutorialInfoData currentData = new TutorialInfoData();
            dataInfos.Add(currentData);

            TutorialEvent lastNonHightlightEvent = events[0];
            lastNonHightlightEvent.ParseParams();
            currentData.infoType = lastNonHightlightEvent.tutorialType;
            currentData.events.Add(lastNonHightlightEvent);

            for (int i = 1;i<events.Count;i++)
            {
                TutorialEvent ev = events[i];
                ev.ParseParams();
                // Force previous highlights to highlight the next highlighted object
                if(ev.tutorialType == eTutorialInfoType.Highlight)
                {
                    for(int j = i-1;j>=0;j--)
                    {
                        if (events[j].tutorialType == eTutorialInfoType.Highlight)
                            break;
                        events[j].highLight = ev.eventName;
                    }
                }
                else if (ev.tutorialType != lastNonHightlightEvent.tutorialType)
                {
                    currentData.events.Add(ev);
                    if (i < events.Count - 1)
                    {
                        currentData = new TutorialInfoData();
                        currentData.infoType = events[i + 1].tutorialType;
                        dataInfos.Add(currentData);

                        lastNonHightlightEvent = events[i + 1];
                    }
                    continue;
                }
                else
                {
                    // add the event to this player
                    // if it has the same event info type
                    currentData.events.Add(ev);
                }

                // if it is an highlight event, set the last non highlight event
                if (ev.tutorialType != eTutorialInfoType.Highlight)
                    lastNonHightlightEvent = events[i];
            }

            return dataInfos;
        }

        void SetupTutorialPlayers(List<TutorialEvent> events, List<TutorialGenericInfoPlayer> tutorialPlayers)
        {
            // Clearing first means each PlayInternal call rebuilds both player lists from scratch.
            tutorialPlayers.Clear();

            List<TutorialInfoData> dataInfos = BuildInfosData(events);

            // Now that we have infos data, we can instantiate associated players
            foreach (TutorialInfoData info in dataInfos)
            {
                TutorialGenericInfoPlayer player = new TutorialGenericInfoPlayer();
                player.data = info;
                tutorialPlayers.Add(player);
            }
        }
        
        public void PlayHelpSequence()
        {
            PlaySequenceInternal(_tutorialHelpPlayers);
        }


        /// <summary>
        /// An empty sequence only clears sequencePlaying. Otherwise the index stays -1 until the
        /// coroutine's delay ends, so Update touches no player before the first one is initialized.
        /// </summary>
        void PlaySequenceInternal(List<TutorialGenericInfoPlayer> sequence, float delay = 0.0f)
        {
            if (sequence.Count == 0)
            {
                sequencePlaying = false;
                return;
            }

            _currentSequencePlayer = sequence;

            _delayToStartSequence = delay;
            _currentEventIndex = -1;
            sequencePlaying = true;

            StartCoroutine(PlaySequenceWithDelay());
        }

        IEnumerator PlaySequenceWithDelay()
        {
            yield return new WaitForSeconds(_delayToStartSequence);

            // The first Init argument marks the first player, the second whether it is also the
            // last.
            _currentSequencePlayer[0].Init(true, _currentSequencePlayer.Count == 1, forceBlockInput, disableAutoComplete);

            _currentEventIndex = 0;
            
            if (IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.ForceCameraLock = true;
                IsoCamera.currentIsoCam.zoomSpeed = 5.0f;
            }
        }

        public bool IsPlaying()
        {
            return sequencePlaying;
        }

        public void Update()
        {
            // While an intro prefab tutorial exists, nothing else runs. After it reports finished
            // outside a transition, sequencePlaying is held true and the timer accumulates;
            // example: afterIntroDelay 0.5 at 60 fps waits about 30 frames before PlayInternal.
            if (_tutorialIntro != null)
            {
                bool introFinished = _tutorialIntro.IsFinished;
                if (introFinished && !Game.instance.views.IsInTransition())
                {
                    sequencePlaying = true;

                    if (_afterIntroTimer >= afterIntroDelay)
                    {
                        // The intro's Finish uses flag 0, so it is destroyed explicitly here.
                        _tutorialIntro.Finish();
                        Game.instance.DestroyObject(_tutorialIntro.gameObject);
                        _tutorialIntro = null;
                        PlayInternal();
                    }

                    _afterIntroTimer += Time.deltaTime;
                }

                return;
            }

            // first play the introduction, if not played.
            if (!_introPlayed && _flagToSet != -1)
            {
                    // The intro needs canStartOverFullScreen or no open layer, and no sequential
                    // events running; _introPlayed is set even when the intro list is empty.
                    WindowStacksManager.UILayer curLayer = WindowManager.instance.currentLayer;
                    bool canStart = canStartOverFullScreen || curLayer == WindowStacksManager.UILayer.None;
                    bool startIntro = canStart && !Game.instance.inSequentialEvents;

                    if (startIntro)
                    {
                        PlaySequenceInternal(_tutorialIntroPlayers);
                        _introPlayed = true;
                    }
                return;
            }

            if (_currentEventIndex == -1)
                return;
            

            var player = _currentSequencePlayer[_currentEventIndex];

            bool playerFinished = player.Update();

            if (playerFinished)
            {
                // Moving past the last player ends the sequence and restores camera and
                // background; otherwise the next player is initialized, told whether it is the
                // last.
                ++_currentEventIndex;
                
                // if it's the last event of the sequence
               if (_currentEventIndex == _currentSequencePlayer.Count)
                {
                    _currentEventIndex = -1;

                    sequencePlaying = false;
                    RestoreCamera();
                    WindowManager.instance.inputBlocker.ResetBackgroundOpacity();

                    if (goals.Count == 0 && autoFinishIfNoGoal)
                        Finish();
                }
                else
                {
                    // Initialize next player
                    _currentSequencePlayer[_currentEventIndex].Init(false, _currentEventIndex == _currentSequencePlayer.Count - 1, forceBlockInput, disableAutoComplete);
                }
            }
        }

        public void ResetIntroSequence()
        {
            // Lets Update play the intro again on a later frame; name_city uses this when it
            // reopens its popup.
            _introPlayed = false;
        }

        public void RestoreCamera()
        {
            sequencePlaying = false;
            if (IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.ForceCameraLock = false;
                IsoCamera.currentIsoCam.zoomSpeed = _isoCamSpeed;
            }
        }

        void OnDestroy()
        {
            if(IsoCamera.currentIsoCam != null)
            {
                IsoCamera.currentIsoCam.ForceCameraLock = false;
                IsoCamera.currentIsoCam.zoomSpeed = _isoCamSpeed;
            }

            // destroy all players gameobjects
            foreach (TutorialGenericInfoPlayer player in _tutorialHelpPlayers)
            {
                player.ShutDown();
            }
            foreach (TutorialGenericInfoPlayer player in _tutorialIntroPlayers)
            {
                player.ShutDown();
            }

            _tutorialHelpPlayers.Clear();
            _tutorialIntroPlayers.Clear();
        }

        /// <summary>
        /// Logs analytics and attribution events under the given name, then sets the flag on the
        /// server and in the user's local flags as requested.
        /// </summary>
        public static void SetTutorialDone(int index, string name, bool setServerFlag, bool setClientFlag)
        {
            Analytics.LogEvent("Tutorials:"+name+":Done");
            AppsFlyerWrapper.TrackTutorialComplete(name);

            if (setServerFlag)
                Game.instance.ServerSend("command", "SetTutorial" , "flag", index , "value", true);

            if (setClientFlag)
                Game.instance.user.Tutorials.SetFlag(index, true);
        }

        public void Finish()
        {
            _finished = true;

            // With flag 0 only _finished changes and the object stays; any other value, including
            // -1 when neither Play nor SetFlag ran, records completion, queues the outro and
            // destroys this GameObject.
            if (_flagToSet != 0)
            {
                SetTutorialDone(_flagToSet, name, setServerFlag, setClientFlag);
                InstantiateOutroTutorial();
                Game.instance.DestroyObject(this.gameObject);
            }
        }

        public void Reset()
        {
            // Clears the finished and intro state so Update replays the intro on a later frame.
            _finished = false;
            _currentEventIndex = 0;

            _introPlayed = false;
            sequencePlaying = false;
        }

        public bool HasPlayedIntro()
        {
            return _introPlayed;
        }

        public void InstantiateOutroTutorial()
        {
            if (tutorialOutroPrefab != null)
            {
                ViewTutorial viewtutorial = Game.instance.views.GetLayoutView<ViewTutorial>();

                // Looks for a class in the Bellanor namespace named like the outro prefab; without
                // one a plain TimeDelayTutorial is used, which loads the asset of that same name.
                System.Type type = System.Type.GetType("Bellanor." + tutorialOutroPrefab.name);
                var tutorialOutro = (type == null) ? new TimeDelayTutorial() : (System.Activator.CreateInstance(type) as TimeDelayTutorial);
	            tutorialOutro.SetName(tutorialOutroPrefab.name);
	            tutorialOutro.name = tutorialOutroPrefab.name;

                viewtutorial.InsertTutorial(tutorialOutro);
            }
        }
    }
}
