/*
 * Loads the game's static definition tables from five JSON files, reading each one into a
 * dictionary keyed by string. Load reads the files one after another in a fixed order and returns
 * all of them together in a new DataGame. The classes below give the row shape for each file, and
 * the module, customer, worker and bulk rows each carry a bundle_id.
 */
using System;
using System.Collections.Generic;

namespace Bellanor
{
  public class DataGame
  {
    public const string DATA_DIRECTORY = "game/node.js/data/";
    public const string DATA_ITEMS_FILE = "items.json";
    public const string DATA_MODULES_FILE = "modules.json";
    public const string DATA_CUSTOMERS_FILE = "customers.json";
    public const string DATA_WORKERS_FILE = "workers.json";
    public const string DATA_BULKS_FILE = "bulks.json";
    
    public Dictionary<String, DataGameItem> items;
    public Dictionary<String, DataGameModule> modules;
    public Dictionary<String, DataGameCustomer> customers;
    public Dictionary<String, DataGameWorker> workers;
    public Dictionary<String, DataGameBulk> bulks;
    
    /// <summary>
    /// Every call reads all five files again and builds a new instance; nothing is cached between
    /// calls.
    /// </summary>
    public static DataGame Load()
    {
      DataGame dataGame = new DataGame();
      
      // Because the path goes through GetRootFullPath, DATA_DIRECTORY is relative to the folder
      // four levels above Application.dataPath, not to the Assets folder.
      string pathItems = LoadingUtils.GetRootFullPath(DATA_DIRECTORY + DATA_ITEMS_FILE);
      dataGame.items = JsonSerializer.DeserializeFromFile<Dictionary<String, DataGameItem>>(pathItems);
      
      string pathModules = LoadingUtils.GetRootFullPath(DATA_DIRECTORY + DATA_MODULES_FILE);
      dataGame.modules = JsonSerializer.DeserializeFromFile<Dictionary<String, DataGameModule>>(pathModules);

      string pathCustomers = LoadingUtils.GetRootFullPath(DATA_DIRECTORY + DATA_CUSTOMERS_FILE);
      dataGame.customers = JsonSerializer.DeserializeFromFile<Dictionary<String, DataGameCustomer>>(pathCustomers);

      string pathWorkers = LoadingUtils.GetRootFullPath(DATA_DIRECTORY + DATA_WORKERS_FILE);
      dataGame.workers = JsonSerializer.DeserializeFromFile<Dictionary<String, DataGameWorker>>(pathWorkers);

      string pathBulks = LoadingUtils.GetRootFullPath(DATA_DIRECTORY + DATA_BULKS_FILE);
      dataGame.bulks = JsonSerializer.DeserializeFromFile<Dictionary<String, DataGameBulk>>(pathBulks);
      
      return dataGame;
    }
  }
  
  public class DataGameItem
  {
    public String uid;
    public long level;
    public String type;
  }

  public class DataGameModule
  {
    public String uid;
    public String family;
    public String type;
    public long level;
    public long width;
    public long height;
    public long bundle_id;
  }

  public class DataGameCustomer
  {
    public String uid;
    public String mini_asset;
    public long bundle_id;
  }

  public class DataGameWorker
  {
    public String uid;
    public long bundle_id;
  }

  public class DataGameBulk
  {
    public String uid;
    public String family;
    public long bundle_id;
  }
}
