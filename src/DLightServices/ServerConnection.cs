/*
 * Opens the connection to the server proxy: ConnectToServer creates the COM proxy, subscribes its
 * two backup-database events, then sets m_Connected, logs and raises ServerStatusEvent with
 * Connected. An exception at any step goes to ReportConnectFailure, which drops the proxy, logs
 * the full exception and reports the stage that failed. m_Server, m_ServerName and
 * ServerStatusEvent are static, so every Server shares them.
 */
namespace DLightServices
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using DLightServerProxyLib;
    using AlphaTrayPan;

    public partial class Server
    {
        /// <summary>
        /// Drops any earlier connection, then creates the proxy and hooks the backup events;
        /// on failure the server stays disconnected and the status event says why.
        /// </summary>
        private void ConnectToServer()
        {
            DisconnectToServer("");

            // Moves forward with each stage: a throw from the proxy constructor reports
            // FailedToConnect, and a throw while hooking the events reports
            // FailedToRegisterBackupDatabaseEventHandler.
            eConnectionStatus failure = eConnectionStatus.FailedToConnect;
            try
            {
                m_Server = new DynetServerProxy();
                failure = eConnectionStatus.FailedToRegisterBackupDatabaseEventHandler;
                m_backupStartingHandler = new _IDynetServerProxyEvents_BackupDatabaseStartingEventHandler(BackupDatabaseStarting);
                m_backupCompletedHandler = new _IDynetServerProxyEvents_BackupDatabaseCompletedEventHandler(BackupDatabaseCompleted);
                m_Server.BackupDatabaseStarting += m_backupStartingHandler;
                m_Server.BackupDatabaseCompleted += m_backupCompletedHandler;
            }
            catch(COMException ex)
            {
                // Returning here leaves m_Connected unset and raises no Connected status.
                ReportConnectFailure(failure, GetErrString(ex), ex);
                return;
            }
            catch(Exception ex)
            {
                ReportConnectFailure(failure, GetErrString(ex), ex);
                return;
            }
            m_Connected = true;

            EventLogHelper eve = new EventLogHelper();
            eve.WriteEntry(String.Format("Connected to DLIII Server Proxy '{0}'", m_ServerName), EventLogEntryType.Information);
            if (ServerStatusEvent != null)
            {
                ServerStatusEvent(eConnectionStatus.Connected, "");
            }
        }

        private static void ReportConnectFailure(eConnectionStatus Status, string errStr, Exception ex)
        {
            // This also drops a proxy that was created before a later step threw.
            m_Server = null;

            EventLogHelper eve = new EventLogHelper();
            // The event log gets ex.ToString(), while the status event gets only errStr.
            eve.WriteEntry(String.Format("Unable to Connect to DLIII Server Proxy '{0}' {1}", m_ServerName, ex.ToString()), EventLogEntryType.Error);
            if (ServerStatusEvent != null)
            {
                ServerStatusEvent(Status, errStr);
            }
        }
    }
}
