/*
 * Runs the message service as a Windows service. On start it registers an IPC server channel and
 * an IPC client channel, loads the remote settings and opens a startup trace log. It then picks
 * the shared log file from the installed logger's file version, initializes a MessageService and
 * publishes it and its serializer through remoting. Start, stop and the start failure path share
 * the channel and service fields: each disconnects the service object, unregisters both channels
 * and sets the fields to null. The tracer is created before IsIncompatibleConcurrentLoggerPresent
 * runs, because that check writes to it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using System.ServiceProcess;
using System.IO;

namespace torneTec.Common.MessageHandler
{
  internal partial class MessageWindowsService : ServiceBase
  {
    /// <summary>
    /// Null until InitChannels runs, and null again after OnStop or a failed start.
    /// </summary>
    private IChannel serverChannel = null;
    private IChannel clientChannel = null;

    /// <summary>
    /// Assigned before Initialize and Marshal run, so a failure in either still reaches Disconnect
    /// in the catch block.
    /// </summary>
    private MessageService serviceObject = null;
    private ICustomTraceLogger tracer = null;

    public MessageWindowsService()
    {
      InitializeComponent();
      // With AutoLog set, ServiceBase writes start and stop entries to the event log under
      // ServiceName.
      AutoLog = true;
    }

    protected override void OnStart(string[] args)
    {
      try
      {
        // Init Channels for communication
        InitChannels();

        // request additional time for initialization.
        try
        {
          // Asks the service control manager for 5000 ms more before the start counts as hung.
          RequestAdditionalTime(5000);
        }
        catch (NotImplementedException)
        {
          // Mono's ServiceBase doesn't implement it: go on without
        }

        // Creation of a MessageService object
        MessageServiceRemoteSettings remoteSettings = new MessageServiceRemoteSettings();
        Storage.ConfigLoadingResult configLoaded = remoteSettings.ConfigLoaded;
        // The startup trace and the fallback error file below both use MessageHandler.log.
        string startupTracerPath = Path.Combine(remoteSettings.LogFilePath, "MessageHandler.log");
        tracer = new CustomTraceLogger(startupTracerPath, remoteSettings.Debug, "MessageService_Startup");

        tracer.TraceMessage("Init windows service ...");
        tracer.TraceMessage("Configuration data taken from {0}; Loading succeeded: {1}; All set: {2}",
          configLoaded.ConfigFile, configLoaded.Loaded, configLoaded.AllSet);

        // Concurrent logger
        string concurrentLoggerPath = Path.Combine(remoteSettings.LogFilePath, "torneTec.log");
        // If the installed logger is older than CompatibleLoggerVersion, the file name changes: a
        // NewDefaultLogFile of "Foo" gives Foo.log instead of torneTec.log.
        if (IsIncompatibleConcurrentLoggerPresent(remoteSettings.CompatibleLoggerVersion))
        {
          tracer.TraceMessage("Incompatible logger version found. Use of new default logfile: {0}", remoteSettings.NewDefaultLogFile);
          concurrentLoggerPath = Path.Combine(remoteSettings.LogFilePath, remoteSettings.NewDefaultLogFile + ".log");
        }

        // init tracing with a concurrent logger
        this.serviceObject = new MessageService();
        this.serviceObject.RemoteSettings = remoteSettings;
        this.serviceObject.Initialize(concurrentLoggerPath);

        // remoting of both objects
        RemotingServices.Marshal(this.serviceObject, "MessageService");
        // The serializer is published under its own URI, so clients can reach it apart from the
        // service.
        RemotingServices.Marshal(this.serviceObject.MessageSerializer, "Serializer");
      }
      catch (Exception ex)
      {
        // Undoes a partial start. Each field is null-checked, so a failure at any step only
        // releases what already exists.
        if (this.serviceObject != null)
        {
          RemotingServices.Disconnect(this.serviceObject);
        }

        this.serviceObject = null;

        if (this.serverChannel != null)
        {
          ChannelServices.UnregisterChannel(this.serverChannel);
        }
        this.serverChannel = null;
        if (this.clientChannel != null)
        {
          ChannelServices.UnregisterChannel(this.clientChannel);
        }
        this.clientChannel = null;

        if (this.tracer != null)
        {
          this.tracer.LogException(ex, "Error while starting torneTec MessageService");
        }
        else
        {
          // The MessageHandler folder may not exist yet. Only try to create the log
          // file in an existing MessageHandler folder
          string traceFolder = MessageServiceRemoteSettings.DefaultLogFilePath;
          if (Directory.Exists(traceFolder))
          {
            string message = string.Format("Error while starting torneTec MessageService: {0}{1}",
              Environment.NewLine, ex.ToString());
            // Without a tracer, the error goes straight into MessageHandler.log in the default log
            // folder.
            string logFilePath = Path.Combine(traceFolder, "MessageHandler.log");
            File.AppendAllText(logFilePath, message);
          }
        }
        // The event log gets only the exception message; the full text went to the trace or file
        // above.
        System.Diagnostics.EventLog.WriteEntry(this.ServiceName,
          String.Format("Error while starting torneTec MessageService: {0}", ex.Message));
        // Rethrowing keeps the original stack, and the service start is reported as failed.
        throw;
      }
    }

    private void InitChannels()
    {
      // channel registration
      // Communication is done using the ipc-channel

      // Important: We need the Identity level to ensure that the correct
      // user is used for impersonating the service.
      Dictionary<string, string> properties = new Dictionary<string, string>();

      BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
#pragma warning disable
      // Low restricts binary deserialization to the basic remoting types.
      serverProvider.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Low;
#pragma warning restore
      // Resolves Everyone from its well-known SID and translates it to the account name, so
      // authorizedGroup gets the name Windows uses locally.
      SecurityIdentifier everyoneSid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
      NTAccount everyoneAccount = (NTAccount)everyoneSid.Translate(typeof(System.Security.Principal.NTAccount));
      properties["portName"] = "torneTecMessageHandler";
      properties["authorizedGroup"] = everyoneAccount.Value;
      properties["impersonationLevel"] = "Identify";
      properties["exclusiveAddressUse"] = "false";
      this.serverChannel = new IpcServerChannel(properties, serverProvider);
      // The second argument turns on channel security only when the channel implements
      // ISecurableChannel.
      ChannelServices.RegisterChannel(this.serverChannel, this.serverChannel is ISecurableChannel);

      Dictionary<string, string> clientProperties = new Dictionary<string, string>();
      clientProperties["impersonationLevel"] = "Identify";
      clientProperties["name"] = "ipc client";
      // The client channel lets this process make outgoing IPC remoting calls at the Identify
      // level.
      this.clientChannel = new IpcClientChannel(clientProperties, null);
      ChannelServices.RegisterChannel(this.clientChannel, this.clientChannel is ISecurableChannel);
    }

    /// <summary>
    /// Same teardown as the failed start. Setting each field to null makes a second call do
    /// nothing.
    /// </summary>
    protected override void OnStop()
    {
      if (this.serviceObject != null)
      {
        RemotingServices.Disconnect(this.serviceObject);
        this.serviceObject = null;
      }

      if (this.serverChannel != null)
      {
        ChannelServices.UnregisterChannel(this.serverChannel);
        this.serverChannel = null;
      }
      if (this.clientChannel != null)
      {
        ChannelServices.UnregisterChannel(this.clientChannel);
        this.clientChannel = null;
      }
    }

    private bool IsIncompatibleConcurrentLoggerPresent(Version checkVersion)
    {
      bool incompatible = false;

      Microsoft.Win32.RegistryKey registryKey = null;
      bool loggerVersionFound = false;
      try
      {
        // concurrent logger path will be fixed !
        string concurrentLoggerPath = @"CLSID\{1ACF15AC-0E2F-11D1-888F-0060977727C5}\LocalServer32";
        tracer.TraceMessage("Get logger path from registry: {0}", Microsoft.Win32.Registry.ClassesRoot.ToString() + "\\" + concurrentLoggerPath);
        registryKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(concurrentLoggerPath);
        if (registryKey != null && registryKey.ValueCount > 0)
        {
          string keyName = registryKey.GetValueNames()[0];
          FileInfo fileInfo = new FileInfo((string) registryKey.GetValue(keyName));
          if (fileInfo.Exists)
          {
            loggerVersionFound = true;
            FileVersionInfo concurrentLoggerVersionInfo = FileVersionInfo.GetVersionInfo(fileInfo.FullName);

            // Builds the version from the four numeric file version parts.
            Version concurrentLoggerVersion = new Version(concurrentLoggerVersionInfo.FileMajorPart, concurrentLoggerVersionInfo.FileMinorPart,concurrentLoggerVersionInfo.FileBuildPart, concurrentLoggerVersionInfo.FilePrivatePart);
            tracer.TraceMessage("Installed concurrent Logger (path: {0}), (version: {1})", fileInfo.FullName, concurrentLoggerVersion);
            incompatible = concurrentLoggerVersion < checkVersion;
          }
        }
        if (loggerVersionFound == false)
        {
          tracer.TraceMessage("No logger version installed/found");
        }
      }
      catch (Exception ex)
      {
        string logMessage = string.Format("Exception during check for concurrent logger: {0}", ex.ToString());
        // The nested try keeps an inaccessible event log from skipping the tracer log below.
        try
        {
          System.Diagnostics.EventLog.WriteEntry(this.ServiceName, logMessage, System.Diagnostics.EventLogEntryType.Warning);
        }
        catch (Exception)
        {
          // no eventlog accessible ... we had tried our best
        }
        this.tracer.LogException(ex, "Check for concurrent logger");
      }
      finally
      {
        if (registryKey != null)
        {
          // Closed in finally, so the registry handle is released even after an exception.
          registryKey.Close();
        }
      }
      return incompatible;
    }

    protected override void Dispose(bool disposing)
    {
      // Only the designer container is disposed here; channels and the service object are released
      // in OnStop.
      if (disposing && (components != null))
      {
        components.Dispose();
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// ServiceName is the source name used by the event log entries above.
    /// </summary>
    private void InitializeComponent()
    {
      this.ServiceName = "torneTecMessageService";
    }
  }
}
