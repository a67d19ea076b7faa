/*
 * Deactivates its GameObject on wake, and again each frame, when the running platform is on the
 * blacklist. Once the object is inactive, Update no longer runs.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
    public class PlatformSpecificFX : MonoBehaviour
    {
        public List<RuntimePlatform> BlacklistedPlatforms = new List<RuntimePlatform>();
        private void Awake()
        {
            UpdateActiveState();
        }

        private void Update()
        {
            UpdateActiveState();
        }

        private void UpdateActiveState()
        {
            if (BlacklistedPlatforms.Contains(Application.platform))
            {
                gameObject.SetActive(false);
            }
        }
    }
}
