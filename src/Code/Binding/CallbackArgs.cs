using System;
using System.Collections;
using System.Collections.Generic;

namespace Bellanor
{
	// The changes of one update of a CallbackContext, in the order they happened.
	public class CallbackArgs : EventArgs, IEnumerable<CallbackArg>
	{
		private readonly List<CallbackArg> _args = new List<CallbackArg>();

		internal void Add(CallbackArg arg)
		{
			_args.Add(arg);
		}

		public int Count
		{
			get { return _args.Count; }
		}

		public IEnumerator<CallbackArg> GetEnumerator()
		{
			return _args.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return _args.GetEnumerator();
		}
	}
}
