/*
 * Writes messages to the Windows event log under one fixed source name, and shows a message box
 * with the exception text when the write fails with a Win32 error.
 */
namespace AlphaTrayPan
{
  using System;
  using System.Windows.Forms;
  using System.ComponentModel;
  using System.Diagnostics;


  // Provides assistance in the reporting of
  // events to the NT event log.
  internal class EventLogHelper
  {
    private EventLog eventLog = new EventLog();

    public EventLogHelper()
    {
      // The source name must be set before WriteEntry, because every entry is written under it.
      this.eventLog.Source = "DLightIIITrayPan";
    }

    public void WriteEntry(String msg, EventLogEntryType type)
    {
      try
      {
        this.eventLog.WriteEntry(msg, type);
      }
      catch (Win32Exception ex)
      {
        string problem = "Unexpected exception occurred:\n";
        problem += ex.ToString();
        MessageBox.Show(problem, "TrayPan Error");
      }
    }
  }
}
