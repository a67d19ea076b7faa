/*
 * Starts an asynchronous sprite load when the component starts, using the ImageLoader it cached
 * during Awake.
 */
using UnityEngine;

namespace Bellanor
{
  [RequireComponent(typeof(ImageLoader))]
  public class ImageLoaderAutomatic : Control
  {
    private ImageLoader _imageLoader;
    
    protected override void Awake()
    {
      base.Awake();
      _imageLoader = GetComponent<ImageLoader>();
    }

    protected override void Start()
    {
      base.Start();
      _imageLoader.LoadAsync();
    }
  }
}
