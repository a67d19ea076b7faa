namespace Bellanor
{
	// What raised a CallbackArg: the context gives the arg back to it when the update ends.
	internal interface ICallbackSource
	{
		void DispatchCallback(CallbackArg arg);
	}
}
