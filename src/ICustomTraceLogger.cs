/*
 * Logging contract: traces that depend on the debug setting, plus exception entries.
 */
using System;

namespace torneTec.Common.MessageHandler
{
  public interface ICustomTraceLogger
  {
    void TraceMessage(string format, params object[] args);
    void LogException(Exception ex, string message);
  }
}
