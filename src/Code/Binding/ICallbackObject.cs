namespace Bellanor
{
	// An object that reports its changes through a CallbackContext.
	public interface ICallbackObject
	{
		CallbackContext callbackContext { get; }
	}
}
