/*
 * Runs network event registration once; a static flag makes later Initialize calls do nothing.
 */
using UnityEngine;


namespace Bellanor
{
	public static class RegisterCore
	{
	    //---Method
		public static void
		Initialize ()
		{
			if( !_initialized )
			{
				_initialized = true;
				NetworkEventRegistry.RegisterEvents();
			}
		}

		//---Variable
		private static bool
		_initialized = false;
	}
}
