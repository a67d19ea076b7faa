using System;

namespace Bellanor
{
	// Log categories; a Logger takes a set of them (All: every one).
	[Flags]
	public enum LogCategory
	{
		None = 0,
		Game = 1 << 0,
		Net = 1 << 1,
		Loading = 1 << 2,
		Data = 1 << 3,
		Payment = 1 << 4,
		Profiler = 1 << 5,
		Warning = 1 << 6,
		Fsm = 1 << 7,
		All = Game | Net | Loading | Data | Payment | Profiler | Warning | Fsm,
	}
}
