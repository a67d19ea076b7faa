/*
 * Plays game sound effects and music through Master Audio, mapping enum ids to Master Audio sound
 * group names and bus names. Start fills the lookup tables and then resolves bus objects from
 * them. Update waits until the user exists, no layout transition is running and the workshop
 * layout is showing; until that happens every play call returns nothing. After that, each frame
 * keeps the current layout's ambiance playing and sometimes brings in navigation music. The
 * ambiance and the priority music are tracked by separate results, so they can play at the same
 * time, and both draw their ids from the ambiance bank.
 */
using System.Collections;
using System.Collections.Generic;
using DarkTonic.MasterAudio;
using UnityEngine;

namespace Bellanor
{
    /** 
        Our game soundmanager mostly based around master audio system, using its variation system and buses systems, since we might have sounds that have many variation of the same sound,
        we play a specific variation by calling play sound + specifying the variation we want to play. If the sound cannot be played (typo error or something)
        we try to play the fallback sound when one is given.
    */
    public class SoundManager : MonoBehaviour
    {
        /// <summary>
        /// Enum values are used as array indexes in InitBuses, so they must stay 0 to Count-1 in
        /// declared order, each with a matching entry in _SoundBusBank.
        /// </summary>
        enum eSoundBusId
        {
            eSoundBus1,
            eSoundBus2,
            eSoundBus3,
            eSoundBus4,
        }

        /// <summary>
        /// Same rule as eSoundBusId: each value must be numbered from 0 and have a name in
        /// _MusicBusBank.
        /// </summary>
        enum eMusicBusId
        {
            eMusicBus,
            eAmbianceBus
        }

        /*
        Debug
        */
        public bool disableAll;
        /// <summary>
        /// Bus names keyed by enum; InitBuses uses the entry count as the bus array length.
        /// </summary>
        private Dictionary<eSoundBusId, string> _SoundBusBank = new Dictionary<eSoundBusId, string>();
        private Dictionary<eMusicBusId, string> _MusicBusBank = new Dictionary<eMusicBusId, string>();

        /*
        Audio Setting Variables
        */
        bool _initialized = false;
        /// <summary>
        /// Written only by the mute and volume methods below; they hold what was last applied, not
        /// values read back from Master Audio.
        /// </summary>
        bool _isSoundOff, _isMusicOff;
        float _soundVolume, _musicVolume;

        /*
        Variation Sound Banks
        */
        Dictionary<eSoundId, string> _soundBanks = new Dictionary<eSoundId, string>();
        /// <summary>
        /// Used both by PlayAmbiance and by PlayMusicWithPriority, so music ids and ambiance ids
        /// share this one table.
        /// </summary>
        Dictionary<eMusicId, string> _ambianceMusicBanks = new Dictionary<eMusicId, string>();

        //*******************************
        //***           GET           ***
        //*******************************
        public bool isSoundOff { get { return _isSoundOff; } }
        public bool isMusicOff { get { return _isMusicOff; } }
        public float soundVolume { get { return _soundVolume; } }
        public float musicVolume { get { return _musicVolume; } }

        //***********************************
        //*** INITIALIZATION  / UPDATE    ***
        //***********************************

        void Start()
        {
            // InitBanks must run first because InitBuses sizes its arrays from the bank counts and
            // looks up names by enum.
            InitBanks();
            InitBuses();

            // The timer only counts down once the manager is initialized, so the first navigation
            // music check comes about 2 seconds after initialization.
            randomTimer = 2f;
            alterned = false;

            // previousView is left null here, so the first ambiance update always sees a view
            // change and starts the layout's ambiance.
            currentView = Game.instance.views.layout;
            currentPriority = eMusicPriority.low;

            // Mutes the whole mixer; the play methods also return early when disableAll is set.
            if (disableAll)
            {
                MasterAudio.MixerMuted = true;
            }
        }

        /*
            To initialize sound we bind an id(s) in our enum to a sound name in our MA system
        */

        void InitBanks()
        {
            // The mapping is many to one: different ids may name the same group, such as
            // CompleteQuest and CraftingComplete, or CollectQuestReward and CollectCoins.
            _soundBanks[eSoundId.eSFX_CardListOpen] = "SFX_HUD_CardList_Open";
            _soundBanks[eSoundId.eSFX_CardListClose] = "SFX_HUD_CardList_Close";
            _soundBanks[eSoundId.eSFX_CraftingStart] = "SFX_HUD_Crafting_Start";
            _soundBanks[eSoundId.eSFX_CraftingComplete] = "SFX_HUD_Crafting_Complete";
            _soundBanks[eSoundId.eSFX_ModuleStart] = "SFX_Gameplay_Shop_Upgrade_Module_Start";
            _soundBanks[eSoundId.eSFX_ModuleComplete] = "SFX_Gameplay_Shop_Upgrade_Module_Done";

            _soundBanks[eSoundId.eSFX_MenuOpen] = "SFX_HUD_Menu_Open";
            _soundBanks[eSoundId.eSFX_MenuClose] = "SFX_HUD_Menu_Close";
            _soundBanks[eSoundId.eSFX_Bubble] = "SFX_Gameplay_Character_ItemBubble_01";
            _soundBanks[eSoundId.eSFX_InvalidOperation] = "SFX_HUD_InvalidOperation";
            _soundBanks[eSoundId.eSFX_TavernHeroSelect] = "SFX_Gameplay_Tavern_HeroesSelect";
            _soundBanks[eSoundId.eSFX_GenericItemSelect] = "SFX_Shop_GenericItemSelect";
            _soundBanks[eSoundId.eSFX_GenericItemRelease] = "SFX_Shop_GenericItemRelease";
            _soundBanks[eSoundId.eSFX_MissionLocations] = "SFX_Mission_Locations";
            _soundBanks[eSoundId.eSFX_ShopSelections] = "SFX_Shop_Selections";
            _soundBanks[eSoundId.eSFX_ResourceCollect] = "SFX_Shop_Resource_Collect";
            _soundBanks[eSoundId.eSFX_BuildingLevelup] = "SFX_Gameplay_Building_Levelup";

            _soundBanks[eSoundId.eSFX_GenericClick] = "SFX_Menu_Select_Main_01";

            _soundBanks[eSoundId.eSFX_CharacterLevelup] = "SFX_Gameplay_LevelUp";
            _soundBanks[eSoundId.eSFX_StartQuest] = "SFX_Gameplay_Start_Quest";
            _soundBanks[eSoundId.eSFX_CompleteQuest] = "SFX_HUD_Crafting_Complete";
            _soundBanks[eSoundId.eSFX_CollectQuestReward] = "SFX_Gameplay_WorldMap_BuyUpgrades_Coins";
            _soundBanks[eSoundId.eSFX_FireWorker] = "SFX_Shop_FireWorker";
            _soundBanks[eSoundId.eSFX_HireWorker] = "SFX_Shop_HireWorker";
            _soundBanks[eSoundId.eSFX_HeroXpTweener] = "SFX_HUD_XPGained_Lp";
            _soundBanks[eSoundId.eSFX_AchievementUnlock] = "SFX_HUD_Achievement_Unlock";
            _soundBanks[eSoundId.eSFX_ChatNotification] = "SFX_HUD_ChatNotification";
            _soundBanks[eSoundId.eSFX_SaleNotification] = "SFX_HUD_SaleNotification";

            _soundBanks[eSoundId.eSFX_CharacterEquip] = "SFX_HUD_Character_Equip";

            _soundBanks[eSoundId.eSFX_CollectCoins] = "SFX_Gameplay_WorldMap_BuyUpgrades_Coins";
            _soundBanks[eSoundId.eSFX_CollectGems] = "SFX_Gameplay_WorldMap_BuyUpgrades_Gems";

            _soundBanks[eSoundId.eSFX_ChestOpen] = "SFX_HUD_Chest_Open";

            _soundBanks[eSoundId.eSFX_Compliment] = "SFX_Compliment";

            _soundBanks[eSoundId.eSFX_DialogTransaction] = "SFX_Gameplay_Shop_Transaction";
            _soundBanks[eSoundId.eSFX_DialogDiscount] = "SFX_Gameplay_Shop_Discount";
            _soundBanks[eSoundId.eSFX_DialogSuggest] = "SFX_Gameplay_Shop_Suggest";
            _soundBanks[eSoundId.eSFX_DialogSurcharge] = "SFX_Gameplay_Shop_Surcharge";
            _soundBanks[eSoundId.eSFX_TutorialComplete] = "SFX_Tutorial_Complete";

            _soundBanks[eSoundId.eSFX_GoCity] = "SFX_HUD_CityMapIcon";
            _soundBanks[eSoundId.eSFX_GoTavern] = "SFX_HUD_TavernIcon";
            _soundBanks[eSoundId.eSFX_GoTrade] = "SFX_HUD_BalanceIcon";
            _soundBanks[eSoundId.eSFX_GoShop] = "SFX_HUD_ShopIcon";
            _soundBanks[eSoundId.eSFX_RouletteTick] = "SFX_HUD_Roulette_Tick";
            _soundBanks[eSoundId.eSFX_Celebration2] = "SFX_HUD_Celebration_2";

            _soundBanks[eSoundId.eSFX_TrashItem] = "SFX_Gameplay_Trash_Item";

            // This effect uses the same group as eMusic_QuestFailure in the ambiance table.
            _soundBanks[eSoundId.eSFX_Failure] = "MU_Gameplay_Feedback_BackFromQuest_Failure";

            _soundBanks[eSoundId.eSFX_FusionStart] = "SFX_HUD_Cauldron_Fusion_Start";
            _soundBanks[eSoundId.eSFX_FusionSuccessful] = "SFX_HUD_Cauldron_Fusion_Successful";
            _soundBanks[eSoundId.eSFX_FusionFailed] = "SFX_HUD_Cauldron_Fusion_Failed";
            _soundBanks[eSoundId.eSFX_FusionEnd] = "SFX_HUD_Cauldron_Fusion_End";

            _soundBanks[eSoundId.eSFX_PveOpen] = "SFX_Gameplay_WorldMap_City_Raids_Event";
            _soundBanks[eSoundId.eSFX_PveGainReward] = "SFX_Gameplay_WorldMap_City_Raids_Event_Reward_Obtained";
           
            _soundBanks[eSoundId.eSFX_StoreItem] = "SFX_Gameplay_StoreItem";
            _soundBanks[eSoundId.eSFX_BagOpen] = "SFX_Bag_Open";

            _soundBanks[eSoundId.eSFX_PvPBuffSkill] = "SFX_PvP_BuffSkill";
            _soundBanks[eSoundId.eSFX_PvPDebuffSkill] = "SFX_PvP_DebuffSkill";
            _soundBanks[eSoundId.eSFX_PvPItemBreak] = "SFX_PvP_ItemBreak";

            _soundBanks[eSoundId.eSFX_Explosion] = "SFX_Explosion";
            _soundBanks[eSoundId.eSFX_Kick] = "SFX_Kick";
            _soundBanks[eSoundId.eSFX_MagicBlast] = "SFX_Magic_Blast";
            _soundBanks[eSoundId.eSFX_MultipleHit] = "SFX_Multiple_Hit";
            _soundBanks[eSoundId.eSFX_SmokeBombSlash] = "SFX_SmokeBombSlash";

            _soundBanks[eSoundId.eSFX_Arrow] = "SFX_Arrow";
            _soundBanks[eSoundId.eSFX_KnifeThrow] = "SFX_Knife_Throw";
            _soundBanks[eSoundId.eSFX_Lightning] = "SFX_Lightning";
            _soundBanks[eSoundId.eSFX_MusicalHit] = "SFX_Musical_Hit";
            _soundBanks[eSoundId.eSFX_Slash] = "SFX_Slash";
            _soundBanks[eSoundId.eSFX_Smash] = "SFX_Smash";

            _soundBanks[eSoundId.eSFX_BattleReady] = "SFX_Ambiance_BattleReady_Short";
            _soundBanks[eSoundId.eSFX_PvpVictory] = "SFX_Gameplay_Battle_Victory";
            _soundBanks[eSoundId.eSFX_PvpFailure] = "SFX_Gameplay_Battle_Failure";

            // Names ending in LP are started by PlayAmbiance and restarted by UpdateRandomAmbiance
            // whenever they stop.
            _ambianceMusicBanks[eMusicId.eMusic_City] = "SFX_Ambiance_WorldMap_LP";
            _ambianceMusicBanks[eMusicId.eMusic_Tavern] = "SFX_Ambiance_Tavern_LP";
            _ambianceMusicBanks[eMusicId.eMusic_ChestAmbiance] = "SFX_Ambiance_Cavern_Torch";
            _ambianceMusicBanks[eMusicId.eMusic_Navigation] = "MU_Gameplay_Navigation";
            _ambianceMusicBanks[eMusicId.eMusic_QuestSuccess] = "MU_Gameplay_Feedback_BackFromQuest_Success";
            _ambianceMusicBanks[eMusicId.eMusic_QuestFailure] = "MU_Gameplay_Feedback_BackFromQuest_Failure";
            _ambianceMusicBanks[eMusicId.eMusic_StartQuest] = "MU_Gameplay_Feedback_SendToQuest";
            _ambianceMusicBanks[eMusicId.eMusic_PvpBattle] = "SFX_Ambiance_Battle";
            _ambianceMusicBanks[eMusicId.eMusic_PvpBattlePreparation] = "SFX_Ambiance_BattlePreparation";

            _SoundBusBank[eSoundBusId.eSoundBus1] = "soundBus1";
            _SoundBusBank[eSoundBusId.eSoundBus2] = "soundBus2";
            _SoundBusBank[eSoundBusId.eSoundBus3] = "soundBus3";
            _SoundBusBank[eSoundBusId.eSoundBus4] = "soundBus4";
           
            _MusicBusBank[eMusicBusId.eAmbianceBus] = "ambianceBus";
            _MusicBusBank[eMusicBusId.eMusicBus] = "musicBus";
        }

        /// <summary>
        /// Each array index matches an enum value, so _soundBuses[0] is the bus named for
        /// eSoundBus1.
        /// </summary>
        GroupBus[] _soundBuses;
        GroupBus[] _musicBuses;

        void InitBuses()
        {
            _soundBuses = new GroupBus[_SoundBusBank.Count];
            _musicBuses = new GroupBus[_MusicBusBank.Count];

            for (int i = 0; i < _SoundBusBank.Count; i++)
            {
                // Casting i to the enum depends on the enum values running 0 to Count-1; a gap in
                // the enum would break the dictionary lookup.
                _soundBuses[i] = MasterAudio.GrabBusByName(_SoundBusBank[(eSoundBusId)i]);
            }

            for (int i = 0; i < _MusicBusBank.Count; i++)
            {
                _musicBuses[i] = MasterAudio.GrabBusByName(_MusicBusBank[(eMusicBusId)i]);
            }
        }

        //***********************************
        /*** PLAY SOUND / MUSIC            ***/
        //***********************************

        /*
            PlaySound function take a required sound id, an optionnal variation and
            a fall back sound in case the main is not found or could not be played.

            PlaySound return a MasterAudio PlaySoundResult
        */
        public PlaySoundResult PlaySound(eSoundId id, string variation = null, eSoundId fallbackSound = eSoundId.eInvalidSoundId, float volume = 1, float pitch = 1)
        {
            // Both early exits return null, so callers must accept a null result, including calls
            // made before initialization ends.
            if (disableAll) return null;
            if (!_initialized) return null;

            // An unknown id with a fallback plays the fallback directly, without the requested
            // variation or a delay.
            if (!_soundBanks.ContainsKey(id))
            {
                if (fallbackSound == eSoundId.eInvalidSoundId)
                {
                    Debug.Assert(false, "Sound not found : {0}", id);
                }
                else
                {
                    Debug.Assert(_soundBanks.ContainsKey(fallbackSound), "Fallback sound not valid " + fallbackSound);
                    return MasterAudio.PlaySound(_soundBanks[fallbackSound], volume, pitch);
                }
            }

            // The fourth argument is a delay of 0; the variation name picks one variation of the
            // group, and null leaves the choice to Master Audio.
            PlaySoundResult pResult = MasterAudio.PlaySound(_soundBanks[id], volume, pitch, 0, variation);
            // A null result is taken as a failed play, and the fallback is tried if one was given.
            if (pResult == null)
            {
                if (fallbackSound != eSoundId.eInvalidSoundId) pResult = MasterAudio.PlaySound(_soundBanks[fallbackSound], volume, pitch);
            }
            return pResult;
        }

        /*
            PlayDelayedSound is a coroutine wrapper for our playsound function
        */
        public IEnumerator PlayDelayedSound(float waitForSeconds, eSoundId id, string variation = null, eSoundId fallbackSound = eSoundId.eInvalidSoundId, float volume = 1, float pitch = 1)
        {
            // The initialization and disable checks run when the wait ends, not when the coroutine
            // starts, and the coroutine must be run with StartCoroutine to do anything.
            yield return new WaitForSeconds(waitForSeconds);
            PlaySound(id, variation, fallbackSound, volume, pitch);
        }

        /*
            Ambiance is used for constant layout music (chest/city/tavern).
        */
        public void PlayAmbiance(eMusicId id)
        {
            if (disableAll) return;
            if (!_initialized) return;
            // An id with no entry, such as the invalid id that findMusicIdFromView returns for
            // unmapped layouts, plays nothing and leaves currentAmbiance unchanged.
            if (_ambianceMusicBanks.ContainsKey(id))
            {
                // Kept so UpdateRandomAmbiance can stop it when the layout changes or restart it
                // once it stops.
                currentAmbiance = MasterAudio.PlaySound(_ambianceMusicBanks[id]);
            }
            else
            {
                Debug.Assert(!_ambianceMusicBanks.ContainsKey(id), "ambiance id not valid : " + id);
            }
        }
       
        /// <summary>
        /// Separate from currentAmbiance; this holds the priority music only.
        /// </summary>
        private PlaySoundResult currentMusic;
        private eMusicPriority currentPriority;

        /*
            Play music depending on priority. Higher priority override lower one's.
        */
        public PlaySoundResult PlayMusicWithPriority(eMusicId id, eMusicPriority priority)
        {
            if (disableAll) return null;
            if (!_initialized) return null;

            // Equal priority also replaces the track. For example, medium navigation music playing
            // and a new medium request stops it and starts the new one, while a low request leaves
            // it playing.
            if (currentMusic != null && currentMusic.ActingVariation.IsPlaying && currentPriority <= priority)
            {
                currentMusic.ActingVariation.Stop();
                // id must be a key of _ambianceMusicBanks; the dictionary indexer throws for any
                // other id.
                currentMusic = MasterAudio.PlaySound(_ambianceMusicBanks[id]);
                currentPriority = priority;
            }
            else if (currentMusic == null || !currentMusic.ActingVariation.IsPlaying)
            {
                // With nothing playing, any priority starts, so a low request can begin after a
                // high track has ended.
                currentMusic = MasterAudio.PlaySound(_ambianceMusicBanks[id]);
                currentPriority = priority;
            }
            // When the request is refused, the returned result is the track that is still playing,
            // not the one that was asked for.
            return currentMusic;
        }

        /// <summary>
        /// Advances soundToPlay one step per frame until it ends, then calls onComplete; the values
        /// soundToPlay yields are not passed on to Unity.
        /// </summary>
        IEnumerator PlayWithCallback(IEnumerator soundToPlay, System.Action onComplete)
        {
            while (soundToPlay.MoveNext())
            {
                yield return null;
            }
            onComplete();
            yield break;
        }

        //***********************************
        /*** TOGGLE SOUND / MUSIC          ***/
        //***********************************

        public void MuteUnmuteSoundBuses(bool toggle)
        {
            // Uses the busName of each GroupBus resolved at Start; the mute applies by name
            // through Master Audio.
            foreach (var bus in _soundBuses)
            {
                if (toggle) MasterAudio.MuteBus(bus.busName);
                else MasterAudio.UnmuteBus(bus.busName);
            }
            // true means muted, so isSoundOff reflects the last toggle applied.
            _isSoundOff = toggle;
        }

        public void MuteUnmuteMusicBuses(bool toggle)
        {
            foreach (var bus in _musicBuses)
            {
                if (toggle) MasterAudio.MuteBus(bus.busName);
                else MasterAudio.UnmuteBus(bus.busName);
            }
            _isMusicOff = toggle;
        }

        //***********************************
        /*** UPDATE SOUND / MUSIC          ***/
        //***********************************

        public void UpdateSoundVolume(float volume)
        {
            // Out-of-range input is clamped before use, so 1.4 becomes 1 and -0.2 becomes 0, and
            // that clamped value is the one stored.
            volume = Mathf.Clamp(volume, 0f, 1f);

            foreach (var bus in _soundBuses)
            {
                MasterAudio.SetBusVolumeByName(bus.busName, volume);
            }
            _soundVolume = volume;
        }

        public void UpdateMusicVolume(float volume)
        {
            // Same clamping as the sound volume; every music bus receives one shared level.
            volume = Mathf.Clamp(volume, 0f, 1f);

            foreach (var bus in _musicBuses)
            {
                MasterAudio.SetBusVolumeByName(bus.busName, volume);
            }
            _musicVolume = volume;
        }

        //***********************************
        /*** UPDATE & RANDOM AMBIANCE      ***/
        //***********************************

        private float randomTimer;
        bool alterned;

        void Update()
        {
            if (!_initialized) // for the first update, we init the Sound Manager by listening for the end of all the layoit transitions
            {
                // Nothing happens until both the game and its user exist.
                if (Game.instance == null || Game.instance.user == null) return;

                if (Game.instance.views != null && !Game.instance.views.IsInTransition())
                {
                    // Initialization finishes only once the workshop layout is showing with no
                    // transition running; any other first layout keeps all sound calls returning
                    // null.
                    if (Game.instance.views.IsInLayout<LayoutWorkshop>())
                    {
                        _initialized = true;
                    }
                }
            }
            else // if client is initialized, update perpetuals sounds / ambiances
            {
                // Ambiance work starts on the frame after the one that sets _initialized.
                UpdateRandomAmbiance();
            }
        }

        /// <summary>
        /// previousView is set at the end of each ambiance update and compared with currentView on
        /// the next frame to detect a layout change.
        /// </summary>
        ViewLayout currentView;
        ViewLayout previousView;

        private PlaySoundResult currentAmbiance;

        /*
            Random ambiance switch between a navigation music and the ambiance music of the current layout
        */
        void UpdateRandomAmbiance()
        {
            if (Game.instance == null || Game.instance.views == null) return;

            // Counts down in real frame time; the check below resets it once it goes negative.
            randomTimer -= Time.deltaTime;
            currentView = Game.instance.views.layout;

            // On a layout change the old ambiance is stopped before the new layout's ambiance
            // starts, so two ambiances never overlap.
            if (currentView != previousView)
            {
                if (currentAmbiance != null) currentAmbiance.ActingVariation.Stop();
                PlayAmbiance(findMusicIdFromView(currentView));
            }
            else if (currentView != null && currentAmbiance != null && !currentAmbiance.ActingVariation.IsPlaying)
            {
                // Restarts an ambiance that has finished. For an unmapped layout, currentAmbiance
                // stays the stopped one, so this branch runs every frame and plays nothing.
                PlayAmbiance(findMusicIdFromView(currentView));
            }
            else if (currentView != null && currentAmbiance == null)
            {
                // Covers a view that has no ambiance started yet.
                PlayAmbiance(findMusicIdFromView(currentView));
            }

            if (randomTimer < 0)
            {
                alterned = !alterned;
                // With int arguments Unity's Random.Range excludes the maximum, so the next switch
                // comes after 60 to 119 seconds.
                randomTimer = UnityEngine.Random.Range(60, 120);
                // alterned flips on every expiry, so navigation music is requested on every second
                // expiry, starting with the first, and never while the tavern or PvP layout is
                // showing.
                if (alterned && currentView is LayoutTavern == false && currentView is LayoutPvP == false)
                {
                    // Medium priority replaces low or medium music that is playing, but not higher
                    // priority music.
                    PlayMusicWithPriority(eMusicId.eMusic_Navigation, eMusicPriority.medium);
                }
            }

            // Read again from Game rather than taken from currentView, so a layout change during
            // this frame shows up on the next comparison.
            previousView = Game.instance.views.layout;
        }

        /*
            Maps a layout view to its ambiance music id
        */
        private eMusicId findMusicIdFromView(ViewLayout view)
        {
            // Stays invalid for a null view or any layout not listed, and PlayAmbiance then plays
            // nothing.
            eMusicId tmp = eMusicId.eInvalidMusicId;
            if (view != null)
            {
                // Workshop, city and visit share the city ambiance; chest and roulette share the
                // chest ambiance.
                if (view is LayoutWorkshop) tmp = eMusicId.eMusic_City;
                else if (view is LayoutCity) tmp = eMusicId.eMusic_City;
                else if (view is LayoutTavern) tmp = eMusicId.eMusic_Tavern;
                else if (view is LayoutChest) tmp = eMusicId.eMusic_ChestAmbiance;
                else if (view is LayoutVisit) tmp = eMusicId.eMusic_City;
                else if (view is LayoutRoulette) tmp = eMusicId.eMusic_ChestAmbiance;
            }
            return tmp;
        }
    }
}
