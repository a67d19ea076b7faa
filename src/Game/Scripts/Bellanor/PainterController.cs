/*
 * A directional control: on mouse down it passes its direction to the BasePainter found among its
 * parents at Start.
 */
using UnityEngine;

namespace Bellanor
{
	public class PainterController : InputBehaviour  
	{
		public enum PainterControllerDirection
		{
			eUp,
			eDown,
			eLeft,
			eRight
		}
		
		public PainterControllerDirection direction;
		
		private BasePainter _painter;

		protected override void Start()
		{
			base.Start();
			_painter = GetComponentInParent<BasePainter>();
		}

		protected override void OnInputMouseDown()
		{
			_painter.OnControllerDown(direction);
		}
	}
}
