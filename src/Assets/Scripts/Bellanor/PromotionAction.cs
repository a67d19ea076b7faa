/*
 * Network-synced action attached to a promotion: a numeric id plus a free-form data string.
 */
using System;

namespace Bellanor
{
	[NetworkObjectMetaData]
	public class PromotionAction : NetworkObject
	{
		public enum Action
		{
			OpenWebpage,
			OpenMenu
		}
		
		
		[NetworkObjectAttributeAlias("id")]
		public Int64 id;
		
		[NetworkObjectAttributeAlias("data")]
		public String data;
		
		public PromotionAction ()
		{
		}
	}
}
