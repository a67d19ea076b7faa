namespace Bellanor
{
	// An element of a FieldList was replaced by another.
	public class FieldListReplacedArg : CallbackArg
	{
		public object oldValue { get; private set; }
		public object newValue { get; private set; }

		public FieldListReplacedArg(object oldValue, object newValue)
		{
			this.oldValue = oldValue;
			this.newValue = newValue;
		}
	}
}
