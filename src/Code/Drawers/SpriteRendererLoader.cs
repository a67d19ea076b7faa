/*
 * Directs sprites and materials from SpriteLoader to the SpriteRenderer on the same object. It
 * reapplies an optional tint each time the sprite changes and reports every change through
 * onSetSprite.
 */
using UnityEngine;

namespace Bellanor
{
	/// <summary>
	/// Sprite renderer loader.
	/// </summary>
	[RequireComponent(typeof(SpriteRenderer))]
	public class SpriteRendererLoader : SpriteLoader
	{
		/// <summary>
		/// Black stands for no tint: while it holds, the renderer's own color is left alone, so
		/// SetColor(Color.black) cannot apply black.
		/// </summary>
		private Color _color = Color.black;

		public System.Action<Sprite> onSetSprite;
		
		public override Sprite GetTargetSprite()
		{
			var spriteRenderer = GetComponent<SpriteRenderer>();
			if ( spriteRenderer )
				return spriteRenderer.sprite;
			return null;
		}
		
		protected override void SetTargetSprite( Sprite sprite )
		{
			var spriteRenderer = GetComponent<SpriteRenderer>();
			if ( spriteRenderer )
			{
				spriteRenderer.sprite = sprite;
				if ( _color != Color.black )
					spriteRenderer.color = _color;
				Utils.Fire(onSetSprite, sprite);
			}
		}
		protected override void SetTargetMaterial( Material material )
		{
			var spriteRenderer = GetComponent<SpriteRenderer>();
			if ( spriteRenderer )
				spriteRenderer.material = material;
		}
		
		public void SetColor( Color color, bool applyNow = false )
		{
			_color = color;
			if ( applyNow )
			{
				var spriteRenderer = GetComponent<SpriteRenderer>();
				if ( spriteRenderer && _color != Color.black )
					spriteRenderer.color = _color;
			}
		}
	}
}
