/*
 * Connects the sprite loader to the Image on the same GameObject. The loader reads its target
 * sprite from that Image, writes loaded sprites and materials to it, and applies any tint stored
 * through SetColor each time a sprite is set.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
  // Главный скрипт, загружает спрайт по таргет спрайта и выстваляет его ссылку в контрол.
  [RequireComponent(typeof(Image))]
  public class ImageLoader : SpriteLoader
  {
    public System.Action<Sprite> onSetTargetSprite;
    /// <summary>
    /// Black means no tint has been chosen. While the stored color is black the Image color is left
    /// alone, so pure black can never be applied as a tint.
    /// </summary>
    private Color _color = Color.black;

    public override Sprite GetTargetSprite()
    {
      var image = GetComponent<Image>();

      if (image != null)
      {
        return image.sprite;
      }

      return null;
    }

    protected override void SetTargetSprite(Sprite sprite)
    {
      if (gameObject == null)
      {
        return;
      }

      var image = GetComponent<Image>();

      if (image != null)
      {
        image.sprite = sprite;

        if (_color != Color.black)
        {
          image.color = _color;
        }

        // Listeners are notified only after an Image was found and its sprite and tint were
        // applied.
        onSetTargetSprite.Fire(sprite);
      }
    }

    protected override void SetTargetMaterial(Material material)
    {
      var image = GetComponent<Image>();

      if (image != null)
      {
        image.material = material;
      }
    }

    public void SetColor(Color color, bool applyNow = false)
    {
      _color = color;

      if (applyNow)
      {
        var image = GetComponent<Image>();

        if (image != null)
        {
          if (_color != Color.black)
          {
            image.color = _color;
          }
        }
      }
    }
  }
}
