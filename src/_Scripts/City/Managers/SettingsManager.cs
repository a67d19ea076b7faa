/*
 * Keeps the player's settings in step with the sound manager, the screen and the user's stored
 * settings. UpdateSettings pushes the stored volumes to the sound manager and rebuilds three
 * dictionaries keyed by GameOption: current toggle values, localized descriptions and the setting
 * keys used to save each option. UpdateGameOption and GetGameOptionValue read those dictionaries,
 * so UpdateSettings must run first. The volume methods apply a value and save it straight away.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
    public class SettingsManager : MonoBehaviour 
    {
        public enum GameOption
        {
            CraftVision = 0,
            Fullscreen = 1,
            Multicraft = 2,
            AutoQuestSelect = 3,
            CityChatNotif = 4,
            WorldChatNotif = 5,
            NotifChatNotif = 6,
            RefillEnergyPrompt = 7
        }

        public Dictionary<GameOption, bool> gameOptionToggles;
        public Dictionary<GameOption, string> gameOptionDescriptions;
        /// <summary>
        /// Setting keys for options saved through SetSetting; Fullscreen has none because it is
        /// applied to the screen instead.
        /// </summary>
        private Dictionary<GameOption, string> gameOptionCookies;

        public void UpdateSettings()
        {
            Game.instance.soundManager.UpdateSoundVolume(Game.instance.user.Settings.soundVolume.value);
            Game.instance.soundManager.UpdateMusicVolume(Game.instance.user.Settings.musicVolume.value);

            // The dictionaries are rebuilt on every call, so calling UpdateSettings again does not
            // make Add throw on duplicate keys.
            gameOptionToggles = new Dictionary<GameOption, bool>();
            gameOptionDescriptions = new Dictionary<GameOption, string>();
            gameOptionCookies = new Dictionary<GameOption, string>();

            // CraftVision is never added, so looking it up in any of these dictionaries throws
            // KeyNotFoundException.
            gameOptionToggles.Add(GameOption.Fullscreen, Screen.fullScreen);
            gameOptionDescriptions.Add(GameOption.Fullscreen, Game.instance.text.GetText("settings_fullscreen_description"));

            gameOptionToggles.Add(GameOption.Multicraft, Game.instance.user.Settings.multicraft);
            gameOptionDescriptions.Add(GameOption.Multicraft, Game.instance.text.GetText("settings_multicraft_description"));
            gameOptionCookies.Add(GameOption.Multicraft, "multicraft");

            gameOptionToggles.Add(GameOption.AutoQuestSelect, Game.instance.user.Settings.auto_quest_select);
            gameOptionDescriptions.Add(GameOption.AutoQuestSelect, Game.instance.text.GetText("settings_auto_quest_select_description"));
            gameOptionCookies.Add(GameOption.AutoQuestSelect, "auto_quest_select");
            
            gameOptionToggles.Add(GameOption.CityChatNotif, Game.instance.user.Settings.cityNotifications);
            gameOptionDescriptions.Add(GameOption.CityChatNotif, Game.instance.text.GetText("settings_city_chat_notification_description"));
            gameOptionCookies.Add(GameOption.CityChatNotif, "city_notifications");

            gameOptionToggles.Add(GameOption.WorldChatNotif, Game.instance.user.Settings.worldNotifications);
            gameOptionDescriptions.Add(GameOption.WorldChatNotif, Game.instance.text.GetText("settings_world_chat_notification_description"));
            gameOptionCookies.Add(GameOption.WorldChatNotif, "world_notifications");
            
            gameOptionToggles.Add(GameOption.NotifChatNotif, Game.instance.user.Settings.notifNotifications);
            gameOptionDescriptions.Add(GameOption.NotifChatNotif, Game.instance.text.GetText("settings_notif_chat_notification_description"));
            gameOptionCookies.Add(GameOption.NotifChatNotif, "notif_notifications");

            gameOptionToggles.Add(GameOption.RefillEnergyPrompt, Game.instance.user.Settings.refillEnergyPrompt);
            gameOptionDescriptions.Add(GameOption.RefillEnergyPrompt, Game.instance.text.GetText("settings_refill_energy_prompt_description"));
            gameOptionCookies.Add(GameOption.RefillEnergyPrompt, "refill_energy_prompt");
        }

        public void UpdateSoundVolume(float volume)
        {
            Game.instance.soundManager.UpdateSoundVolume(volume);
            // The sound manager gets the value first, then it is saved under "sound_volume"; music
            // uses "music_volume" the same way.
            Game.instance.user.Settings.SetSetting("sound_volume", volume);
        }

        public void UpdateMusicVolume(float volume)
        {
            Game.instance.soundManager.UpdateMusicVolume(volume);
            Game.instance.user.Settings.SetSetting("music_volume", volume);
        }

        public void UpdateGameOption(GameOption gameOption, bool toggle)
        {
            // The cached toggle is written before the switch, so GetGameOptionValue returns the
            // requested value even for Fullscreen.
            gameOptionToggles[gameOption] = toggle;

            // Handle extra cases where the game needs to do more than just change a series of flags
            switch (gameOption)
            {
                case GameOption.Fullscreen:
                    // Fullscreen flips the current screen state instead of reading toggle, and
                    // nothing is saved for it.
                    Screen.fullScreen = !Screen.fullScreen;
                    break;
                default:
                    // Other options are saved under their key, e.g. Multicraft with true stores
                    // true under "multicraft".
                    Game.instance.user.Settings.SetSetting(gameOptionCookies[gameOption], toggle);
                    break;
            }
        }

        public bool GetGameOptionValue(GameOption gameOption)
        {
            // This is an indexer lookup, so an option missing from the dictionary throws instead
            // of returning false.
            return gameOptionToggles[gameOption];
        }
    }
}
