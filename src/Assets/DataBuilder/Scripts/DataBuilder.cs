/*
 * Build settings asset, created from the asset menu, that gathers scene names, iOS icon settings,
 * four output packages and the data processors to run. Game data is loaded on first access and
 * cached.
 */
namespace Bellanor
{
	using System.Collections.Generic;
	using UnityEngine;

	[CreateAssetMenu(fileName = "DataBuilder", menuName = "DataBuilder/DataBuilder", order = 1)]
	public class DataBuilder : ScriptableObject 
	{
		public string gameName = "shopheroes";
		public string[] gameScenes;
		public const string GOOGLE_DRIVE_DIRECTORY_SETTING = "Google Drive";
		public IOSIconProperties IOSIconProperties;
		
		/// <summary>
		/// Kept in PlayerPrefs rather than in the asset, so each machine has its own value; an
		/// unset key returns the fixed default path.
		/// </summary>
		public string googleDriveRoot
		{
			get
			{
				return PlayerPrefs.GetString(GOOGLE_DRIVE_DIRECTORY_SETTING, @"c:\google");
			}
			set
			{
				PlayerPrefs.SetString(GOOGLE_DRIVE_DIRECTORY_SETTING, value);
			}
		}

		private DataGame _gameData;

		public DataGame gameData
		{
			get
            {
                // Loads once through DataGame.Load and reuses the result; a null result is loaded
                // again on the next access.
                if (_gameData == null)
                {
                    _gameData = DataGame.Load();
                }

                return _gameData;
			}
		}
        
        public DataPackage lowDynamicPackage;
        public DataPackage lowStaticPackage;
        public DataPackage highDynamicPackage;
        public DataPackage highStaticPackage;

        public List<DataProcessor> dataProcessor;
	}



}
