/*
 * Loads a named part prefab asynchronously, places it as a child of this object and keeps its
 * sorting, tint and Spine animation in step with the parent. ChangePart clears old children,
 * builds the asset name and starts the load. OnPartLoaded instantiates the prefab, scales child
 * sorting offsets, collects renderers and skeletons, and reapplies the stored color. SetColor and
 * ResetAnim then act on what OnPartLoaded collected, and the last color set is kept so it survives
 * reloads and re-enabling.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
    [ExecuteInEditMode]
    public class Attachment : MonoBehaviour {

        public int layer;

        private GameObject _attachment;
        private LoadingReference _partLoader = new LoadingReference();
        private ParentSorting _parentSorting;

        private bool _attchmentIsSpine;
        private Spine.Unity.SkeletonAnimation _parentAnim;

        private List<Renderer> _attachRenderers = new List<Renderer>();
        private List<Spine.Unity.SkeletonAnimation> _anims = new List<Spine.Unity.SkeletonAnimation>();
        private Spine.Unity.SkeletonAnimation _anim;
        private ShopkeeperPartsContainer _parentContainer;
        private Color _color = Color.white;

        private ParentSorting[] _sorintgParentInChildren;
        private int _sortingScale;


        void Awake()
        {
            _parentSorting = gameObject.GetComponent<ParentSorting>();
            if(_parentSorting == null)
            {
                _parentSorting = gameObject.AddComponent<ParentSorting>();
            }
            // Higher layer values sort further back: a layer of 2 gives a sorting offset of -2.
            _parentSorting.SortingOffset = -layer;
            _parentSorting.UpdateSorting();
            _partLoader.OnAsyncResult += OnPartLoaded;
        }

        void OnDestroy()
        {
            _attachRenderers.Clear();
            _anims.Clear();
            _partLoader.OnAsyncResult -= OnPartLoaded;
        }

        public void ChangePart(string partName, bool isFemale, bool isBack, int sortingScale)
        {
            // Old children are removed first, so a null partName simply leaves the attachment
            // empty.
            Utils.DestroyChildren(transform);
            _sortingScale = sortingScale;
            if(partName == null)
            {
                return;    
            }

            // Suffixes stack in this order: part "hat" with isFemale and isBack loads "hat_f_b".
            if(isFemale)
            {
                partName += "_f";   
            }

            if (isBack)
            {
                partName += "_b";
            }

            if (_partLoader.isLoaded)
            {
                _partLoader.Unload();
            }

            // Both are read from the direct parent, so this object needs a parent before
            // ChangePart is called.
            _parentAnim = transform.parent.GetComponent<Spine.Unity.SkeletonAnimation>();
            _parentContainer = transform.parent.GetComponent<ShopkeeperPartsContainer>();
            _attachment = null;
            _anim = null;
            _partLoader.LoadAsync(partName, typeof(GameObject));
        }

        private void OnPartLoaded(LoadResult result)
        {
            if(result != LoadResult.SUCCESS)
            {
                return;
            }
            // Parenting with worldPositionStays false keeps the prefab's local placement relative
            // to this object.
            _attachment = (GameObject)Instantiate(_partLoader.GetAsset<GameObject>());
            _attachment.layer = transform.gameObject.layer;
            _attachment.transform.SetParent(transform, false);
            Renderer rend = _attachment.GetComponent<Renderer>();
            if(rend != null)
            {
                rend.sortingOrder = 0;
            }
            _anim = _attachment.GetComponent<Spine.Unity.SkeletonAnimation>();
            _attchmentIsSpine = _anim != null;

            _sorintgParentInChildren = _attachment.GetComponentsInChildren<ParentSorting>();
            // Each child ParentSorting offset is multiplied, e.g. an offset of 3 with scale 2
            // becomes 6; a scale of 1 skips the loop.
            if(_sortingScale != 1)
            {
                foreach(ParentSorting sortingPair in _sorintgParentInChildren)
                {
                    sortingPair.SortingOffset *= _sortingScale;
                    sortingPair.UpdateSorting();
                }
            }


            _attachRenderers.Clear();
            // Collected from this object's whole subtree, inactive children included, so SetColor
            // can reach renderers it has hidden.
            _attachRenderers.AddRange(GetComponentsInChildren<Renderer>(true));

            _anims.Clear();
            // _anim is added even when null; ResetAnim skips null entries.
            _anims.Add(_anim);
            _anims.AddRange(GetComponentsInChildren<Spine.Unity.SkeletonAnimation>(true));

            SetColor(_color);

            if(_attchmentIsSpine)
            {
                _parentContainer.ResetAllAnims();   
            }
        }

        private void OnEnable()
        {
            SetColor(_color);
        }

        public void SetColor(Color c)
        {
            _color = c;
            if(_attachment)
            {
                if(_attchmentIsSpine)
                {
                    // Spine parts are not tinted here, so alpha only switches the whole
                    // attachment: above 0.9 shows it, and 0.9 or less hides it.
                    if(c.a > 0.9f)
                    {
                        _attachment.SetActive(true);
                    }
                    else
                    {
                        _attachment.SetActive(false);
                    }
                }
                else
                {
                    foreach(Renderer rend in _attachRenderers)
                    {
                        if(rend != null)
                        {
                            // Particle systems are shown or hidden by the same 0.9 alpha rule,
                            // while other renderers are tinted through their material.
                            if (rend is ParticleSystemRenderer)
                            {
                                if (c.a > 0.9f)
                                {
                                    rend.gameObject.SetActive(true);
                                }
                                else
                                {
                                    rend.gameObject.SetActive(false);
                                }
                            }
                            else
                            {
                                rend.material.color = c;
                            }
                        }                        
                    }
                }
            }
        }

        public void ResetAnim()
        {
            // Restarts every collected skeleton on track 0 at time 0, looping, with the parent's
            // current animation name, so attached parts stay in sync with the body.
            if (_attchmentIsSpine && _parentAnim != null)
            {
                foreach(Spine.Unity.SkeletonAnimation anim in _anims)
                {
                    if (anim != null && anim.state != null)
                    {
                        var track = anim.state.SetAnimation(0, _parentAnim.AnimationName, true);
                        track.time = 0;
                    }
                }
            }
        }
    }
}
