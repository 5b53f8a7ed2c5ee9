/*
 * Reads the service settings once, in the constructor, from the current application domain's
 * appSettings and falls back to fixed defaults for any key that is absent or blank. It also
 * records which configuration file was consulted, whether it exists, and whether every key was
 * present. Because the class is serializable, a copy can leave the domain that built it.
 */
using System;
using System.Configuration;
using System.IO;

namespace torneTec.Common.MessageHandler
{
  [Serializable]
  public class MessageServiceRemoteSettings
  {
    public static readonly string DefaultLogFilePath = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MessageHandler");

    /// <summary>
    /// Starts true and is cleared by Setting on any absent or empty key, so it is meaningful only
    /// after all four lookups.
    /// </summary>
    private bool allSet = true;

    public MessageServiceRemoteSettings()
    {
      // appSettings of the service's own configuration file (MessageHandler.exe.config)
      this.LogFilePath = Setting("LogFilePath") ?? DefaultLogFilePath;
      // bool.Parse accepts only true or false, in any case; any other text throws here.
      this.Debug = bool.Parse(Setting("Debug") ?? "false");
      this.CompatibleLoggerVersion = new Version(Setting("CompatibleLoggerVersion") ?? "0.0");
      this.NewDefaultLogFile = Setting("NewDefaultLogFile") ?? "MessageService";

      string configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
      this.ConfigLoaded = new Storage.ConfigLoadingResult
      {
        ConfigFile = configFile,
        Loaded = File.Exists(configFile),
        AllSet = this.allSet
      };
    }

    public string LogFilePath { get; set; }
    public bool Debug { get; set; }
    public Version CompatibleLoggerVersion { get; set; }
    public string NewDefaultLogFile { get; set; }
    public Storage.ConfigLoadingResult ConfigLoaded { get; private set; }

    private string Setting(string key)
    {
      string value = ConfigurationManager.AppSettings[key];
      if (string.IsNullOrEmpty(value))
      {
        this.allSet = false;
        return null;
      }
      return value;
    }
  }
}
