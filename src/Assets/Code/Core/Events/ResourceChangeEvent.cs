/*
 * Finds the resource named by the payload's "uid" and updates it in place from the whole payload.
 */
namespace Bellanor
{
	[NetworkEventMetaData]
	public class ResourceChangeEvent : NetworkEvent
	{
		public ResourceChangeEvent()
		{
		}

		public override NetworkEventExecuteResult Execute()
		{
			string uid = data["uid"] as string;
			Resource resource = Game.instance.user.FindResourceByUid(uid);
            resource.UpdateFrom(data);
            return base.Execute();
        }
	}
}
