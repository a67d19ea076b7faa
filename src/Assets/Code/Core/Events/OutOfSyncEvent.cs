/*
 * Shows a localized out-of-sync popup. The server disconnect runs only from its OK callback, after
 * the player confirms.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class OutOfSyncEvent : NetworkEvent
	{		
		public OutOfSyncEvent()
		{
		}
		
		public override NetworkEventExecuteResult Execute()
		{
			PopupUtils.OkPopupShow(Game.instance.text.GetText("out_of_sync_title"), Game.instance.text.GetText("out_of_sync_body"),
			()=>
			{
				Game.instance.ServerDisconnect();
			});
            return base.Execute();
		}
	}
}
