namespace Bellanor
{
	/// <summary>
	/// Opens RankingsControl as a fullscreen window; the view closes with it.
	/// </summary>
	public class ViewRankings : View
	{
		public RankingsControl rankingsPrefab;
		// The row the prefab's ranking lists show.
		public RankingControl rankingPrefab;

		// The prefab's world list streams the rankings in blocks of the server's page (GetRankings answers 100 ranks).
		const int RanksPerBlock = 100;

		RankingsControl _control;

		protected override void OnViewShow()
		{
			_control = Control.Clone<RankingsControl>(rankingsPrefab, false);
			if (_control.worldListView.dataBlockSize == 0)
			{
				_control.worldListView.dataBlockSize = RanksPerBlock;
			}
			if (_control.worldListView.listView.itemPrefab == null)
			{
				_control.worldListView.listView.itemPrefab = rankingPrefab;
			}
			if (_control.cityListView.itemPrefab == null)
			{
				_control.cityListView.itemPrefab = rankingPrefab;
			}
			WindowManager.instance.SetFullScreenWindow(_control);
		}

		protected override void OnViewShutdown()
		{
			RemoveFullScreenWindow(_control);
			_control = null;
		}
	}
}
