/*
 * Shows a hero's PvP skill in unlock mode next to an asynchronously loaded copy of that hero's
 * detail-card body. OnUpdateUI passes data to the skill control and starts loading the asset named
 * from the hero's miniAsset plus "DetailCard". The load reference, the spawned body and its
 * skeleton animation are shared state that UnloadBody clears together. This happens both when the
 * asset name changes and when the control is destroyed.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;

namespace Bellanor
{
    public class UnlockPvPSkillControl : ObjectControl
    {
        public RectTransform heroBodyRoot;
        public DetailHeroPvpSkillControl pvpSkillControl;

        GameObject _heroBody;
        SkeletonAnimation _skeletonAnim;
        LoadingReference _bodyReference;

        /// <summary>
        /// Casts data to HeroPvpSkillInfo, so non-null data of any other type throws
        /// InvalidCastException.
        /// </summary>
        private Customer hero
        {
            get
            {
                if (data != null)
                {
                    return ((DetailHeroPvpSkillControl.HeroPvpSkillInfo)data).hero;
                }
                return null;
            }
        }

        protected override void OnDestroy()
        {
            UnloadBody();
            base.OnDestroy();
        }

        protected override void OnUpdateUI()
        {
            if (data != null)
            {
                pvpSkillControl.isUnlockMode = true;
                pvpSkillControl.data = data; //kind of goofy as it needs the pvpinfo from the hero

                if (hero != null)
                {
                    var assetName = hero.data.miniAsset + "DetailCard";

                    // A different hero needs a different asset, so the old reference and body are
                    // released first; with the same name, no new load starts.
                    if (_bodyReference != null && assetName != _bodyReference.name)
                        UnloadBody();

                    if (_bodyReference == null)
                    {
                        _bodyReference = new LoadingReference();
                        _bodyReference.OnAsyncResult += OnHeroBodyLoad;
                        _bodyReference.LoadAsync(assetName, typeof(GameObject));
                    }
                }
            }
        }

        void UnloadBody()
        {
            if (_bodyReference != null)
            {
                _bodyReference.OnAsyncResult -= OnHeroBodyLoad;
                _bodyReference.Unload();
                _bodyReference = null;
                if (_heroBody != null)
                    Destroy(_heroBody);
                _heroBody = null;
                _skeletonAnim = null;
            }
        }

        void OnHeroBodyLoad(LoadResult result)
        {
            // The handler detaches itself, so each reference produces at most one body here.
            _bodyReference.OnAsyncResult -= OnHeroBodyLoad;

            if (result == LoadResult.Success)
            {
                GameObject bodyClone = _bodyReference.GetAsset<GameObject>();
                // Spawns a copy instead of using the loaded asset directly, so UnloadBody only
                // destroys the copy.
                _heroBody = Instantiate(bodyClone);
                _heroBody.name = bodyClone.name;

                // Passing false keeps the prefab's local position, rotation and scale under
                // heroBodyRoot.
                _heroBody.transform.SetParent(heroBodyRoot.transform, false);

                _skeletonAnim = _heroBody.GetComponentInChildren<SkeletonAnimation>();
                if (_skeletonAnim != null)
                {
                    _skeletonAnim.AnimationName = "idle";
                }
            }
        }
    }
}
