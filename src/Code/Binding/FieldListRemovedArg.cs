namespace Bellanor
{
	// An element was removed from a FieldList.
	public class FieldListRemovedArg : CallbackArg
	{
		public object oldValue { get; private set; }

		public FieldListRemovedArg(object oldValue)
		{
			this.oldValue = oldValue;
		}
	}
}
