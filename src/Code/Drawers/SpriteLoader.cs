/*
 * Loads a named sprite through a LoadingReference and hands it to a subclass, which decides where
 * the sprite and material go. Names are tried in a fixed order: the requested image, then the
 * alternate, then the "invisible" asset. Outside play mode in the editor, loading runs
 * synchronously in Awake. In play mode the sprite already on the target is kept as a fallback and
 * loading can run asynchronously, ending in OnLoadDone, which applies the sprite, reapplies any
 * material from SetMaterial and fires onLoaded.
 */
using UnityEngine;
using System;

namespace Bellanor
{
	[ExecuteInEditMode]
	public abstract class SpriteLoader : MonoBehaviour
	{
		public string imageName;
		public string alternateImageName;
		public bool autoload = false;

		protected abstract void SetTargetSprite( Sprite sprite );
		protected abstract void SetTargetMaterial( Material material );
		public abstract Sprite GetTargetSprite();

		/// <summary>
		/// Receives true when LoadAsync finds the same name already requested on a valid reference,
		/// and false after a load finishes in OnLoadDone.
		/// </summary>
		public Action<bool> onLoaded;
		
		private LoadingReference _imageReference = new LoadingReference();
		private string _requestedImageName;
		public string requestedImageName
		{
			get
			{
				return _requestedImageName;
			}
		}
		private string _requestedAlternateName;
		Sprite _initialSprite;
		Material _material;
		
		protected virtual void Awake()
		{
			// ExecuteInEditMode lets Awake run in the editor, so the image shows without entering
			// play mode; _initialSprite is captured only on the play-mode branch below.
			if ( Application.isEditor && !Application.isPlaying )
				LoadImmediate();
			else
			{
				var sprite = GetTargetSprite();
				if ( sprite == null )
					sprite = Game.instance.assets.GetTexture( "invisible" );
				_initialSprite = sprite;
			}
			if ( autoload && Application.isPlaying )
				LoadAsync();
		}
		void OnDestroy()
		{
			_imageReference.Dispose();
			_imageReference = null;
			_material = null;
		}
		public void LoadImmediate()
		{
			if ( imageName != null && imageName != string.Empty )
			{
				if ( alternateImageName != null && alternateImageName != string.Empty )
					LoadImmediate( imageName, alternateImageName );
				else
					LoadImmediate( imageName );
			}
		}
		public void LoadImmediate( string name )
		{
			LoadImmediate( name, null );
		}
		public void LoadImmediate( string name, string alternate )
		{
			// Repeat requests for a name that is already loaded are ignored, so calling this again
			// for the same name does not reload.
			if ( _imageReference.isLoaded && _requestedImageName == name )
				return;
			_requestedImageName = name;
			_requestedAlternateName = alternate;
			_imageReference.LoadImmediate( name, typeof( Sprite ) );
			if ( _requestedAlternateName != null && !_imageReference.isLoaded )
				_imageReference.LoadImmediate( alternate, typeof( Sprite ) );
			if ( !_imageReference.isLoaded )
				_imageReference.LoadImmediate( "invisible", typeof( Sprite ) );
			SetTargetSprite( _imageReference.GetAsset<Sprite>() );
		}
		
		public void SetMaterial( Material material )
		{
			_material = material;
			SetTargetMaterial( material );
		}
		
		public void LoadAsync()
		{
			if ( imageName != null && imageName != string.Empty )
			{
				if ( alternateImageName != null && alternateImageName != string.Empty )
					LoadAsync( imageName, alternateImageName );
				else
					LoadAsync( imageName );
			}
		}
		public void LoadAsync( string name )
		{
			LoadAsync( name, null );
		}
		public void LoadAsync( string name, string alternate )
		{
			// A same-name request on a valid reference fires onLoaded(true) at once instead of
			// loading again.
			if ( _imageReference.isValid && _requestedImageName == name )
			{
				Utils.Fire( onLoaded, true );
				return;
			}
			_requestedImageName = name;
			_requestedAlternateName = alternate;
			var handle = LoadingManager.instance.GetHandle(name, typeof( Sprite ) );
			// A handle that has already finished loading is attached and completed synchronously,
			// so onLoaded fires before LoadAsync returns.
			if ( handle != null && handle.isLoaded )
			{
				_imageReference.LoadImmediate( handle );
				OnLoadDone();
			}
			else
			{
				// While the load is pending, the target shows a placeholder: either the sprite
				// captured in Awake or the alternate, loaded synchronously.
				if ( _requestedAlternateName == null )
					SetTargetSprite( _initialSprite );
				else
				{
					_imageReference.LoadImmediate( alternate, typeof( Sprite ) );
					SetTargetSprite( _imageReference.GetAsset<Sprite>() );
				}
				// Subscribed before the load starts; OnLoadAsync removes the subscription, so each
				// load reaches OnLoadDone once through this path.
				_imageReference.OnAsyncResult += OnLoadAsync;
                _imageReference.LoadAsync(handle);
			}
		}
		
		public void Unload()
		{
			_imageReference.Unload();
			SetTargetSprite( _initialSprite );
		}

		void OnLoadAsync( LoadResult result )
		{
			_imageReference.OnAsyncResult -= OnLoadAsync;
			OnLoadDone();
		}
		
		void OnLoadDone()
		{
			// The cast makes the comparison use Unity's overloaded equality, which reports a
			// destroyed component as null; by then OnDestroy has set _imageReference to null.
			if ( ((MonoBehaviour)this) == null )
				return;
			if ( !_imageReference.isLoaded && _requestedAlternateName != null )
				_imageReference.LoadImmediate( _requestedAlternateName, typeof( Sprite ) );
			if ( !_imageReference.isLoaded )
				_imageReference.LoadImmediate( "invisible", typeof( Sprite ) );
			SetTargetSprite( _imageReference.GetAsset<Sprite>() );
			if ( _material != null )
				SetTargetMaterial( _material );
			Utils.Fire( onLoaded, false );
		}
	}
}
