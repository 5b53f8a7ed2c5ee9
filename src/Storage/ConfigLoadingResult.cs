/*
 * Serializable record: the configuration file, whether it existed, and whether every key was set.
 */
using System;

namespace torneTec.Common.Storage
{
  [Serializable]
  public class ConfigLoadingResult
  {
    public string ConfigFile { get; set; }
    public bool Loaded { get; set; }
    public bool AllSet { get; set; }
  }
}
