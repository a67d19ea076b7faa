namespace Bellanor
{
	// An element of a FieldList changed: obj is the element, callbackArgs its own changes.
	public class ChildCallbackArg : CallbackArg
	{
		public CallbackArgs callbackArgs { get; private set; }

		public ChildCallbackArg(object child, CallbackArgs callbackArgs)
		{
			this.obj = child;
			this.callbackArgs = callbackArgs;
		}
	}
}
