namespace torneTec.Common.MessageHandler
{
  partial class MessageWindowsService
  {
    /// <summary> 
    /// Erforderliche Designervariable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
  }
}
