/*
 * Handles the server's receipt check result after logging all four fields. A completed receipt is
 * consumed through the payments manager with its product id and transaction id. A failure whose
 * message is exactly "tx already exists" is consumed the same way. Any other failure shows the
 * server message in an OK popup.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData()]
	public class VerifyReceiptEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("completed")]
		public bool completed;

		[NetworkEventAttributeAlias("id")]
		public string id;

		[NetworkEventAttributeAlias("transaction_id")]
		public string transaction_id;

		[NetworkEventAttributeAlias("message")]
		public string message;
		
		public override NetworkEventExecuteResult Execute ()
		{
			Logger.Log(LogCategory.Payment, "completed = {0}, id = {1}, transaction_id = {2}, message = {3}", completed, id, transaction_id, message);
			if(!completed)
			{
				// This is an exact, case-sensitive comparison.
				if(message == "tx already exists")
				{
					// this transaction was already completed before
					Game.instance.paymentsManager.Consume(id, transaction_id);
				}
				else
				{
					PopupUtils.OkPopupShow("Shop Heroes", message, null, true, true, true, false);
				}
			}
			else
			{
				Game.instance.paymentsManager.Consume(id, transaction_id);
			}
			
			return base.Execute ();
		}	
	}
}
