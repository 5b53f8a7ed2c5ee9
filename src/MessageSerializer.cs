using System;

namespace torneTec.Common.MessageHandler
{
  public class MessageSerializer : MarshalByRefObject
  {
    // published for the service's lifetime: no lease may drop it
    public override object InitializeLifetimeService()
    {
      return null;
    }
  }
}
