namespace Bellanor
{
	// A Field changed from valueOld to valueNew.
	public class FieldArg : CallbackArg
	{
		public object valueOld { get; private set; }
		public object valueNew { get; private set; }

		public FieldArg(Field field, object valueOld, object valueNew)
		{
			this.source = field;
			this.id = field.id;
			this.valueOld = valueOld;
			this.valueNew = valueNew;
		}
	}
}
