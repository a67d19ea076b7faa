/*
 * Keeps a scrolling feed of live battle log lines and fades out the oldest ones once more than
 * maxLog are held. Each new line fades by itself, and its fade callback removes it from the list.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class PvPLogsControl : Control
	{
		public RectTransform logsContent;
		public PvPLogControl PvPLogPrefab;
		public int maxLog = 4;

		List <PvPLogControl> pvpLogsList = new List<PvPLogControl> ();

		protected override void Start ()
		{
			base.Start ();
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
		}

		public void AddLog (PvPHero hero, PvPHeroView.FightStance stance, object data)
		{
			// The check runs before the new line is added. With maxLog 4 and 5 lines held, the
			// oldest line is faded, and the list briefly holds 6 until the callbacks remove
			// entries.
			if (pvpLogsList.Count > maxLog)
				foreach (PvPLogControl c in pvpLogsList.GetRange (0, pvpLogsList.Count - maxLog)) 
					c.LogFadeOut ();

			PvPLogControl temp = Control.Clone<PvPLogControl> (PvPLogPrefab);
			temp.data = new PvPLogControl.PvPLogData (hero, PvPLogControl.Type.Battle, stance, data, true, OnFadedOut);
			temp.SetParent (logsContent);
			pvpLogsList.Add (temp);
		}

		void OnFadedOut (PvPLogControl lControl)
		{
			pvpLogsList.Remove (lControl);
		}
	}
}
