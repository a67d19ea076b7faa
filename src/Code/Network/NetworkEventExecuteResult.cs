/*
 * Two-valued result of INetworkEvent.Execute: Stop or Continue.
 */
namespace Bellanor
{
	public enum NetworkEventExecuteResult
	{
		Stop,
		Continue
	}
}
