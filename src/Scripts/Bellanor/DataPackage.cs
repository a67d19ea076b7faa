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
      dataBundles.Clear();

      if (_dataAssets.Count == 0)
      {
        return;
      }

      _dataAssets.Sort(_assetComparison);

      List<DataAsset> list = new List<DataAsset>();
      Dictionary<string, DataBundle> dictionary = new Dictionary<string, DataBundle>();
      foreach (DataAsset dataAsset in _dataAssets)
      {
        if (dataAsset.specificBundle != null)
        {
          DataBundle dataBundle;
          if (!dictionary.TryGetValue(dataAsset.specificBundle, out dataBundle))
          {
            dataBundle = new DataBundle(this, dataAsset.specificBundle);
            dictionary.Add(dataAsset.specificBundle, dataBundle);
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
          list.Add(dataAsset);
        }
      }

      if (list.Count != 0)
      {
        int num = 0;
        int i = 0;

        DataBundle dataBundle2 = new DataBundle(this, string.Format("{0}_{1:D2}", packageName, num));
        dataBundle2.loadLevel = list[0].loadLevel;
        dataBundles.Add(dataBundle2);

        int num2 = (assetPerBundleNumber.Count > 0) ? assetPerBundleNumber[0] : int.MaxValue;
        int num3 = 0;
        for (; i < list.Count; i++)
        {
          if (num3 == num2)
          {
            num++;
            dataBundle2 = new DataBundle(this, string.Format("{0}_{1:D2}", packageName, num));
            dataBundle2.loadLevel = list[i].loadLevel;
            dataBundles.Add(dataBundle2);
            if (num < assetPerBundleNumber.Count)
            {
              num2 = assetPerBundleNumber[num];
            }

            num3 = 0;
          }

          DataAsset dataAsset2 = list[i];
          dataBundle2.dataAssets.Add(dataAsset2);
          if (dataAsset2.type == typeof(Sprite))
          {
            num3++;
          }
        }
      }

      foreach (DataBundle dataBundle3 in dataBundles)
      {
        foreach (DataAsset dataAsset3 in dataBundle3.dataAssets)
        {
          if (dataAsset3.useAtlas && !(dataAsset3.name == "invisible"))
          {
            if (dataBundle3.bundleType == LoadingBundle.BundleType.Dynamic)
            {
              dataAsset3.SetAtlasTag(dataBundle3.filename);
            }
            else if (dataAsset3.specificBundle != null || dataAsset3.customDataPackage != null)
            {
              dataAsset3.SetAtlasTag(dataBundle3.filename);
            }
            else
            {
              dataAsset3.SetAtlasTag("Static");
            }
          }
          else
          {
            dataAsset3.SetAtlasTag(string.Empty);
          }
        }
      }
    }
  }
}
