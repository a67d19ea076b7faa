/*
 * Holds the static data crc and a server address with a default.
 */
using UnityEngine;

namespace Bellanor
{
  public class LoadingSetting
  {
    public long staticDataCrc;
    public string server = "wss://game-server.example"; 
  }
}
