/*
 * Base class for painters that take controller input, apply or flip a placement and receive a
 * texture. LoadTextureAsync loads a named GameObject asset. When the load succeeds, the texture
 * held by its TextureReference goes to SetTexture and the temporary instance is destroyed.
 */
using UnityEngine;

namespace Bellanor
{
    public abstract class BasePainter : InputBehaviour
    {
        protected LoadingReference _loadRef;

        public abstract void OnControllerDown(PainterController.PainterControllerDirection direction);
        public abstract void Apply();
        public abstract void Flip(bool updateCamera);
        public abstract void StartPaint();
        public abstract void SetTexture(Texture texture);
        public abstract string GetTilesPlacement();
        public abstract void ResetPlacement();

        public void LoadTextureAsync(string textureName)
        {
            // Unhooks any earlier request so that a late result from it cannot replace the texture
            // of the newer one.
            if (_loadRef != null)
            {
                _loadRef.OnAsyncResult -= OnAsyncTextureLoad;
                _loadRef = null;
            }
            _loadRef = new LoadingReference();
            _loadRef.OnAsyncResult += OnAsyncTextureLoad;
            _loadRef.LoadAsync(textureName, typeof (GameObject));
        }

        private void OnAsyncTextureLoad(LoadResult result)
        {
            _loadRef.OnAsyncResult -= OnAsyncTextureLoad;

            if (result != LoadResult.Success) return;

            var go = _loadRef.Instanciate<GameObject>();
            var tex = go.GetComponent<TextureReference>().texture;
                    
            SetTexture(tex);
            Game.Destroy(go);
        }
    }
}
