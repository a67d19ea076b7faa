/*
 * Loads localized strings from a binary stream into nineteen key-to-text dictionaries, one per
 * content category, and serves them through getters that build lookup keys from a data object's
 * uid or family plus a suffix such as "_name" or "_description". Every getter funnels into the
 * private dictionary-based GetText, which fills in known {placeholder} tokens, can uppercase the
 * text, can prefix a font tag when the text is judged Asian, and falls back to a bracketed key or
 * null when the key is missing. Each requested key is recorded in _usedStrings, and DumpFile
 * merges that set into a comma-separated file on disk. DeSerialize must run before any getter,
 * because the dictionaries stay null until it assigns them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace Bellanor
{
    public class TextData
    {
        public Dictionary<string, string> modules;
        public Dictionary<string, string> improvements;
        public Dictionary<string, string> items;
        public Dictionary<string, string> texts;
        public Dictionary<string, string> workers;
        public Dictionary<string, string> customers;
        public Dictionary<string, string> bulks;
        public Dictionary<string, string> pve;
        public Dictionary<string, string> adventures;
        public Dictionary<string, string> quests;
        public Dictionary<string, string> achievements;
        public Dictionary<string, string> dialogs;
        public Dictionary<string, string> gemPackages;
        public Dictionary<string, string> starterPackages;
        public Dictionary<string, string> powers;
        public Dictionary<string, string> pvpPowers;
        public Dictionary<string, string> temporaryPowers;
        public Dictionary<string, string> shopkeeperCustomization;
        public Dictionary<string, string> shopCustomization;

        // KEEP THIS UPDATED DURING CODE CHANGES
        public const string CODE_HASH = "b6fad70758b5d28410fbc1da4690ba73";
        /// <summary>
        /// Rich-text prefix that GetText puts in front of a found string when addAsianFallback is
        /// set and Game.instance.IsAsianLanguage reports the text as Asian.
        /// </summary>
        public const string DEFAULT_MATERIAL_ASIA = "<font=\"Trans800 SDF\" material=\"Trans800_DFM\">";

        /// <summary>
        /// Acts as a set of every key passed to the private GetText, including keys that were not
        /// found; the value is always 1. DumpFile reads it and nothing here clears it, so it keeps
        /// growing for the life of the instance.
        /// </summary>
        Dictionary<string, int> _usedStrings = new Dictionary<string, int>();

        

        /// <summary>
        /// Matches a brace-wrapped run of letters and underscores, such as {playerName}; digits or
        /// spaces inside the braces do not match.
        /// </summary>
        readonly Regex _textParamsRx = Utils.CreateRegex("{[_a-zA-Z]+}");

        /// <summary>
        /// Placeholder resolvers are registered here so they exist before any lookup can substitute
        /// them.
        /// </summary>
        public TextData ()
        {
            InitReplacableDictionary();
        }

        /// <summary>
        /// Reads the sections in a fixed order that must match the writer exactly: each section is
        /// a UInt16 entry count followed by that many key/value string pairs, so one section holds
        /// at most 65535 entries. ReadString uses the BinaryReader length-prefixed string format. A
        /// duplicate key in a section makes Dictionary.Add throw, and a truncated stream throws
        /// from the reader, leaving later dictionaries unassigned. Each call replaces every
        /// dictionary rather than merging into it.
        /// </summary>
        public void DeSerialize(BinaryReader reader)
        {
            {
                ushort length = reader.ReadUInt16();
                // The count from the stream is used as the initial capacity, so the dictionary
                // does not have to resize while it is filled.
                modules = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    modules.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                improvements = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    improvements.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                items = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    items.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                texts = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    texts.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                workers = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    workers.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                customers = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    customers.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                bulks = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    bulks.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                pve = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    pve.Add(key, value);
                }
            }


            {
                ushort length = reader.ReadUInt16();
                adventures = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    adventures.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                quests = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    quests.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                achievements = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    achievements.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                dialogs = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    dialogs.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                gemPackages = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    gemPackages.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                starterPackages = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    starterPackages.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                powers = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    powers.Add(key, value);
                }
            }


            {
                ushort length = reader.ReadUInt16();
                pvpPowers = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    pvpPowers.Add(key, value);
                }
            }


            {
                ushort length = reader.ReadUInt16();
                temporaryPowers = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    temporaryPowers.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                shopkeeperCustomization = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    shopkeeperCustomization.Add(key, value);
                }
            }

            {
                ushort length = reader.ReadUInt16();
                shopCustomization = new Dictionary<string, string>(length);
                for (int i = 0; i < length; i++) {
                    string key = reader.ReadString();
                    string value = reader.ReadString();
                    shopCustomization.Add(key, value);
                }
            }
        }

        /// <summary>
        /// Modules are keyed by family with a fixed "01" level, so every module of one family
        /// shares a name; family "anvil" looks up "anvil01_name".
        /// </summary>
        public string GetModuleText(ModuleData data)
        {
            return GetText(modules, data.family + "01_name");
        }

        public string GetImprovementsText(ImprovementData data)
        {
            // Passes addAsianFallback false, so the font prefix is never added here, unlike
            // GetImprovementFamilyText, which lets the caller choose.
            return GetText(improvements, data.uid + "_name", true, false);
        }

        public string GetImprovementFamilyText(ImprovementData data, bool addAsianFallback)
        {
            return GetText(improvements, data.family + "01_name", true, addAsianFallback);
        }

        public string GetItemsText(ItemData data)
        {
            return GetText(items, data.uid + "_name", true, false);
        }

        public string GetItemNameByUid(string uid)
        {
            return GetText(items, uid + "_name", true, false);
        }

        /// <summary>
        /// Public entry point for the general texts dictionary; the optional flags are passed
        /// straight to the private overload.
        /// </summary>
        public string GetText(string key, bool alwaysValid = true, bool addAsianFallback = true, bool isUpper = false)
        {
            return GetText(texts, key, alwaysValid, addAsianFallback, isUpper);
        }

        public string GetWorkerText(WorkerData data)
        {
            return GetText(workers, data.uid + "_name");
        }

        /// <summary>
        /// The PVE getters call the public GetText, so they look up keys in texts, not in the pve
        /// dictionary that DeSerialize fills.
        /// </summary>
        public string GetPveText(PveData data)
        {
            return GetText(data.uid + "_name");
        }

        public string GetPveLoot(PveData data) 
        {
            // Builds the key from the loot field rather than the uid, and does not add the Asian
            // font prefix.
            return GetText(data.loot + "_name", true, false);
        }

        public string GetPveDescription(PveData data)
        {
            return GetText(data.uid + "_description");
        }

        public string GetPveEnemy(PveData data)
        {
            return GetText(data.uid + "_enemy");
        }

        public string GetCustomersText(CustomerData data)
        {
            return GetText(customers, data.uid + "_name");
        }

        public string GetBulksText(BulkData data)
        {
            return GetText(bulks, data.family + "01_name");
        }

        public string GetAdventuresText (AdventureData data)
        {
            return GetText(adventures, data.uid + "_name", true, false);
        }

        public string GetQuestsText (QuestData data)
        {
            return GetText(quests, data.uid + "_name");
        }

        public string GetAchievementsText (AchievementData data)
        {
            // Achievements share one name and description per family at level "01", built with
            // string.Format; family "sell" gives "sell01_name".
            return GetText(achievements, string.Format("{0}01_name", data.family), true, false);
        }

        public string GetAchievementsDescription(AchievementData data)
        {
            return GetText(achievements, string.Format("{0}01_description", data.family));
        }

        /// <summary>
        /// The caller chooses alwaysValid, so a missing dialog key yields null instead of a
        /// bracketed key when false is passed.
        /// </summary>
        public string GetDialogsText(string key, bool alwaysValid = true)
        {
            return GetText(dialogs, key, alwaysValid);
        }

        public string GetGemPackagesText(GemPackageData data)
        {
            return GetText(gemPackages, data.uid + "_name");
        }

        public string GetGemPackagesNameText(GemPackageData data)
        {
			return GetText(gemPackages, data.uid + "_name", true, false);
        }

        public string GetStarterPackageName(StarterPackageData data)
        {
            return GetText(starterPackages, data.uid + "_name");
        }

        public string GetStarterPackageDescription(StarterPackageData data)
        {
            return GetText(starterPackages, data.uid + "_description");
        }

        public string GetStarterPackageShortDescription(StarterPackageData data)
        {
            // Passes alwaysValid false, so a missing or empty short description returns null and
            // callers must handle that.
            return GetText(starterPackages, data.uid + "_short_description", false);
        }

        /// <summary>
        /// A uid ending in a digit has that one character replaced by "1", so every level reads the
        /// level-1 text: "fireball3" looks up "fireball1_name". Only the last character is checked,
        /// so "fire12" becomes "fire11_name"; an empty uid throws when its last character is
        /// indexed.
        /// </summary>
        public string GetPowerName(PowerData data)
        {
			return char.IsDigit(data.uid[data.uid.Length - 1]) ? GetText(powers, string.Format("{0}1_name", data.uid.Substring(0, data.uid.Length - 1))) : GetText(powers, data.uid + "_name");
        }

        /// <summary>
        /// Same digit rule as the PowerData overload, but it takes the uid string directly.
        /// </summary>
        public string GetPowerName(string powerUid)
        {
			return char.IsDigit(powerUid[powerUid.Length - 1]) ? GetText(powers, string.Format("{0}1_name", powerUid.Substring(0, powerUid.Length - 1))) : GetText(powers, powerUid + "_name");
        }

		public string GetPowerDescription(PowerData data)
        {
			return char.IsDigit(data.uid[data.uid.Length - 1]) ? GetText(powers, string.Format("{0}1_description", data.uid.Substring(0, data.uid.Length - 1))) : GetText(powers, data.uid + "_description");
        }

        /// <summary>
        /// PvP powers use the same last-digit rule as regular powers, applied to the pvpPowers
        /// dictionary.
        /// </summary>
        public string GetPvpPowerName(PvpPowerData data)
        {
			return char.IsDigit(data.uid[data.uid.Length - 1]) ? GetText(pvpPowers, string.Format("{0}1_name", data.uid.Substring(0, data.uid.Length - 1))) : GetText(pvpPowers, data.uid + "_name");
        }
        
		public string GetPvpPowerDescription(PvpPowerData data)
        {
			return char.IsDigit(data.uid[data.uid.Length - 1]) ? GetText(pvpPowers, string.Format("{0}1_description", data.uid.Substring(0, data.uid.Length - 1))) : GetText(pvpPowers, data.uid + "_description");
        }

        public string GetTemporaryPowersText(TemporaryPowerData data)
        {
			return GetText(temporaryPowers, data.uid + "_name");
        }

        public string GetShopkeeperCustomizationText(ShopkeeperCustomizationData data)
        {
            return GetText(shopkeeperCustomization, data.uid + "_name");
        }

        /// <summary>
        /// Central lookup used by every public getter; the steps run in a fixed order:
        /// substitution, then uppercasing, then the font prefix.
        /// </summary>
        private string GetText(Dictionary<string, string> dict, string key, bool alwaysValid = true, bool addAsianFallback = true, bool isUpper = false)
        {
            // TryGetValue overwrites this with null on a miss, so the initial key value never
            // leaks out; the fallback below builds its own string from key.
            string text = key;
            // The key is recorded before the lookup, so DumpFile also lists keys that have no
            // translation.
            _usedStrings[key] = 1;
            // An empty stored value counts as missing and falls through to the fallback path.
            if (dict.TryGetValue(key, out text) && !string.IsNullOrEmpty(text))
            {
                // The cheap IndexOf check skips the regex for the common case of text without
                // braces.
                if (text.IndexOf('{') != -1 && _textParamsRx.IsMatch(text))
                {
                    MatchCollection m = _textParamsRx.Matches(text);
                    foreach (Match g in m)
                    {
                        // Tokens with no registered resolver, such as {unknown}, are left in the
                        // text unchanged.
                        if(_repacableTexts.ContainsKey(g.Value))
                        {
                            // Replace swaps every occurrence of the token, and the resolver runs
                            // at lookup time, so the current player name is used; "Hi
                            // {playerName}" with name "Hero" becomes "Hi Hero".
                            text = text.Replace(g.Value, _repacableTexts[g.Value]());
                        }
                    }
                }
                    

                // Uppercasing comes after substitution, so substituted values such as the player
                // name are uppercased too; ToUpper uses the current culture.
                if (isUpper)
                {
                    text = text.ToUpper();
                }

                // The check sees the final, substituted text, and the font tag is added last so
                // uppercasing cannot alter it.
                if(addAsianFallback && Game.instance.IsAsianLanguage(text))
                {
                    text = string.Format("{0}{1}", DEFAULT_MATERIAL_ASIA, text);
                }

                return text;
            }
            // Missing keys get a readable fallback; "sell_button" missing returns "[sell_button]".
            // The two hard-coded keys below return built-in names, chosen by whether the current
            // language is "en".
            if (alwaysValid)
            {
                if (key.Equals("kingsoft"))
                {
                    return Game.instance.currentLanguage.Equals("en") ? "Kingsoft" : string.Format("{0}", "金山");
                }
                if (key.Equals("xiaomi"))
                {
                    return Game.instance.currentLanguage.Equals("en") ? "Xiaomi" : string.Format("{0}", "小蜜");
                }
				return string.Format ("[{0}]", key);
            }
            // Reached only when the key is missing or empty and alwaysValid is false.
            return null;
        }

        

        private delegate string getString();
        /// <summary>
        /// Maps a literal token, braces included, to a function that produces its replacement text
        /// at lookup time.
        /// </summary>
        private Dictionary<string, getString> _repacableTexts;
        static private getString getPlayerName;
        /// <summary>
        /// Only {playerName} is registered; it reads Game.instance.user.Name each time the token is
        /// substituted.
        /// </summary>
        private void InitReplacableDictionary()
        {
            _repacableTexts = new Dictionary<string, getString>();
            _repacableTexts["{playerName}"] = () => {
                return Game.instance.user.Name;
            };

        }
        /// <summary>
        /// Merges the keys used in this session into a comma-separated file under the build folder,
        /// keeping keys from earlier runs. The existing file is read, then deleted, and a new one
        /// is created with the union of its keys and _usedStrings.
        /// </summary>
        public void DumpFile()
        {
            Dictionary<string, int> _prebuildStrings = new Dictionary<string, int>();
            FileInfo finfo = new FileInfo(LoadingUtils.GetFullPath("Assets/../build/used_strings.csv"));
            if (finfo.Exists)
            {
                using (StreamReader sr = new StreamReader(finfo.OpenRead()))
				{
                    string red = sr.ReadToEnd();
                    // Splitting on commas restores the keys written by the Join below; a key
                    // containing a comma would be split into two.
                    string[] prebuildStrings = red.Split(',');
                    foreach(String str in prebuildStrings)
                    {
                        _prebuildStrings[str] = 1;
                    }
                }

                // The file is deleted only after the reader is disposed, so its handle is released
                // first.
                finfo.Delete();
            }

            // Entries go into a dictionary, so keys already present from the file are not
            // duplicated.
            foreach (string str in _usedStrings.Keys)
            {
                _prebuildStrings[str] = 1;
            }

            // Create makes a new file, or truncates one that exists; key order in the output
            // follows dictionary enumeration and is not sorted.
            using (StreamWriter outFile = new StreamWriter(finfo.Create()))
            {

                outFile.Write(string.Join(",", _prebuildStrings.Keys.ToArray()));
            }
        }
    }

}
