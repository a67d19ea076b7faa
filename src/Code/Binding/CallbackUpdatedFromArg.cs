namespace Bellanor
{
	// A NetworkObject was updated from server data.
	public class CallbackUpdatedFromArg : CallbackArg
	{
	}
}
