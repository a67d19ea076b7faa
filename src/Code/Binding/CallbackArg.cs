using System;

namespace Bellanor
{
	// One change notification: obj is the object whose state changed, id the Field that changed (0 when none).
	public class CallbackArg : EventArgs
	{
		internal ICallbackSource source;

		public object obj { get; internal set; }
		public int id { get; internal set; }

		public CallbackArg()
		{
		}
	}
}
