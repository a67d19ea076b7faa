/*
 * Carries a sign-in failure's reason and estimateTime and defines no Execute of its own.
 */
using UnityEngine;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class SignInErrorEvent : NetworkEvent
	{
		[NetworkEventAttributeAlias("reason")]
		public string reason;

		[NetworkEventAttributeAlias("estimateTime")]
		public long estimateTime;
		
		public SignInErrorEvent()
		{
		}
	}
}
