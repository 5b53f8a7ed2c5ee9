/*
 * Appends timestamped lines, tagged with the logger's name, to one file. Format traces are written
 * only when debug is on, while exceptions are always written. Each write creates the folder first
 * and then reopens the file.
 */
using System;
using System.IO;

namespace torneTec.Common.MessageHandler
{
  public class CustomTraceLogger : ICustomTraceLogger
  {
    private readonly string logFilePath;
    private readonly bool debug;
    private readonly string name;

    public CustomTraceLogger(string logFilePath, bool debug, string name)
    {
      this.logFilePath = logFilePath;
      this.debug = debug;
      this.name = name;
    }

    public void TraceMessage(string format, params object[] args)
    {
      if (this.debug)
      {
        Write(string.Format(format, args));
      }
    }

    public void LogException(Exception ex, string message)
    {
      Write(message + ": " + ex);
    }

    private void Write(string text)
    {
      // Resolving the full path first means a bare file name still yields a folder, and creating a
      // folder that already exists does nothing.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(this.logFilePath)));
      File.AppendAllText(this.logFilePath,
        string.Format("{0:s} {1}: {2}{3}", DateTime.Now, this.name, text, Environment.NewLine));
    }
  }
}
