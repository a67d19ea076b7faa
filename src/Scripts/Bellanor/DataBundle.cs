/*
 * Serializable record of one bundle file in a DataPackage and its assets. bundleType is read from
 * dataPackage on each access, so dataPackage must not be null.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
  [Serializable]
  public class DataBundle
  {
    public DataPackage dataPackage;
    public string filename;
    public int loadLevel;
    public List<DataAsset> dataAssets = new List<DataAsset>();

    public DataBundle(DataPackage package, string name)
    {
      dataPackage = package;
      filename = name;
    }

    public LoadingBundle.BundleType bundleType
    {
      get { return dataPackage.bundleType; }
    }
  }
}
