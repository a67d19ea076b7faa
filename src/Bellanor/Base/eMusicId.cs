namespace Bellanor
{
	// Ambiance musics; SoundManager maps each to its MasterAudio playlist name.
	public enum eMusicId
	{
		/// <summary>
		/// Sentinel below zero, so the real musics count up from 0.
		/// </summary>
		eInvalidMusicId = -1,
		eMusic_City,
		eMusic_Tavern,
		eMusic_ChestAmbiance,
		eMusic_Navigation,
		eMusic_QuestSuccess,
		eMusic_QuestFailure,
		eMusic_StartQuest,
		eMusic_PvpBattle,
		eMusic_PvpBattlePreparation,
	}
}
