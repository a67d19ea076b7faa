/*
 * Fills content with one ResourceQuantityControl per resource id in StaticData.RESOURCES that the
 * user has with Capacity above zero. The rows are rebuilt from scratch on Start and again on each
 * change of the user's Modifier, with the subscription removed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
	public class ResourcesQuantityControl : Control 
	{
        public ResourceQuantityControl resourcePrefab;
        public RectTransform content;

        protected override void Start()
        {
            base.Start();

            Game.instance.user.Modifier.onChange += OnModifierChange;

            UpdateUI();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Game.instance.user.Modifier.onChange -= OnModifierChange;
        }

        private void UpdateUI()
        {
            // The rebuild is skipped while the object is inactive in the hierarchy, and this class
            // has no enable handler that repeats it.
            if (!gameObject.activeInHierarchy)
                return;
            // Old rows are destroyed first, so each rebuild leaves exactly one row per qualifying
            // resource.
            Utils.DestroyChildren(content);
            foreach (string resourceId in StaticData.RESOURCES)
            {
                Resource resource = Game.instance.user.FindResourceByUid(resourceId);
                if (resource != null && resource.Capacity > 0)
                {
                    ResourceQuantityControl clone = Control.Clone<ResourceQuantityControl>(resourcePrefab);
                    clone.gameObject.name = resource.GetQuantityUiName();
                    clone.data = resource;
                    clone.SetParent(content);
                }
            }
        }

        void OnModifierChange(object sender, CallbackArg e)
        {
            UpdateUI();
        }
	}
}
