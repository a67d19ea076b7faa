/*
 * Keeps snapshots of hero, recruit and tavern customer AI state and of camera views, so rebuilt
 * objects with the same name or id can be restored. Save methods replace a whole dictionary with
 * GetLoadInfo results, and Load methods pass a stored entry to the AI's Load and then remove it,
 * so each snapshot is restored at most once. After Init, a tavern level change into another bucket
 * discards hero, customer and camera snapshots. With enable false, saves do nothing and loads
 * return false or do nothing.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Bellanor
{
	public class PersistentDataManager : MonoBehaviour
	{
		//---Inners
		public struct AiLoadInfo
		{
			public string assetName;
			public LinkedList<NavMeshNode> currentPath;
			public Vector2i goOutPos;
			public NavMeshNode currentTarget;
			public int isoX;
			public int isoY;
			public bool destroyWhenOnTarget;
		}
		private class CameraState
		{
			public Vector3 localPos;
			public Vector3 localScale;
			public float size;
		}

		//---Settings
		public bool enable
		{
			set { _enable = value; }
			get { return _enable; }
		}
		public Dictionary<string, AiLoadInfo> SavedTavernCustomers
		{
			get { return _tavernCustomersInfo; }
		}

		//---Methods
		public void Init()
		{
			// Stores the current level bucket so OnModifierChange can tell when the tavern moves
			// to another one; OnDestroy removes this subscription.
			_tavernLvl = GetPrefabLevel(Game.instance.user.City.GetImprovementData("tavern"));
			Game.instance.user.Modifier.onChange += OnModifierChange;
		}

		private void OnDestroy()
		{
			// Skips the unsubscribe when the game instance or user is null at teardown.
			if (Game.instance != null && Game.instance.user != null) {
				Game.instance.user.Modifier.onChange -= OnModifierChange;
			}
		}

		private void OnModifierChange(object sender, CallbackArg e)
		{
			ImprovementData tavern = Game.instance.user.City.GetImprovementData("tavern");
			// Only a change of bucket, not every level change, drops the saved state.
			if (_tavernLvl != GetPrefabLevel(tavern)) {
				_tavernLvl = GetPrefabLevel(tavern);
				if (_heroesInfo != null)
					_heroesInfo.Clear();
				if (_tavernCustomersInfo != null)
					_tavernCustomersInfo.Clear();
				if (_camStates != null)
					_camStates.Clear();
			}
		}
		private int GetPrefabLevel(ImprovementData tavern)
		{
			// Groups levels in steps of 14: levels 0 to 13 give 1, 14 to 27 give 2, and 28 gives
			// 3.
			return (int)tavern.level / 14 + 1;
		}

		public void SaveTavernCustomers(Dictionary<string, TavernCustomerAI> tavernCustomers)
		{
			if (!_enable)
				return;
			// A fresh dictionary replaces earlier snapshots, so customers absent from this call
			// are no longer stored.
			_tavernCustomersInfo = new Dictionary<string, AiLoadInfo>();
			foreach (string key in tavernCustomers.Keys) {
				AiLoadInfo info = tavernCustomers[key].GetLoadInfo();
				_tavernCustomersInfo.Add(key, info);
			}
		}
		public void SaveHeroes(Dictionary<string, BaseAI> heroes)
		{
			if (!_enable)
				return;
			_heroesInfo = new Dictionary<string, AiLoadInfo>();
			foreach (string key in heroes.Keys) {
				AiLoadInfo info = heroes[key].GetLoadInfo();
				_heroesInfo.Add(key, info);
			}
		}

		public bool LoadHero(string name, BaseAI heroAi)
		{
			if (!_enable)
				return false;
			if (_heroesInfo == null || !_heroesInfo.ContainsKey(name)) {
				return false;
			} else {
				bool result = heroAi.Load(_heroesInfo[name]);
				// Because the entry is removed after use, a second LoadHero for the same name
				// returns false.
				_heroesInfo.Remove(name);
				return result;
			}
		}

		public void SaveRecruits(Dictionary<string, BaseAI> recruits)
		{
			if (!_enable)
				return;
			_recruitsInfo = new Dictionary<string, AiLoadInfo>();
			foreach (string key in recruits.Keys) {
				AiLoadInfo info = recruits[key].GetLoadInfo();
				_recruitsInfo.Add(key, info);
			}
		}

		public bool LoadRecruit(string name, BaseAI recruitAi)
		{
			if (!_enable)
				return false;
			if (_recruitsInfo == null || !_recruitsInfo.ContainsKey(name)) {
				return false;
			} else {
				bool result = recruitAi.Load(_recruitsInfo[name]);
				_recruitsInfo.Remove(name);
				return result;
			}
		}

		public bool LoadTavernCustomer(string name, TavernCustomerAI tavernCustomer)
		{
			if (!_enable)
				return false;
			if (_tavernCustomersInfo == null || !_tavernCustomersInfo.ContainsKey(name)) {
				return false;
			} else {
				bool result = tavernCustomer.Load(_tavernCustomersInfo[name]);
				_tavernCustomersInfo.Remove(name);
				return result;
			}
		}

		public void SaveCamera(string id, IsoCamera cam)
		{
			if (!_enable)
				return;
			// Replaces any earlier state stored under this id.
			_camStates[id] = new CameraState();
			CameraState state = _camStates[id];
			state.localPos = cam.transform.localPosition;
			state.localScale = cam.transform.localScale;
            state.size = cam.wantedZoom;
		}

		public void LoadCamera(string id, IsoCamera cam)
		{
			// _camStates is created with its field, so it is not null here.
			if (!_enable || !_camStates.ContainsKey(id))
				return;
			CameraState state = _camStates[id];
			cam.transform.localPosition = state.localPos;
			cam.transform.localScale = state.localScale;
            // Applies the saved zoom to the Camera's orthographic size and also through
            // SetWantedZoomAndPosition, together with the saved x and y.
            cam.GetComponent<Camera>().orthographicSize = state.size;
            cam.SetWantedZoomAndPosition(state.size, state.localPos.x, state.localPos.y, -1);
		}

		//---Variables
		private Dictionary<string, AiLoadInfo> _heroesInfo;
		private Dictionary<string, AiLoadInfo> _tavernCustomersInfo;
		private Dictionary<string, AiLoadInfo> _recruitsInfo;
		private Dictionary<string, CameraState> _camStates = new Dictionary<string, CameraState>();
		private long _tavernLvl = 0;
		private bool _enable = true;
	}
}
