/*
 * Loads sprites, text assets and prefabs by name, trying LoadingReference first and falling back
 * to Resources under the Textures folder. The manager's GameObject survives scene loads. Update
 * drains a FIFO queue of asset bundle requests in order, running each one once its bundle request
 * finishes. Cancelled requests are dropped without running.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class AssetManager : MonoBehaviour
	{
		public static readonly string TextureInvisible = "invisible";
		public static readonly string TextureInvalid = "invisible";
		private static readonly string TexturePath = "Textures/";

		public Sprite invisibleSprite;

		private Queue<LoadRequest> loadRequests = new Queue<LoadRequest>();

		private void Awake()
		{
			// Keeps this manager and its pending queue alive across scene changes.
			DontDestroyOnLoad(gameObject);
		}

		private void Start()
		{

		}

		private void Update()
		{
			// Stops at the first unfinished request, so later requests wait behind it and finish
			// in the order they were queued.
			while (loadRequests.Count != 0)
			{
				var request = loadRequests.Peek();
				if (request.IsReady())
				{
					if (!request.IsCancelled)
					{
						request.Execute();
					}
					// Dequeued whether it ran or was cancelled, so each request leaves the queue
					// exactly once.
					loadRequests.Dequeue();
				}
				else
				{
					break;
				}
			}
		}

		public Sprite GetTexture(string name)
		{
			return GetTexture(name, TextureInvalid);
		}

		/// <summary>
		/// Tries LoadingReference with name, then Resources with Textures/name, then the same two
		/// with defaultName. Returns null if all four fail.
		/// </summary>
		public Sprite GetTexture(string name, string defaultName)
		{
			Sprite s = null;

			// Both name constants hold this same text, so GetInvalidTexture and
			// GetInvisibleTexture both return invisibleSprite.
			if (name == "invisible")
			{
				return invisibleSprite;
			}

			s = LoadAsset(name, typeof(Sprite)) as Sprite;
			if (s != null)
			{
				return s;
			}
			s = Resources.Load<Sprite>(TexturePath + name);
			if (s != null)
			{
				return s;
			}

			s = LoadAsset(defaultName, typeof(Sprite)) as Sprite;
			if (s != null)
			{
				return s;
			}

			return Resources.Load<Sprite>(TexturePath + defaultName);
		}

		private Object LoadAsset(string name, System.Type type)
		{
			LoadingReference lr = new LoadingReference();
			// The asset is read before Dispose. An invalid reference yields null and is not
			// disposed here.
			lr.LoadImmediate(name, type);

			if (lr.isValid)
			{
				Object ret = lr.asset;
				lr.Dispose();
				return ret;
			}
			
			return null;
		}

		public void SetTextureFromSprite(string name, Material matToChange)
		{
			Sprite sprite = null;
			sprite = LoadAsset(name, typeof(Sprite)) as Sprite;
			if(sprite == null)
				sprite = Resources.Load<Sprite>(TexturePath + name);
			
			SetTextureFromSprite(sprite, matToChange);
		}

		public void SetTextureFromSprite(Sprite s, Material matToChange)
		{
			if (s != null)
			{
				matToChange.mainTexture = s.texture;
				if (s.packed)
				{
					// Maps the sprite's atlas rectangle to UVs. For example, a rect with x=64 and
					// width=128 in a 256-wide texture gives offset 0.25 and scale 0.5. Unpacked
					// sprites keep the material's existing offset and scale.
					matToChange.mainTextureOffset = new Vector2(s.textureRect.x / s.texture.width, s.textureRect.y / s.texture.height);
					matToChange.mainTextureScale = new Vector2(s.textureRect.width / s.texture.width, s.textureRect.height / s.texture.height);
				}
			}
			else
			{
				matToChange.mainTexture = Resources.Load<Sprite>(TexturePath + TextureInvalid).texture;
			}
		}

		public Sprite GetInvalidTexture()
		{
			return GetTexture(TextureInvalid);
		}

		public Sprite GetInvisibleTexture()
		{
			return GetTexture(TextureInvisible);
		}

		public TextAsset LoadTextAsset(string name)
		{
			LoadingReference lr = new LoadingReference();
			lr.LoadImmediate(name, typeof(TextAsset));
			// Unlike LoadAsset, there is no isValid check, and Unload is used instead of Dispose.
			TextAsset ret = lr.asset as TextAsset;
			lr.Unload();
			return ret;
		}

		public GameObject LoadGameObject(string name)
		{
			return LoadAsset(name, typeof(GameObject)) as GameObject;
		}

		public GameObject CloneGameObject(string name)
		{
			GameObject obj = LoadGameObject(name);
			if (obj != null)
			{
				return GameObject.Instantiate(obj);
			}
			return null;
		}

		public T CloneGameObject<T>(string name) where T: Component
		{
			GameObject obj = LoadGameObject(name);
			if (obj != null)
			{
				// Returns null without instantiating when the prefab lacks a T component.
				T spriteAsset = obj.GetComponent<T>();
				if (spriteAsset != null)
				{
					GameObject instance = GameObject.Instantiate(obj);
					return instance.GetComponent<T>();
				}
			}
			return null;
		}

		public abstract class LoadRequest
		{
			protected AssetBundleRequest _request;
			private bool _isCancelled;
			public LoadRequest(AssetBundleRequest request)
			{
				_request = request;
			}
			public bool IsCancelled
			{
				get { return _isCancelled; }
			}
			public void Cancel()
			{
				_isCancelled = true;
			}
			public bool IsReady()
			{
				return _request.isDone;
			}
			public abstract void Execute();
		}

		public class ImageLoadRequest : LoadRequest
		{
			protected UnityEngine.UI.Image _image;
			public ImageLoadRequest(AssetBundleRequest request, UnityEngine.UI.Image image) : base(request)
			{
				_image = image;
			}
			public override void Execute()
			{
				// Skips the assignment if the image was destroyed while the bundle was loading.
				if (!_image.IsDestroyed())
				{
					_image.sprite = _request.asset as Sprite;
				}
			}
		}

	}
}
