/*
 * Serializable record of an asset's name, type, load level, bundle, package and atlas settings.
 */
using System;

namespace Bellanor
{
  [Serializable]
  public class DataAsset
  {
    public string name;
    public Type type;
    public int loadLevel;
    public string specificBundle;
    public DataPackage customDataPackage;
    public bool useAtlas;
    public string atlasTag;

    public void SetAtlasTag(string tag)
    {
      atlasTag = tag;
    }
  }
}
