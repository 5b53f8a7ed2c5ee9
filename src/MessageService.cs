/*
 * Remotable service object. Initialize creates its serializer and a tracer named MessageService on
 * the given file, then traces its own start, which is written only when Debug is on.
 */
using System;

namespace torneTec.Common.MessageHandler
{
  public class MessageService : MarshalByRefObject
  {
    private ICustomTraceLogger tracer = null;

    public MessageServiceRemoteSettings RemoteSettings { get; set; }
    public MessageSerializer MessageSerializer { get; private set; }

    public void Initialize(string concurrentLoggerPath)
    {
      this.MessageSerializer = new MessageSerializer();
      // This reads RemoteSettings, so assign it before calling Initialize.
      this.tracer = new CustomTraceLogger(concurrentLoggerPath, this.RemoteSettings.Debug, "MessageService");
      this.tracer.TraceMessage("MessageService initialized");
    }

    // published for the service's lifetime: no lease may drop it
    public override object InitializeLifetimeService()
    {
      return null;
    }
  }
}
