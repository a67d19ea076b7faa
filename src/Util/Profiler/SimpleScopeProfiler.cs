/*
 * Scope timers for using blocks: SimpleScopeProfiler logs the time from construction to Dispose
 * under the profiler category, while UnityScopeProfiler takes a name and has empty bodies.
 */
namespace Bellanor
{
	using UnityEngine;
	using System;

    public class SimpleScopeProfiler : IDisposable
    {
		string _name;
        long _begin;

        public SimpleScopeProfiler(string name)
        {
			_name = name;
            _begin = DateTime.Now.Ticks;
        }

        public void Dispose()
        {
            long finish = DateTime.Now.Ticks - _begin;
            TimeSpan span = TimeSpan.FromTicks(finish);
			// Ticks are 100 ns units; the cast truncates, so 1.9 ms is logged as 1.
			Logger.Log(LogCategory.Profiler, "{0} : {1} ms ", _name, (long)span.TotalMilliseconds); 
        }
    }

	public struct UnityScopeProfiler : IDisposable
	{
		public UnityScopeProfiler(string name)
		{
		}
		
		public void Dispose()
		{
		}
	}
}
