using System;
using System.Collections.Generic;

namespace Bellanor
{
    // What a build was made with: its version, whether it is a development build, its store,
    // and whether it downloads its bundles (settings, fat, bundles) from the data server or
    // reads the ones embedded in StreamingAssets.
    [Serializable]
    public class BuildSettings
    {
        public string version = "1.0.00000";
        public bool development = false;
        public eStorefront storefront = eStorefront.Default;
        public bool forceEmbedFat = false;
        public List<LoadingTarget> bundleUpdateTargets = new List<LoadingTarget> { LoadingTarget.win };

        static readonly Dictionary<eStorefront, string> _storefrontBundleIds = new Dictionary<eStorefront, string>
        {
            { eStorefront.Default, "com.bellanor.shopheroes" },
            { eStorefront.Steam, "com.bellanor.shopheroes.steam" },
            { eStorefront.Huawei, "com.bellanor.shopheroes.huawei" },
        };

        public static string GetStorefrontBundleId(eStorefront storefront)
        {
            return _storefrontBundleIds[storefront];
        }

        public string GetVersion()
        {
            return version;
        }

        public bool IsDevVersion()
        {
            return development;
        }

        public string GetWhereAmIVersion()
        {
            return version.Replace('.', '-');
        }

        public string GetChinaAndroidVersion()
        {
            return version.Replace('.', '-');
        }

        public bool IsSupportBundleUpdate(LoadingTarget target)
        {
            return !forceEmbedFat && bundleUpdateTargets.Contains(target);
        }
    }
}
