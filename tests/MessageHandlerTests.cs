/*
 * End-to-end xUnit tests that run copies of MessageHandler.exe under mono-service, each in its own
 * temporary folder with a generated configuration. They reach its objects over an IPC client
 * channel, then kill the process and read the logs it left behind. Other tests load settings in a
 * separate application domain or call the tracer directly. StartService, Connect and Stop are used
 * in that order, with Stop in finally so that a failed assertion never leaves a service running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Microsoft.Win32;
using torneTec.Common.MessageHandler;
using Xunit;

public class MessageHandlerTests
{
  private const string Url = "ipc://torneTecMessageHandler/";
  /// <summary>
  /// LoggerCheckPicksTheConcurrentLogFile writes the default value of this key's LocalServer32
  /// subkey and afterwards deletes the whole key.
  /// </summary>
  private const string LoggerKey = @"CLSID\{1ACF15AC-0E2F-11D1-888F-0060977727C5}";
  /// <summary>
  /// The service assembly's location is the executable copied into each test folder.
  /// </summary>
  private static readonly string ExePath = typeof(MessageService).Assembly.Location;

  static MessageHandlerTests()
  {
    // Registered once per test process, because registering the same channel a second time throws.
    ChannelServices.RegisterChannel(new IpcClientChannel(), false);
  }

  private static string NewFolder()
  {
    // A GUID folder name keeps repeated runs from sharing logs or lock files.
    return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
  }

  private static string WriteConfig(string folder, string settings)
  {
    string configFile = Path.Combine(folder, "MessageHandler.exe.config");
    // Settings is inserted as raw text, so callers pass ready-made add elements with single-quoted
    // attributes.
    File.WriteAllText(configFile, "<configuration><appSettings>" + settings + "</appSettings></configuration>");
    return configFile;
  }

  // MessageHandler.exe under mono-service in a fresh folder that is its application base and LogFilePath
  private static Process StartService(out string folder, string compatibleLoggerVersion = "1.0")
  {
    folder = NewFolder();
    File.Copy(ExePath, Path.Combine(folder, "MessageHandler.exe"));
    WriteConfig(folder, "<add key='LogFilePath' value='" + folder + "'/><add key='Debug' value='true'/>" +
      "<add key='CompatibleLoggerVersion' value='" + compatibleLoggerVersion + "'/><add key='NewDefaultLogFile' value='NewDefault'/>");
    // --no-daemon keeps the service in the started process so that Stop can kill it; -d sets the
    // working directory and -l places the lock file inside the test folder.
    ProcessStartInfo start = new ProcessStartInfo("mono-service",
      string.Format("--no-daemon -d:{0} -l:{0}/service.lock MessageHandler.exe", folder)) { UseShellExecute = false };
    // Mono's event log goes into the test folder, so the entries can be read back as files.
    start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine(folder, "eventlog");
    return Process.Start(start);
  }

  private static T Client<T>(string name)
  {
    // GetObject only builds a proxy; nothing crosses the channel until a member is used, so
    // connection errors appear on first access.
    return (T)Activator.GetObject(typeof(T), Url + name);
  }

  // waits until the running service answers and reads its serializer across the channel
  private static MessageSerializer Connect()
  {
    // Retries every 100 ms while the service starts. Attempts 0 to 99 are caught, and from attempt
    // 100 the filter is false, so the 101st failure propagates after about ten seconds.
    for (int attempt = 0; ; attempt++)
    {
      try
      {
        return Client<MessageService>("MessageService").MessageSerializer;
      }
      catch (Exception) when (attempt < 100)
      {
        Thread.Sleep(100);
      }
    }
  }

  private static void Stop(Process service)
  {
    // A plain kill sends SIGTERM rather than killing outright; the wait of up to 20 seconds then
    // asserts that the process exits.
    Process.Start("kill", service.Id.ToString()).WaitForExit();
    Assert.True(service.WaitForExit(20000));
  }

  private static string Log(string folder, string file)
  {
    return File.ReadAllText(Path.Combine(folder, file));
  }

  [Fact]
  public void ServiceStartsPublishesBothObjectsAndStops()
  {
    string folder;
    Process service = StartService(out folder);
    try
    {
      // A transparent proxy shows that the serializer, a MarshalByRefObject, comes back by
      // reference.
      Assert.True(RemotingServices.IsTransparentProxy(Connect()));
      // ToString runs remotely on the object published as Serializer and returns its type name.
      Assert.Equal(typeof(MessageSerializer).FullName, Client<MessageSerializer>("Serializer").ToString());
      // the service takes no object reference from a client
      Assert.Throws<System.Security.SecurityException>(() => Client<MessageService>("MessageService").Equals(Connect()));
    }
    finally
    {
      Stop(service);
    }
    // Logs are read only after Stop, once the process has gone; the flags mirror the config
    // written by StartService.
    Assert.Contains("MessageService_Startup: Configuration data taken from " + Path.Combine(folder, "MessageHandler.exe.config") +
      "; Loading succeeded: True; All set: True", Log(folder, "MessageHandler.log"));
    // With no logger registered and Debug set to true, the initialization trace is expected in
    // torneTec.log.
    Assert.Contains("MessageService: MessageService initialized", Log(folder, "torneTec.log"));
    // After Stop nothing answers at the URL, so the first remote access throws.
    Assert.ThrowsAny<Exception>(() => Client<MessageService>("MessageService").MessageSerializer);
  }

  /// <summary>
  /// Runs a service with the given CompatibleLoggerVersion and waits only until it answers. It then
  /// checks each startup trace and expects the initialization trace in concurrentLog.
  /// </summary>
  private static void AssertLoggerCheck(string compatibleLoggerVersion, string concurrentLog, params string[] traces)
  {
    string folder;
    Process service = StartService(out folder, compatibleLoggerVersion);
    try
    {
      Connect();
    }
    finally
    {
      Stop(service);
    }
    foreach (string trace in traces)
    {
      Assert.Contains(trace, Log(folder, "MessageHandler.log"));
    }
    Assert.Contains("MessageService initialized", Log(folder, concurrentLog));
  }

  [Fact]
  public void LoggerCheckPicksTheConcurrentLogFile()
  {
    // The test assembly's path and file version are what the service is expected to report for the
    // registered logger.
    string logger = typeof(MessageHandlerTests).Assembly.Location;
    string loggerVersion = FileVersionInfo.GetVersionInfo(logger).FileVersion;
    // Before the key exists, the service is expected to report that no logger was found and to
    // keep torneTec.log.
    AssertLoggerCheck("99.0", "torneTec.log", "No logger version installed/found");
    try
    {
      // Setting the key's default value registers the test assembly's path as the logger.
      using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(LoggerKey + @"\LocalServer32"))
      {
        key.SetValue("", logger);
      }
      // With the logger found but version 99.0 required, the trace names the configured NewDefault
      // file, and the initialization goes to NewDefault.log.
      AssertLoggerCheck("99.0", "NewDefault.log",
        "Installed concurrent Logger (path: " + logger + "), (version: " + loggerVersion + ")",
        "Incompatible logger version found. Use of new default logfile: NewDefault");
      // Requiring exactly the installed version is expected to keep torneTec.log.
      AssertLoggerCheck(loggerVersion, "torneTec.log", "Installed concurrent Logger (path: " + logger);
    }
    finally
    {
      // Runs even after a failed assertion, removing LocalServer32 together with its parent key.
      Registry.ClassesRoot.DeleteSubKeyTree(LoggerKey);
    }
  }

  [Fact]
  public void FailedStartIsLoggedAndTheRunningServiceStillAnswers()
  {
    Directory.CreateDirectory(MessageServiceRemoteSettings.DefaultLogFilePath);
    string startLog = Path.Combine(MessageServiceRemoteSettings.DefaultLogFilePath, "MessageHandler.log");
    // The failed start logs under the default folder, which may already hold text, so only the
    // text appended after this length is searched.
    int logged = File.Exists(startLog) ? File.ReadAllText(startLog).Length : 0;
    string first, second;
    Process service = StartService(out first);
    try
    {
      Connect();
      // The second copy uses the same fixed IPC URL as the running first one, and the test expects
      // it to fail and exit within 20 seconds.
      Assert.True(StartService(out second).WaitForExit(20000));
      Assert.Contains("Error while starting torneTec MessageService", File.ReadAllText(startLog).Substring(logged));
      // The error is searched for in the first .log file found anywhere below the redirected event
      // log folder.
      Assert.Contains("Error while starting torneTec MessageService", File.ReadAllText(
        Directory.GetFiles(Path.Combine(second, "eventlog"), "*.log", SearchOption.AllDirectories)[0]));
      Assert.Contains("Unexpected service termination", Log(second, "MessageHandler.log"));
      // Answering again shows that the failed start left the first service running.
      Connect();
    }
    finally
    {
      Stop(service);
    }
  }

  // the settings as OnStart creates them, in an application domain that reads the given configuration file
  private static MessageServiceRemoteSettings LoadSettings(string configFile)
  {
    // ConfigurationManager reads the current domain's configuration file, so a new domain is the
    // way to point it at another file; ApplicationBase lets the service assembly load.
    AppDomain domain = AppDomain.CreateDomain("settings", null,
      new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(ExePath), ConfigurationFile = configFile });
    try
    {
      // The object is built inside the new domain, so its constructor reads that domain's file;
      // being serializable, the returned copy stays usable after Unload.
      return (MessageServiceRemoteSettings)domain.CreateInstanceAndUnwrap(
        typeof(MessageServiceRemoteSettings).Assembly.FullName, typeof(MessageServiceRemoteSettings).FullName);
    }
    finally
    {
      AppDomain.Unload(domain);
    }
  }

  [Fact]
  public void SettingsKeepTheirDefaultsWhereTheConfigurationIsSilent()
  {
    string folder = NewFolder();
    // A file that does not exist gives Loaded false and the default path.
    MessageServiceRemoteSettings missing = LoadSettings(Path.Combine(folder, "missing.config"));
    Assert.False(missing.ConfigLoaded.Loaded);
    Assert.Equal(MessageServiceRemoteSettings.DefaultLogFilePath, missing.LogFilePath);

    // Only LogFilePath is omitted, so it falls back to the default and AllSet turns false while
    // the other three keys still apply.
    MessageServiceRemoteSettings partial = LoadSettings(WriteConfig(folder,
      "<add key='Debug' value='true'/><add key='CompatibleLoggerVersion' value='2.1'/><add key='NewDefaultLogFile' value='NewDefault'/>"));
    Assert.True(partial.ConfigLoaded.Loaded);
    Assert.False(partial.ConfigLoaded.AllSet);
    Assert.Equal(MessageServiceRemoteSettings.DefaultLogFilePath, partial.LogFilePath);
    Assert.True(partial.Debug);
    Assert.Equal(new Version(2, 1), partial.CompatibleLoggerVersion);
    Assert.Equal("NewDefault", partial.NewDefaultLogFile);
  }

  [Fact]
  public void TracerWithoutDebugLogsOnlyExceptions()
  {
    // The missing subfolder does not exist yet, so the read below succeeds only if Write creates
    // it.
    string logFile = Path.Combine(NewFolder(), "missing", "trace.log");
    ICustomTraceLogger tracer = new CustomTraceLogger(logFile, false, "Test");
    // Debug is false, so this trace is dropped before it is formatted.
    tracer.TraceMessage("hidden {0}", 1);
    tracer.LogException(new InvalidOperationException("broken"), "Check failed");
    string log = File.ReadAllText(logFile);
    Assert.DoesNotContain("hidden", log);
    // The exception's text follows the message and a colon, starting with its type name and
    // message.
    Assert.Contains("Test: Check failed: System.InvalidOperationException: broken", log);
  }
}
