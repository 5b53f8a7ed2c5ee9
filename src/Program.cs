using System;
using System.ServiceProcess;
using System.IO;

namespace torneTec.Common.MessageHandler
{
  static class Program
  {
    static void Main()
    {
      try
      {
        ServiceBase[] ServicesToRun;
        ServicesToRun = new ServiceBase[] 
        { 
          new MessageWindowsService()
        };

        // Blocks until all services have stopped.
        ServiceBase.Run(ServicesToRun);
      }
      catch (Exception ex)
      {
        // try to write into logfile
        string traceFile = Path.Combine(
          AppDomain.CurrentDomain.SetupInformation.ApplicationBase,
          "MessageHandler.log");
        try
        {
          using (StreamWriter writer = File.AppendText(traceFile))
          {
            writer.WriteLine();
            writer.WriteLine("{0:R} Unexpected service termination:", DateTime.Now);
            writer.WriteLine(ex.ToString());
          }
        }
        catch (Exception writeException)
        {
          // Ignore unexpected exceptions during exception handling. We
          // definitely don't want to crash here!
          // But check if there are exceptions we need to catch in dbg.
          System.Diagnostics.Debug.WriteLine("Unexpected exception while handling \"unexpected service termination\": {0}",
                                              writeException);
        }
      }
    }
  }
}
