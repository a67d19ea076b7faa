/*
 * While enabled, swaps a Spine skeleton's first shared material for a copy that uses a shader
 * named by the subclass. On the first enable it finds or adds the SkeletonRendererCustomMaterials
 * holder, clones the original material and sets the shader. Each enable then lets the subclass
 * update the copy and registers the override; disabling removes it. The color property writes
 * _Color on the copy once the copy exists.
 */
using UnityEngine;

using Spine.Unity.Modules;

namespace Bellanor
{
    public abstract class SpineMaterialChanger : MonoBehaviour
    {
        protected abstract string materialToSet { get; }

        private SkeletonRendererCustomMaterials _skCustomMats;
        protected Material _mat;
        protected Material _origMat;

        public Material material { get { return _mat; } }
        
        private Color _color = Color.white;

        public Color color
        {
            get { return _color; }
            set {
                _color = value;
                if (_mat != null)
                {
                    _mat.SetColor("_Color", _color);
                }
            }
        }

        private void OnEnable()
        {
            if (_skCustomMats == null)
            {
                _skCustomMats = GetComponent<SkeletonRendererCustomMaterials>();
                if (_skCustomMats == null)
                {
                    _skCustomMats = gameObject.AddComponent<SkeletonRendererCustomMaterials>();
                    _skCustomMats.Reset();
                }
                
                // Only material slot 0 is replaced; the clone keeps the original's properties and
                // textures while its shader changes.
                _origMat = GetComponent<MeshRenderer>().sharedMaterials[0];
                _mat = Instantiate(_origMat) as Material;
                _mat.shader = Shader.Find(materialToSet);
            }
            
            UpdateMaterial();
            _skCustomMats.SetCustomMaterialOverride(_origMat, _mat);
        }
        
        protected virtual void UpdateMaterial () { }

        private void OnDisable()
        {
            if (_origMat != null)
            {
                _skCustomMats.RemoveCustomMaterialOverride(_origMat);
            }
        }
    }
    
    public class SpineSaturateMaterialChanger : SpineMaterialChanger
    {
        protected override string materialToSet { get { return "Custom/SpineDesaturate"; } }

        public float saturate;
        public float contrast = 0.5f;

        /// <summary>
        /// Runs on each enable before the override is registered, and pushes the contrast and the
        /// current color into the copy.
        /// </summary>
        protected override void UpdateMaterial()
        {
            _mat.SetFloat("_Amount", 1f);
            _mat.SetFloat("_Contrast", contrast);
            _mat.SetColor("_Color", color);
        }
    }
    
    public class SpineUIGlowMaterialChanger : SpineMaterialChanger
    {
        protected override string materialToSet { get { return "Custom/SpineUIGlow"; } }
    }
}
