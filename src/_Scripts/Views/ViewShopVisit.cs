/*
 * Shop view variant that opts out of view pooling.
 */
using UnityEngine;

namespace Bellanor
{
	public class ViewShopVisit : ViewShop
	{
		public ViewShopVisit() {}
		public override bool poolView { get { return false; } }
	}
}
