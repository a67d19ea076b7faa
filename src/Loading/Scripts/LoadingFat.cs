/*
 * Holds a table of bundles, each with its version, crc, flags, load level and list of assets. Load
 * and Save convert the table to and from JSON text through JsonSerializer, and GetBundleEntry
 * looks up a bundle by name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor
{
  public class LoadingFat
  {
    public class AssetEntry
    {
      public string name;
      public string path;
      public string type;
    };

    public class BundleEntry
    {
      public string name;
      public long version;
      public long crc;
      public bool embedded;
      public bool dynamic;
      public long level;
      public bool compressed;
      public List<AssetEntry> assets = new List<AssetEntry>();
    };

    public List<BundleEntry> bundles = new List<BundleEntry>();

    public static LoadingFat Load( string json )
    {
      return JsonSerializer.Deserialize<LoadingFat>( json );
    }

    public static string Save( LoadingFat fat )
    {
      return JsonSerializer.Serialize( fat );
    }

    /// <summary>
    /// Linear scan that returns the first entry whose name matches exactly, or null when none does.
    /// Any later entries with the same name are never returned.
    /// </summary>
    public BundleEntry GetBundleEntry( string name )
    {
      for( int i = 0; i < bundles.Count; ++i )
      {
        if( bundles[ i ].name == name )
        {
          return bundles[ i ];
        }
      }

      return null;
    }
  }
}
