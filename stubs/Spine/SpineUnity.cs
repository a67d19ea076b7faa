// Stand-in for spine-unity (Spine.Unity: SkeletonDataAsset, SkeletonRenderer, SkeletonAnimation;
// Spine.Unity.Modules: SkeletonRendererCustomMaterials). Nothing is drawn; a SkeletonAnimation keeps its
// skeleton and animation state and advances them each frame by Time.deltaTime * timeScale.
using System.Collections.Generic;
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonDataAsset : ScriptableObject
    {
        public float defaultMix;
        SkeletonData skeletonData;
        AnimationStateData stateData;

        /// <summary>The stand-in ships no skeleton files: the data is blank and named after the asset.</summary>
        public SkeletonData GetSkeletonData(bool quiet)
        {
            if (skeletonData == null)
            {
                skeletonData = new SkeletonData(name);
                stateData = new AnimationStateData(skeletonData) { DefaultMix = defaultMix };
            }
            return skeletonData;
        }

        public AnimationStateData GetAnimationStateData()
        {
            GetSkeletonData(true);
            return stateData;
        }

        public void Clear()
        {
            skeletonData = null;
            stateData = null;
        }
    }

    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshRenderer))]
    public class SkeletonRenderer : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string initialSkinName;
        [System.NonSerialized] public bool valid;
        [System.NonSerialized] public Skeleton skeleton;

        public SkeletonDataAsset SkeletonDataAsset { get { return skeletonDataAsset; } }

        public Skeleton Skeleton
        {
            get
            {
                Initialize(false);
                return skeleton;
            }
        }

        public virtual void Awake()
        {
            Initialize(false);
        }

        public virtual void ClearState()
        {
            valid = false;
            skeleton = null;
        }

        /// <summary>Builds the skeleton from the data asset (blank data when the asset is absent).</summary>
        public virtual void Initialize(bool overwrite)
        {
            // (a copy made by Instantiate carries `valid` but not the skeleton: it builds its own)
            if (valid && skeleton != null && !overwrite)
            {
                return;
            }
            ClearState();
            // With no data asset, this stub still builds a blank skeleton named after the
            // GameObject and sets valid. spine-unity leaves the renderer invalid when the asset is
            // missing.
            SkeletonData data = skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(false) : new SkeletonData(name);
            skeleton = new Skeleton(data);
            valid = true;

            // The atlas material the renderer would draw with.
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer != null && meshRenderer.sharedMaterial == null)
            {
                meshRenderer.sharedMaterial = new Material(Shader.Find("Spine/Skeleton")) { name = data.name + "_Material" };
            }
        }

        /// <summary>
        /// Empty here, so no mesh is built. spine-unity's SkeletonRenderer regenerates the skeleton
        /// mesh in LateUpdate each frame.
        /// </summary>
        public virtual void LateUpdate() { }
    }

    public class SkeletonAnimation : SkeletonRenderer
    {
        public Spine.AnimationState state;
        public bool loop;
        public float timeScale = 1;

        [SerializeField] [SpineAnimation] string _animationName;

        public Spine.AnimationState AnimationState { get { return state; } }

        /// <summary>The animation on track 0; setting it plays that animation with the current loop setting.</summary>
        public string AnimationName
        {
            get
            {
                if (!valid)
                {
                    return _animationName;
                }
                TrackEntry entry = state.GetCurrent(0);
                return entry == null ? null : entry.Animation.Name;
            }
            set
            {
                if (_animationName == value && valid && state.GetCurrent(0) != null)
                {
                    return;
                }
                _animationName = value;
                if (!valid)
                {
                    return;
                }
                if (string.IsNullOrEmpty(value))
                {
                    state.ClearTrack(0);
                }
                else
                {
                    state.SetAnimation(0, value, loop);
                }
            }
        }

        public override void ClearState()
        {
            base.ClearState();
            if (state != null)
            {
                state.ClearTracks();
            }
        }

        public override void Initialize(bool overwrite)
        {
            if (valid && skeleton != null && state != null && !overwrite)
            {
                return;
            }
            base.Initialize(overwrite);
            if (!valid)
            {
                return;
            }
            // Without a data asset, the state gets its own AnimationStateData over the blank
            // skeleton's data, so DefaultMix stays at zero.
            AnimationStateData stateData = skeletonDataAsset != null ? skeletonDataAsset.GetAnimationStateData() : new AnimationStateData(skeleton.Data);
            state = new Spine.AnimationState(stateData);
            if (!string.IsNullOrEmpty(_animationName))
            {
                state.SetAnimation(0, _animationName, loop);
                Update(0);
            }
        }

        public virtual void Update()
        {
            Update(Time.deltaTime);
        }

        public virtual void Update(float deltaTime)
        {
            if (!valid)
            {
                return;
            }
            deltaTime *= timeScale;
            skeleton.Update(deltaTime);
            state.Update(deltaTime);
            state.Apply(skeleton);
        }
    }

    public class SpineAnimation : PropertyAttribute { }
}

namespace Spine.Unity.Modules
{
    public class SkeletonRendererCustomMaterials : MonoBehaviour
    {
        public SkeletonRenderer skeletonRenderer;
        readonly Dictionary<Material, Material> customMaterialOverrides = new Dictionary<Material, Material>();

        /// <summary>Draws originalMaterial as replacementMaterial (the stand-in keeps the pair and gives it to the renderer).</summary>
        public void SetCustomMaterialOverride(Material originalMaterial, Material replacementMaterial)
        {
            customMaterialOverrides[originalMaterial] = replacementMaterial;
            Apply();
        }

        public void RemoveCustomMaterialOverride(Material originalMaterial)
        {
            if (customMaterialOverrides.TryGetValue(originalMaterial, out Material replacement))
            {
                customMaterialOverrides.Remove(originalMaterial);
                MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
                if (meshRenderer != null && meshRenderer.sharedMaterial == replacement)
                {
                    meshRenderer.sharedMaterial = originalMaterial;
                }
            }
        }

        public void Reset()
        {
            skeletonRenderer = GetComponent<SkeletonRenderer>();
            customMaterialOverrides.Clear();
        }

        void Apply()
        {
            MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
            if (meshRenderer == null)
            {
                return;
            }
            Material current = meshRenderer.sharedMaterial;
            if (current != null && customMaterialOverrides.TryGetValue(current, out Material replacement))
            {
                meshRenderer.sharedMaterial = replacement;
            }
        }
    }
}
