namespace Bellanor
{
	// An element was added to a FieldList.
	public class FieldListInsertedArg : CallbackArg
	{
		public object newValue { get; private set; }

		public FieldListInsertedArg(object newValue)
		{
			this.newValue = newValue;
		}
	}
}
