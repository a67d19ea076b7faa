using System;

namespace Bellanor
{
	// Result of a Xigua SDK payment: code "200" is success, msg the SDK's message.
	public class XiguaPaymentArgs : EventArgs
	{
		public string code;
		public string msg;

		public XiguaPaymentArgs(string code, string msg)
		{
			this.code = code;
			this.msg = msg;
		}
	}
}
