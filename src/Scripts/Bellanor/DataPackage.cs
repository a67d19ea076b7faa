/*
 * Holds a package of DataAssets, and UpdateDataBundles rebuilds its bundle layout from them. It
 * first sorts the assets by load level, then name. Assets naming a specificBundle are grouped into
 * one bundle per name; the rest are split into numbered bundles whose sizes come from
 * assetPerBundleNumber. Finally, every asset in the resulting bundles gets an atlas tag chosen
 * from its bundle's type and its own settings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
  [CreateAssetMenu(fileName = "DataPackage", menuName = "DataBuilder/DataPackage", order = 2)]
  public class DataPackage : ScriptableObject
  {
    public string packageName;
    
    public List<DataAsset> dataAssets
    {
      get 
      {
        return _dataAssets;
      }
    }
    
    public List<int> assetPerBundleNumber = new List<int>();
    public LoadingQuality quality;

    private List<DataAsset> _dataAssets = new List<DataAsset>();
    public List<DataBundle> dataBundles = new List<DataBundle>();
    public LoadingBundle.BundleType bundleType = LoadingBundle.BundleType.Dynamic;

    /// <summary>
    /// Sorts ascending by load level, with ties broken by name, so bundles fill in load order.
    /// </summary>
    private static Comparison<DataAsset> _assetComparison = (DataAsset l, DataAsset r) =>
    {
      if (l.loadLevel != r.loadLevel)
      {
        return l.loadLevel.CompareTo(r.loadLevel);
      }
      else
      {
        return l.name.CompareTo(r.name);
      }
    };

    public void UpdateDataBundles()
    {
      // The list is cleared first, so an empty asset list leaves no bundles at all.
      dataBundles.Clear();

      if (_dataAssets.Count == 0)
      {
        return;
      }

      _dataAssets.Sort(_assetComparison);

      List<DataAsset> unbundledAssets = new List<DataAsset>();
      Dictionary<string, DataBundle> specificBundles = new Dictionary<string, DataBundle>();
      foreach (DataAsset dataAsset in _dataAssets)
      {
        if (dataAsset.specificBundle != null)
        {
          DataBundle dataBundle;
          if (!specificBundles.TryGetValue(dataAsset.specificBundle, out dataBundle))
          {
            // Because of the sort, the first asset of each name carries that bundle's lowest load
            // level.
            dataBundle = new DataBundle(this, dataAsset.specificBundle);
            specificBundles.Add(dataAsset.specificBundle, dataBundle);
            dataBundles.Add(dataBundle);
            dataBundle.loadLevel = dataAsset.loadLevel;
          }

          if (dataAsset.loadLevel < dataBundle.loadLevel)
          {
            dataBundle.loadLevel = dataAsset.loadLevel;
          }

          dataBundle.dataAssets.Add(dataAsset);
        }
        else
        {
          unbundledAssets.Add(dataAsset);
        }
      }

      if (unbundledAssets.Count != 0)
      {
        int bundleIndex = 0;
        int i = 0;

        // Bundle names are packageName followed by a two-digit index, for example "pkg_00" and
        // then "pkg_01".
        DataBundle currentBundle = new DataBundle(this, string.Format("{0}_{1:D2}", packageName, bundleIndex));
        currentBundle.loadLevel = unbundledAssets[0].loadLevel;
        dataBundles.Add(currentBundle);

        // Bundle k is capped at assetPerBundleNumber[k]; bundles past the end of the list reuse
        // the last cap, and an empty list puts everything in one bundle.
        int spritesPerBundle = (assetPerBundleNumber.Count > 0) ? assetPerBundleNumber[0] : int.MaxValue;
        int spriteCount = 0;
        for (; i < unbundledAssets.Count; i++)
        {
          // Only Sprites count toward the cap, and the check runs before an asset is added. For
          // example, with a cap of 2 and assets S1, S2, X (not a sprite), S3, the X opens bundle
          // _01 and S3 joins it.
          if (spriteCount == spritesPerBundle)
          {
            bundleIndex++;
            currentBundle = new DataBundle(this, string.Format("{0}_{1:D2}", packageName, bundleIndex));
            currentBundle.loadLevel = unbundledAssets[i].loadLevel;
            dataBundles.Add(currentBundle);
            if (bundleIndex < assetPerBundleNumber.Count)
            {
              spritesPerBundle = assetPerBundleNumber[bundleIndex];
            }

            spriteCount = 0;
          }

          DataAsset asset = unbundledAssets[i];
          currentBundle.dataAssets.Add(asset);
          if (asset.type == typeof(Sprite))
          {
            spriteCount++;
          }
        }
      }

      foreach (DataBundle bundle in dataBundles)
      {
        foreach (DataAsset asset in bundle.dataAssets)
        {
          // Non-atlas assets and the asset named "invisible" get an empty tag. Other assets take
          // their bundle's filename if the bundle is Dynamic or the asset names a specificBundle
          // or customDataPackage; otherwise they share the "Static" tag.
          if (asset.useAtlas && !(asset.name == "invisible"))
          {
            if (bundle.bundleType == LoadingBundle.BundleType.Dynamic)
            {
              asset.SetAtlasTag(bundle.filename);
            }
            else if (asset.specificBundle != null || asset.customDataPackage != null)
            {
              asset.SetAtlasTag(bundle.filename);
            }
            else
            {
              asset.SetAtlasTag("Static");
            }
          }
          else
          {
            asset.SetAtlasTag(string.Empty);
          }
        }
      }
    }
  }
}
