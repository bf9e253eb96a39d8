/*
 * Wraps a COM server proxy for a client program: it reads and changes areas, their presets and
 * channel levels, the client's recall state and timeout, the preset-recall settings per recall
 * type, and the physical channels registered for this machine with their detector switches. All of
 * this goes through one static proxy, security cookie and connected flag, shared by every Server
 * instance and read directly by the nested collection and item classes, so a connection must exist
 * before most calls do anything. Collections fill themselves from the server when built or
 * refreshed and keep local copies that separate methods send back. Most proxy calls treat a COM
 * error other than 0x80004005 as a lost connection and call DisconnectToServer, which detaches
 * event handlers, drops the proxy and reports through ServerStatusEvent; other failures mostly
 * show a message box.
 */
namespace DLightServices
{
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using DLightServerProxyLib;
    using AlphaTrayPan;

    public partial class Server
    {
      /// <summary>
      /// Value 1 (bit 0). It is passed as the flags argument on queries and on the area and preset
      /// name setters.
      /// </summary>
      const int m_theFlags = (1<<0);

      /// <summary>
      /// Value 3 (bits 0 and 1). It is used instead of m_theFlags on calls that change output:
      /// preset recall, preset and channel levels, physical channel levels and detector enabling.
      /// </summary>
      const int m_theFlags2 = (1<<0 | 1<<1);

#region Variables

        /// <summary>
        /// Static, so every Server instance sees one backup flag. BackupDatabaseStarting sets it
        /// and BackupDatabaseCompleted clears it.
        /// </summary>
        private static bool m_IsBackingupDB = false;

        /// <summary>
        /// These static fields hold the single connection that all Server instances share, and the
        /// nested Area, Preset and collection classes read m_Server and m_SecurityCookie directly.
        /// Changing one here changes it for every user.
        /// </summary>
        static private string   m_ServerName = "";
        /// <summary>
        /// Sent as the first argument of every proxy call.
        /// </summary>
        static private string m_SecurityCookie;
        /// <summary>
        /// Guards most proxy calls. The Unregister methods do nothing unless it is true, which is
        /// why DisconnectToServer clears it only after calling them.
        /// </summary>
        static private bool m_Connected;
        /// <summary>
        /// Set to null by DisconnectToServer. It is cast to ITrayPanProxy for the client-state,
        /// timeout, recall-parameter and registered-channel calls.
        /// </summary>
        static private DLightServerProxyLib.DynetServerProxy    m_Server;
        /// <summary>
        /// Holds the last area passed to ApplyCurrentState. Each call takes the area again rather
        /// than reading this field.
        /// </summary>
        int m_PrimaryArea;

        /// <summary>
        /// These fields keep the handlers last attached so the Unregister methods can detach them
        /// and then reset the fields to null.
        /// </summary>
        static _IDynetServerProxyEvents_PresetEventHandler m_presetEventHandler = null;  
        static _IDynetServerProxyEvents_BackupDatabaseStartingEventHandler m_backupStartingHandler = null;
        static _IDynetServerProxyEvents_BackupDatabaseCompletedEventHandler m_backupCompletedHandler = null;


        /// <summary>
        /// Owned by the instance. The constructor and SetServerName both replace it with an empty
        /// collection.
        /// </summary>
        PresetRecallParamCol    m_RecallPresetParams;

        bool m_ServerNameChanged;

        /// <summary>
        /// Status codes sent through ServerStatusEvent. Connected is 0 and the rest count up in
        /// declaration order, so Disconnected is 1 and BackupDBCompleted is 6.
        /// </summary>
        public enum eConnectionStatus : int
        {
            Connected = 0,
            Disconnected,
            FailedToConnect,
            FailedToRegisterPresetHandler,
            FailedToRegisterBackupDatabaseEventHandler,
            BackupDBStarting,
            BackupDBCompleted
        };

        // Delegate declaration.         
        public delegate void ServerStatusDelegate(eConnectionStatus Status, string errStr);

        // Event declaration.         
        public static event ServerStatusDelegate ServerStatusEvent;  

        /// <summary>
        /// Client mode chosen by SetActive, SetSuspend or SetVacated. ApplyCurrentState maps it to
        /// a recall type.
        /// </summary>
        enum ClientState 
        {
            Active,
            Suspend,
            Vacated
        }

        /// <summary>
        /// Starts as Active, the first enum value, until one of the Set methods changes it.
        /// </summary>
        ClientState m_eState;

        #endregion Variables

        /// <summary>
        /// Clears the static connected flag and server name, so creating any new Server marks the
        /// shared connection as not connected for every instance. It does this without detaching
        /// handlers or raising a status event.
        /// </summary>
        public Server()
        {
            m_Connected = false;
            m_ServerName = String.Empty;
            m_RecallPresetParams = new PresetRecallParamCol();
        }

        /// <summary>
        /// Stores the new name and marks the shared connection as not connected without going
        /// through DisconnectToServer. No Disconnected event is raised and m_Server is left as it
        /// was. The recall parameters start over empty.
        /// </summary>
        public void SetServerName(string ServerName)
        {
            m_Connected = false;
            m_ServerName = ServerName;
            m_RecallPresetParams = new PresetRecallParamCol();
        }

        public void SendPacket(string ServerName)
        {
        }

        public string      SecurityCookie { get {  return m_SecurityCookie; } }

        /// <summary>
        /// Always 1, the value of m_theFlags.
        /// </summary>
        public int    Flags {get {  return m_theFlags; } 
        }

        public bool     Connected {get {  return m_Connected; } 
        }

        /// <summary>
        /// True between a backup-starting and a backup-completed notification.
        /// </summary>
        public bool     IsBackingupDB {get {  return m_IsBackingupDB; } 
        } 

        public string   Name
        {
            get
            {
                return m_ServerName;
            }
            set
            {


                // Unlike SetServerName, the setter does not clear the connected flag. It stores
                // the name and then calls ConnectToServer at once with the new value.
                m_ServerName = value;
                ConnectToServer();
            }
        }

        public bool ServerNameChanged
        {
            get
            {
                return m_ServerNameChanged;
            }
            set
            {
                m_ServerNameChanged = value;
            }
        }

        /// <summary>
        /// Asks the proxy on every read. It does not check the connected flag and has no catch, so
        /// any exception from the proxy reaches the caller.
        /// </summary>
        public string      Version 
        { 
            get 
            {           
                return m_Server.GetServerVersion();
            }
        }

        /// <summary>
        /// Turns three specific COM HRESULTs into short user-facing texts. Any other code gives an
        /// empty string, which callers pass unchanged to DisconnectToServer and on to the status
        /// event.
        /// </summary>
        public static string GetErrString(COMException e)
        {
            string errStr = String.Empty;
            if (e.ErrorCode == unchecked((int)0x80070005))
            {
                errStr = "Insufficient Access";
            }

            else if (e.ErrorCode == unchecked((int)0x80040154))
            {
                errStr = "Interface Not Installed";
            }

            else if (e.ErrorCode == unchecked((int)0x800706BA))
            {
                errStr = "Server Not Available";
            }
            return  errStr;
        }

        /// <summary>
        /// Matches by searching the exception's ToString text, which begins with the type name. An
        /// UnauthorizedAccessException, or any exception whose text mentions that name, gives
        /// "Insufficient Access"; anything else gives an empty string.
        /// </summary>
        public static string GetErrString(System.Exception e)
        {
            string errStr = String.Empty;

            //RegisterPreset Exception: HRESULT 0x80070005 (E_ACCESSDENIED)

            if (e.ToString().IndexOf("UnauthorizedAccessException") != -1)
            {
                errStr = "Insufficient Access";
            }
            return  errStr;
        }

        /// <summary>
        /// Attaches handler to the proxy's Preset event and returns true, but only while connected.
        /// When not connected nothing is attached. After a COM or other failure the connection is
        /// torn down first. In both failure cases subscribers get FailedToRegisterPresetHandler and
        /// the method returns false.
        /// </summary>
        public static bool RegisterPresetHandler(_IDynetServerProxyEvents_PresetEventHandler handler)
        {
            EventLogHelper eve = new EventLogHelper();
            string msg;
            string errStr;

            try
            {
                if (m_Connected == true)
                {
                    m_Server.Preset += new _IDynetServerProxyEvents_PresetEventHandler(handler);
                    // Stored only after the attach succeeds, so a throw from the += leaves the
                    // previously stored handler in place.
                    m_presetEventHandler = handler;
                    return true;
                }
            }
            catch(COMException ex)
            {
                msg = String.Format("Failed to Register for Preset Tracking: {0}", ex.ErrorCode);
                eve.WriteEntry(msg, EventLogEntryType.Error);
                    
                errStr = GetErrString(ex);
                // A failed registration drops the whole connection. The Disconnected event fires
                // here, before the FailedToRegisterPresetHandler event below.
                DisconnectToServer(errStr);
            }
            catch(Exception ex)
            {
                msg = String.Format("Failed to Register for Preset Tracking: {0})", ex.ToString());
                eve.WriteEntry(msg, EventLogEntryType.Error);
                    
                errStr = GetErrString(ex);
                DisconnectToServer(errStr);
            }
            // Reached when not connected or after either catch. Both the return inside the if and
            // the one after it give false.
            if (ServerStatusEvent != null)
            {
                ServerStatusEvent(eConnectionStatus.FailedToRegisterPresetHandler, "");
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns true whenever connected, whether or not a handler was stored. It returns false
        /// when not connected or when detaching throws. Unlike registration it never disconnects on
        /// failure, which matters because DisconnectToServer itself calls it.
        /// </summary>
        public static bool UnregisterPresetHandler()
        {
            EventLogHelper eve = new EventLogHelper();
            string msg;

            try
            {
                if (m_Connected == true)
                {
                    if (m_presetEventHandler != null)
                    {
                        m_Server.Preset -= new _IDynetServerProxyEvents_PresetEventHandler(m_presetEventHandler);
                        m_presetEventHandler = null;
                    }
                    return true;
                }
            }
            catch(COMException ex)
            {
                msg = String.Format("Failed to Unregister for Preset Tracking: {0}", ex.ErrorCode);
                eve.WriteEntry(msg, EventLogEntryType.Error);
            }
            catch(Exception ex)
            {
                msg = String.Format("Failed to Unregister for Preset Tracking: {0})", ex.ToString());
                eve.WriteEntry(msg, EventLogEntryType.Error);
            }
            return false;
        }

        /// <summary>
        /// Detaches the two backup handlers independently, so a null in one field does not stop the
        /// other from being removed. It follows the same return rules as UnregisterPresetHandler.
        /// </summary>
        private static bool UnregisterBackupDatabaseEventHandler()
        {
            EventLogHelper eve = new EventLogHelper();
            string msg;

            try
            {
                if (m_Connected == true)
                {
                    if (m_backupStartingHandler != null)
                    {
                        m_Server.BackupDatabaseStarting -= new _IDynetServerProxyEvents_BackupDatabaseStartingEventHandler(m_backupStartingHandler);
                        m_backupStartingHandler = null;
                    }
                    if (m_backupCompletedHandler != null)
                    {
                        m_Server.BackupDatabaseCompleted -= new _IDynetServerProxyEvents_BackupDatabaseCompletedEventHandler(m_backupCompletedHandler);
                        m_backupCompletedHandler = null;
                    }
                    return true;
                }
            }
            catch(COMException ex)
            {
                msg = String.Format("Failed to Unregister for backupDatabase event handler Tracking: {0}", ex.ErrorCode);
                eve.WriteEntry(msg, EventLogEntryType.Error);
            }
            catch(Exception ex)
            {
                msg = String.Format("Failed to Unregister for backupDatabase event handler Tracking: {0})", ex.ToString());
                eve.WriteEntry(msg, EventLogEntryType.Error);
            }
            return false;
        }

        /// <summary>
        /// Sets the static flag before notifying, so a subscriber that reads IsBackingupDB inside
        /// its handler sees true.
        /// </summary>
        private void BackupDatabaseStarting()
        {
            m_IsBackingupDB = true;
            if (ServerStatusEvent != null)
            {
                ServerStatusEvent(eConnectionStatus.BackupDBStarting, "");
            }
        }

        /// <summary>
        /// Clears the flag first, so IsBackingupDB is already false inside the BackupDBCompleted
        /// handlers.
        /// </summary>
        private void BackupDatabaseCompleted()
        {
            m_IsBackingupDB = false;
            if (ServerStatusEvent != null)
            {
                ServerStatusEvent(eConnectionStatus.BackupDBCompleted, "");
            }
        }

        /// <summary>
        /// Builds a new AreaCol on every read. That queries the server for the areas and, through
        /// each Area's constructor, for each area's presets. Each read therefore costs a full round
        /// of server calls and returns a separate object.
        /// </summary>
        public AreaCol      Areas
        {
            get
            {
                AreaCol areas = new AreaCol();
                return areas;
            }
        }

        public DLightServerProxyLib.DynetServerProxy    DynetServerOb
        {
            get {
                // Exposes the shared proxy, which is null after DisconnectToServer.
                return m_Server;
            }
        }

        public PresetRecallParamCol    RecallPresetParams
        {
            get {
                return m_RecallPresetParams;
            }
        }

        /// <summary>
        /// Does nothing unless connected. The handlers are detached before m_Connected is cleared
        /// because both Unregister methods act only while it is true; with the order reversed, the
        /// COM event handlers would stay attached. The status event then carries errStr, which may
        /// be empty, and an information entry is logged.
        /// </summary>
        public static void DisconnectToServer(string errStr)
        {
            EventLogHelper eve = new EventLogHelper();
            string msg = null;

            try
            {
                if (m_Connected == true)
                {
                    UnregisterPresetHandler();
                    UnregisterBackupDatabaseEventHandler();
                    if (m_Server != null)
                    {
                        m_Server = null;
                    }

                    m_Connected = false;

                    if (ServerStatusEvent != null)
                    {
                        ServerStatusEvent(eConnectionStatus.Disconnected, errStr);
                    }

                    msg = String.Format("Disconnected from DLIII Server Proxy '{0}'", m_ServerName);
                    eve.WriteEntry(msg, EventLogEntryType.Information);
                }
            }
            catch(Exception ex)
            {
                // Any exception, including one thrown by a status subscriber, is logged here and
                // not rethrown. If the throw came from a subscriber, m_Connected is already false
                // and m_Server already null.
                msg = String.Format("Unable to Disconnect to DLIII Server Proxy '{0}' {1}", m_ServerName, ex.ToString());
                eve.WriteEntry(msg, EventLogEntryType.Error); 
            }
        }

        /// <summary>
        /// Each of these three methods records the mode first and then applies it. A later direct
        /// ApplyCurrentState with another area reuses the same mode.
        /// </summary>
        public void SetActive(int Area, out int Timeout)
        {
            m_eState = ClientState.Active;
            ApplyCurrentState(Area, out Timeout);
        }

        public void SetSuspend(int Area, out int Timeout)
        {
            m_eState = ClientState.Suspend;
            ApplyCurrentState(Area, out Timeout);
        }

        public void SetVacated(int Area, out int Timeout)
        {
            m_eState = ClientState.Vacated;
            ApplyCurrentState(Area, out Timeout);
        }

        /// <summary>
        /// Maps the mode to a recall type: Active to Normal, Suspend to Security, Vacated to
        /// VacateOverride. Timeout is whatever SetClientState reports, or 0 when not connected or
        /// when the call fails.
        /// </summary>
        public void ApplyCurrentState(int Area, out int Timeout)
        {
            int newTimeout = 0;

            m_PrimaryArea = Area;

            switch (m_eState)
            {
            case ClientState.Active:
                SetClientState(DLightServerProxyLib.eRecallType.eRecallType_Normal, m_PrimaryArea, out newTimeout);
                break;
            case ClientState.Suspend:
                SetClientState(DLightServerProxyLib.eRecallType.eRecallType_Security, m_PrimaryArea, out newTimeout);
                break;
            case ClientState.Vacated:
                SetClientState(DLightServerProxyLib.eRecallType.eRecallType_VacateOverride, m_PrimaryArea, out newTimeout);
                break;
            }

            Timeout = newTimeout;
        }

        /// <summary>
        /// Returns 600 unless connected and the proxy answers. A COM error of 0x80004005 is only
        /// logged; any other error is logged and also disconnects. In every failure case timeout
        /// keeps 600, because the assignment from the proxy never runs.
        /// </summary>
        public void GetTraypanTimeout(out int timeout)
        {
            timeout = 600; // default of 10 minutes.

            EventLogHelper eve = new EventLogHelper();

            try
            {
                if (m_Connected == true)
                {
                    DLightServerProxyLib.ITrayPanProxy proxy = (DLightServerProxyLib.ITrayPanProxy)m_Server;
                    timeout = proxy.GetTraypanTimeout(m_SecurityCookie, m_theFlags);
                }
            }
            catch(COMException ex)
            {
                string msg = "SetClientState.get.COMException " + ex.ErrorCode.ToString();
                eve.WriteEntry(msg, EventLogEntryType.Error);

                // 0x80004005 is logged but leaves the connection up. Every other COM code, and in
                // the next catch every other exception, is treated as a lost connection. The same
                // split recurs throughout this file.
                if (ex.ErrorCode != unchecked((int)0x80004005))
                {
                    DisconnectToServer(GetErrString(ex));
                }
            }
            catch(Exception ex)
            {
                eve.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                
                DisconnectToServer(GetErrString(ex));
            }
        }

        /// <summary>
        /// The proxy writes the timeout through the ref argument. newTimeout starts at 0, so
        /// Timeout is 0 whenever the call is skipped or throws. The final assignment ensures the
        /// out parameter is set on every path.
        /// </summary>
        private void SetClientState(DLightServerProxyLib.eRecallType RecallType, int Area, out int Timeout)
        {
            int newTimeout = 0;

            EventLogHelper eve = new EventLogHelper();

            try
            {
                if (m_Connected == true)
                {
                    DLightServerProxyLib.ITrayPanProxy proxy = (DLightServerProxyLib.ITrayPanProxy)m_Server;
                    proxy.SetClientState(m_SecurityCookie, m_theFlags, RecallType, Area, ref newTimeout);
                    Timeout = newTimeout;
                }
            }
            catch(COMException ex)
            {
                string msg = "SetClientState.get.COMException " + ex.ErrorCode.ToString();
                eve.WriteEntry(msg, EventLogEntryType.Error);

                if (ex.ErrorCode != unchecked((int)0x80004005))
                {
                    DisconnectToServer(GetErrString(ex));
                }
            }
            catch(Exception ex)
            {
                eve.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                DisconnectToServer(GetErrString(ex));
            }
            Timeout = newTimeout;
        }

        #region Areas and Presets

        /// <summary>
        /// Reads the area list when constructed. The server first gives a count; then each lookup
        /// asks for the next used area, starting at -1 for the first and one past the previous
        /// result after that. At most that count of areas is added, and a negative result ends the
        /// list early.
        /// </summary>
        public class AreaCol : CollectionBase
        {
            public AreaCol ()
            {
                try
                {
                    // No connected check is made here. A non-COM exception is swallowed by the
                    // bare catch below, leaving whatever areas were added before it.
                    int theAreaCount = m_Server.GetUsedAreas(m_SecurityCookie, m_theFlags);
                    int theStartArea = -1;
                    for (int i = 0; i < theAreaCount; i ++)
                    {
                        theStartArea = m_Server.GetNextAreaIdx(m_SecurityCookie, m_theFlags, theStartArea);
                        if (theStartArea < 0 )
                            break;

                        Area x = new Area(theStartArea);
                        this.List.Add(x);
                        // The next lookup starts one past the area just found.
                        theStartArea++;
                    }
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch
                {
                }
            }

            public void Add(Area aArea)
            {
                this.List.Add(aArea);
            }
            
            /// <summary>
            /// An out-of-range index shows a message box instead of throwing, and nothing is
            /// removed. The Remove methods of the other collections below behave the same way.
            /// </summary>
            public void Remove(int index)
            {
                // Check to see if there is an item at the supplied index.
                if (index > (Count-1) ||index < 0)
                {
                    MessageBox.Show("Index not valid!", "ServerCol");
                }
                else
                {
                    List.RemoveAt(index);
                }
            }

            /// <summary>
            /// Casts directly, so an out-of-range index throws from the underlying list.
            /// </summary>
            public Server.Area  Item(int Index)
            {
                return (Server.Area)List[Index];
            }
        }
         
                
        /// <summary>
        /// One area by number. Constructing it queries its presets at once. Channels start empty
        /// and are filled by GetChannelNumber; GetChannelNames and the level methods then work on
        /// that list, so call GetChannelNumber first.
        /// </summary>
        public class Area 
        {
            private int    m_AreaNumber;
            /// <summary>
            /// Used for the area-name setter and for every channel call. The area-name read and
            /// preset selection use the public DefaultJoin instead, which also starts at 255 but
            /// can be changed.
            /// </summary>
            const int      m_Join = 255 ;

            PresetCol      m_Presets;
            ChannelCol     m_Channels;
            int            m_MinCh;
            /// <summary>
            /// Starting at -1 with m_MinCh at 0 keeps GetChannelNumber's loop empty until the
            /// server reports a range.
            /// </summary>
            int            m_MaxCh = -1;
            /// <summary>
            /// Fade value sent with preset recalls and single-channel level changes, 2000 by
            /// default.
            /// </summary>
            public int     SelectedFade = 2000;
            public int     DefaultJoin = 255;

            public Area(int AreaNumber)
            {
                m_AreaNumber = AreaNumber;
                m_Presets = new PresetCol(AreaNumber);
                m_Channels = new ChannelCol();
            }

            public int Number   {  get {  return  m_AreaNumber; } }

            public string Name    
            {  
                get 
                  {
                    // Falls back to "Area N", for example "Area 4" for area 4, when the server
                    // returns null or the call fails. COM codes other than 0x80004005 also
                    // disconnect, and other exceptions show a message box.
                    string AreaName = string.Format("Area {0}",m_AreaNumber);
                    try
                    {
                        AreaName = m_Server.RequestAreaName(m_SecurityCookie, m_theFlags, m_AreaNumber, DefaultJoin);
                        if(AreaName == null)
                            AreaName = string.Format("Area {0}",m_AreaNumber);

                        return AreaName;
                    }
                    catch(COMException ex)
                    {
                        if (ex.ErrorCode != unchecked((int)0x80004005))
                        {
                            DisconnectToServer(GetErrString(ex));
                        }
                        return AreaName;
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message, "TrayPan Error");
                        return AreaName;
                    }
                }
                set 
                  {
                    try
                    {
                        // The value is passed by ref to the proxy. Failures are handled as in the
                        // getter, and the caller gets no result either way.
                        m_Server.SetAreaName(m_SecurityCookie, m_theFlags, m_AreaNumber, m_Join, ref value);
                    }
                    catch(COMException ex)
                    {
                        if (ex.ErrorCode != unchecked((int)0x80004005))
                        {
                            DisconnectToServer(GetErrString(ex));
                        }
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message, "TrayPan Error");
                    }

                  }
            }
            
            /// <summary>
            /// MinCh and MaxCh hold the inclusive range from the last successful GetChannelNumber.
            /// </summary>
            public int MinCh { get { return m_MinCh; } }

            public int MaxCh { get {  return  m_MaxCh; } }

            public int      SelectedPreset
            {
                get
                {
                    try
                    {
                        if (m_Connected == true)
                        {
                            // Returns the area's current preset, or 1 when not connected or when
                            // the request fails.
                            return m_Server.RequestCurrentPreset(m_SecurityCookie, m_theFlags, m_AreaNumber, DefaultJoin);
                        }
                        return 1;
                    }
                    catch(COMException ex)
                    {
                        if (ex.ErrorCode != unchecked((int)0x80004005))
                        {
                            DisconnectToServer(GetErrString(ex));
                        }
                        return 1;
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message, "TrayPan Error");
                        return 1;
                    }
                }
                set
                {
                    try
                    {
                        // Recalls the given preset using SelectedFade and DefaultJoin. When not
                        // connected the value is dropped without any notice.
                        if(m_Connected == true)
                            m_Server.RecallPreset(m_SecurityCookie, m_theFlags2, value, m_AreaNumber, SelectedFade, DefaultJoin);
                    }
                    catch(COMException ex)
                    {
                        if (ex.ErrorCode != unchecked((int)0x80004005))
                        {
                            DisconnectToServer(GetErrString(ex));
                        }
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message, "TrayPan Error");
                    }
                }
            }

            public PresetCol Presets    { get { return m_Presets; } }

            public ChannelCol Channels
            {
                get { return m_Channels; }
            }

            /// <summary>
            /// Asks the server for the preset table dimensions, keeps only the first two values as
            /// the channel range, then rebuilds the channel list with one Channel for each number
            /// from MinCh to MaxCh inclusive. A reported range of 1 and 4 gives channels 1, 2, 3
            /// and 4. Earlier names and levels are lost because new objects replace the old ones.
            /// </summary>
            public void GetChannelNumber()
            {
                int MinreservedInputs = 0;
                int MaxManualLevels = 0;
                int MinGroupLevels = 0;
                int MaxGroupLevels = 0;

                try
                {
                    if (m_Connected == true)
                    {
                        m_Server.GetPresetTableDim(m_SecurityCookie, m_theFlags, m_AreaNumber, ref MinreservedInputs, ref MaxManualLevels, ref MinGroupLevels, ref MaxGroupLevels);
						m_MinCh = MinreservedInputs;
                        m_MaxCh = MaxManualLevels;

                    }
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                    // Resetting the locals does not touch m_MinCh or m_MaxCh, so after a failure
                    // the list is rebuilt from the previous range.
                    MinreservedInputs = 0;
                    MaxManualLevels = 0;
                    MinGroupLevels = 0;
                    MaxGroupLevels = 0;
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                    MinreservedInputs = 0;
                    MaxManualLevels = 0;
                    MinGroupLevels = 0;
                    MaxGroupLevels = 0;
                }
                Channel ch;
                // Cleared before rebuilding so repeated calls do not append a second copy of the
                // channels.
                m_Channels.Clear();
                                        

                for (int k = m_MinCh; k <=m_MaxCh ;k++)
                                    {
                    ch = new Channel(k);
                                        m_Channels.Add(ch);
                                        }
                                    }

            /// <summary>
            /// Works on the channels built by GetChannelNumber. Each name passes through
            /// Channel.Name, which adds the "[LC n] " prefix. An error stops the loop, leaving the
            /// later channels with their old names.
            /// </summary>
            public void GetChannelNames()
            {
                string chName ;
                try
                {
                    if (m_Connected == true)
                    {
                        for (int i = 0; i < this.m_Channels.Count; i++)
                        {
                            chName = m_Server.RequestChannelName(m_SecurityCookie, m_theFlags,m_Channels.Item(i).Number, m_AreaNumber, m_Join);
                            m_Channels.Item(i).Name = chName;
                        }
                    }
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
            }

            /// <summary>
            /// Loads each channel's level for preset pPreset into the local list. An error stops
            /// the loop partway, so earlier channels hold new levels and later ones keep their old
            /// values.
            /// </summary>
            public void GetPresetChannelValue(int pPreset)
            {
                int theValue;
                try
                {
                    if (m_Connected == true)
                    {
                        for (int i = 0; i < this.m_Channels.Count; i++)
                        {
                            theValue = m_Server.RequestPresetLevel(m_SecurityCookie, m_theFlags, pPreset, m_Channels.Item(i).Number, m_AreaNumber, m_Join);
                            m_Channels.Item(i).Level = theValue;
                        }
                    }
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }

            }
            
            /// <summary>
            /// Writes the local level of every channel into preset pPreset with m_theFlags2, one
            /// call per channel. A failure stops the remaining writes.
            /// </summary>
            public void SetPresetChannelsValue(int pPreset)
            {
                try
                {
                    if (m_Connected == true)
                    {
                        for (int i = 0; i < this.m_Channels.Count; i++)
                        {
                            m_Server.SetPresetLevel(m_SecurityCookie, m_theFlags2,pPreset, m_Channels.Item(i).Number, m_AreaNumber, m_Join, m_Channels.Item(i).Level);
                        }
                    }
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
            }
            
            /// <summary>
            /// pChannelIndex is a position in the channel list, not a channel number; the number is
            /// read from that Channel. While connected, an index outside the list throws inside the
            /// try and ends in the general catch with a message box.
            /// </summary>
            public void SetChannelLevel(int pChannelIndex)
            {
                try
                {
                    if (m_Connected == true)
                    {
                        m_Server.SetChannelLevel(m_SecurityCookie, m_theFlags2,m_Channels.Item(pChannelIndex).Number, m_AreaNumber, m_Join, SelectedFade, m_Channels.Item(pChannelIndex).Level);
                    }
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
            }

        }

        /// <summary>
        /// A preset number within an area. Its name is read from and written to the server on each
        /// access; nothing is cached.
        /// </summary>
        public class Preset 
        {
            int m_AreaNumber ;
            int m_PresetNumber;
            const int      m_Join = 255;

            public Preset(int AreaNumber, int PresetNumber)
            {
                m_AreaNumber = AreaNumber;
                m_PresetNumber = PresetNumber;
            }
            public int Number { get { return m_PresetNumber; } }

            public string Name 
            {
                get 
                  {
                    string thePresetName = null;
                    try
                    {
                        thePresetName = m_Server.RequestPresetName(m_SecurityCookie, m_theFlags, m_PresetNumber, m_AreaNumber, m_Join);
                        return thePresetName;
                    }
                    catch(COMException ex)
                    {
                        if (ex.ErrorCode != unchecked((int)0x80004005))
                        {
                            DisconnectToServer(GetErrString(ex));
                        }
                        // A null name from the server is returned as it is. Only a failure gives
                        // this fallback, which has no space, for example "Preset5".
                        thePresetName = "Preset" + Convert.ToString(m_PresetNumber);
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message, "TrayPan Error");
                        thePresetName = "Preset" + Convert.ToString(m_PresetNumber);
                    }
                    return thePresetName;
                }
                set 
                  {
                    try
                    {
                        m_Server.SetPresetName(m_SecurityCookie, m_theFlags, m_PresetNumber, m_AreaNumber, m_Join, ref value);
                    }
                    catch(COMException ex)
                    {
                        if (ex.ErrorCode != unchecked((int)0x80004005))
                        {
                            DisconnectToServer(GetErrString(ex));
                        }
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message, "TrayPan Error");
                    }
                  }
             }
        }

        /// <summary>
        /// Fills itself from the server when built, but only while connected; the last argument 1
        /// is passed as given. The result is a COM array that may not start at index 0. The loop
        /// therefore runs from its lower to its upper bound and converts each element to an int
        /// preset number.
        /// </summary>
        public class PresetCol : CollectionBase
        {
            int m_AreaNumber;

            public PresetCol(int AreaNumber)
            {
                EventLogHelper eve = new EventLogHelper();

                m_AreaNumber = AreaNumber;
                object pr = null;

                try
                {
                    if (m_Connected == true)
                    {
                        pr = m_Server.GetUsedPresets(m_SecurityCookie, m_theFlags, m_AreaNumber, 1);
                    }
                }
                catch(COMException ex)
                {
                    // This code is only logged, as a likely missing area, and does not disconnect.
                    // 0x80004005 is neither logged nor acted on. Any other COM error disconnects
                    // and is then logged.
                    if (ex.ErrorCode == -2147221501) //(0x80040003)
                    {
                        string msg = String.Format("Failed to get requested presets, need to check whether the relevant area (area {0}) exists: {1}", m_AreaNumber, ex.ToString());
                        eve.WriteEntry(msg, EventLogEntryType.Error);
                    }
                    else if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                        eve.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                    eve.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                }

                //Guard against a null/empty return
                if (pr != null)
                {
                    // pr stays null when not connected or after any error, which leaves the
                    // collection empty.
                    Array gg = (Array)pr;
                    for (int index = gg.GetLowerBound(0); index <= gg.GetUpperBound(0); index++)
                    {
                        int t = Convert.ToInt32(gg.GetValue(index));
                        Preset preset = new Preset(m_AreaNumber,t); 
                        this.List.Add(preset);
                    }
                }

            }

            public void Add(Area aPreset)
            {
                this.List.Add(aPreset);
            }
            
            public void Remove(int index)
            {
                // Check to see if there is an item at the supplied index.
                if (index > (Count-1) ||index < 0)
                {
                    MessageBox.Show("Index not valid!", "PresetCol");
                }
                else
                {
                    List.RemoveAt(index);
                }
            }
            public Server.Preset Item(int Index)
            {
                return (Server.Preset)List[Index];
            }
        }

        /// <summary>
        /// Local holder of one logical channel's number, name and level. Changing its properties
        /// sends nothing to the server; the Area methods read and push these values.
        /// </summary>
        public class Channel 
        {
            int m_Number;
            string m_Name;
            int m_Level;

            public Channel(int pNumber)
            {
                m_Number = pNumber;
                m_Level = 0;
            }
            public int Number  
            {
                get{ return m_Number; }
            }
            public string Name  
            {
                get { return m_Name; }
                // The setter prepends the decimal channel number, so setting "Desk" on channel 7
                // stores "[LC7] Desk". Reading Name back and setting it again would add a second
                // prefix.
                set { string Prefix = "[LC" + Convert.ToString(m_Number,10) + "] " ;
                m_Name = Prefix + value ;}
            }
            public int Level  
            {
                  get { return m_Level; }
                  set { m_Level = value ;}
            }

        }

        public class ChannelCol : CollectionBase
        {
            public void Add(Server.Channel aChannel)
            {
                this.List.Add(aChannel);
            }
            
            public void Remove(int index)
            {
                // Check to see if there is an item at the supplied index.
                if (index > (Count-1) ||index < 0)
                {
                    // The caption is the result of ToString on the collection.
                    MessageBox.Show("Index not valid!", this.ToString());
                }
                else
                {
                    List.RemoveAt(index);
                }
            }
            public Server.Channel Item(int Index)
            {
                // Casts directly, so an out-of-range index throws.
                return (Server.Channel)List[Index];
            }
        }
        #endregion

        #region Recalls

        /// <summary>
        /// Local copy of the preset, fade and delay the server uses for one recall type in one
        /// area. The constructor reads them; the setters change only the copy until
        /// Synchronize2Server writes it back.
        /// </summary>
        public class PresetRecallParam
        {
            DLightServerProxyLib.eRecallTypeTag    m_eRecallType;
            int m_iPreset;
            int m_iFade;
            int m_iDelay;
            int m_iArea;

            public PresetRecallParam(DLightServerProxyLib.eRecallTypeTag eRecallType, int Area)
            {
                try
                {
                    DLightServerProxyLib.ITrayPanProxy proxy = (DLightServerProxyLib.ITrayPanProxy)m_Server;
                    DLightServerProxyLib.PresetRecallParam param = proxy.GetRecallPresetParam(m_SecurityCookie, m_theFlags, eRecallType, Area);
                    // These assignments run only after the read succeeds. If it fails, every
                    // field, including the recall type and the area, keeps its default, and a
                    // later Synchronize2Server sends those defaults.
                    m_eRecallType = eRecallType;
                    m_iPreset     = param.Preset;
                    m_iFade       = param.Fade;
                    m_iDelay      = param.Delay;
                    m_iArea       = Area;
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
            }

            public void Synchronize2Server()
            {
                try
                {
                    DLightServerProxyLib.ITrayPanProxy proxy = (DLightServerProxyLib.ITrayPanProxy)m_Server;
                    DLightServerProxyLib.PresetRecallParam param;
                    // A fresh proxy struct is filled from the three local values and sent with the
                    // recall type and area captured at construction.
                    param.Preset    = m_iPreset;
                    param.Fade      = m_iFade;
                    param.Delay     = m_iDelay;
                    proxy.SetRecallPresetParam(m_SecurityCookie, m_theFlags, m_eRecallType, m_iArea, param);
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }

            }

            public DLightServerProxyLib.eRecallTypeTag    RecallType  { get { return m_eRecallType;  } set { m_eRecallType = value; } }
            public int Preset                               { get { return m_iPreset;  } set { m_iPreset = value; } }
            public int Fade                                 { get { return m_iFade;    } set { m_iFade = value; } }
            public int Delay                                { get { return m_iDelay;   } set { m_iDelay = value; } }
        }

        public class PresetRecallParamCol : CollectionBase
        {
            public PresetRecallParamCol ()
            {
            }
         
            /// <summary>
            /// Replaces the contents with three entries in fixed order: Normal at index 0, Security
            /// at 1 and VacateOverride at 2, so callers can use Item with those indices. Each entry
            /// catches its own read errors, so a failed read still adds an entry holding defaults.
            /// </summary>
            public void SynchronizeFromServer(int Area)
            {
                try
                {
                    this.List.Clear();
                    this.List.Add(new PresetRecallParam(DLightServerProxyLib.eRecallTypeTag.eRecallType_Normal, Area));
                    this.List.Add(new PresetRecallParam(DLightServerProxyLib.eRecallTypeTag.eRecallType_Security, Area));
                    this.List.Add(new PresetRecallParam(DLightServerProxyLib.eRecallTypeTag.eRecallType_VacateOverride, Area));
                }
                catch(COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch(Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }

            }
            
            /// <summary>
            /// Writes each entry back in list order. A failure in one is handled inside that entry,
            /// and the loop goes on to the next.
            /// </summary>
            public void Synchronize2Server()
            {
                for (int i = 0; i < this.Count; i ++)
                {
                    ((PresetRecallParam)this.List[i]).Synchronize2Server();
                }
            }

            public void Add(PresetRecallParam aParam)
            {
                this.List.Add(aParam);
            }
            
            public void Remove(int index)
            {
                // Check to see if there is an item at the supplied index.
                if (index > (Count-1) ||index < 0)
                {
                    MessageBox.Show("Index not valid!", this.ToString());
                }
                else
                {
                    List.RemoveAt(index);
                }
            }
            public PresetRecallParam Item(int Index)
            {
                return (PresetRecallParam)List[Index];
            }
        }
#endregion Recalls

        #region Physical Channels

        /// <summary>
        /// One output channel of a device box, identified by the device code, box number and
        /// channel number together. The name, level and detector state are local copies filled by
        /// RegisteredPhysicalChannels.
        /// </summary>
        public class PhysicalChannel
        {
            int m_DeviceCode;
            int m_BoxNumber;
            int m_ChannelNumber;
            string m_Name;
            int m_Level;
            bool m_DetectorEnabled;

            public int DeviceCode
            {
                get
                {
                    return m_DeviceCode;
                }
                set
                {
                    m_DeviceCode = value;
                }
            }

            public int BoxNumber
            {
                get
                {
                    return m_BoxNumber;
                }
                set
                {
                    m_BoxNumber = value;
                }
            }

            public int ChannelNumber
            {
                get
                {
                    return m_ChannelNumber;
                }
                set
                {
                    m_ChannelNumber = value;
                }
            }

            public string Name
            {
                get { return m_Name; }
                set { m_Name = value; }
            }

            public int Level
            {
                get { return m_Level; }
                set { m_Level = value; }
            }

            public bool DetectorEnabled
            {
                get { return m_DetectorEnabled; }
                set { m_DetectorEnabled = value; }
            }

            public PhysicalChannel(int DeviceCode, int BoxNumber, int ChannelNumber, bool DetectorEnabled)
            {
                m_DeviceCode = DeviceCode;
                m_BoxNumber = BoxNumber;
                m_ChannelNumber = ChannelNumber;
                m_DetectorEnabled = DetectorEnabled;
            }
        }

        /// <summary>
        /// Physical channels the server has registered for this machine. Refresh the list first,
        /// then the names and levels; the level and detector methods then take a list index.
        /// </summary>
        public class RegisteredPhysicalChannels : CollectionBase
        {
            public PhysicalChannel Item(int Index)
            {
                // An index outside the list, such as -1 for no row, gives null.
                if (Index >= 0 && Index < Count)
                {
                    return (PhysicalChannel)List[Index];
                }
                return null;
            }

            /// <summary>
            /// Matches on all three identifying numbers and returns the first match, or null. It is
            /// used to carry detector state over when the list is rebuilt.
            /// </summary>
            private PhysicalChannel Find(int DeviceCode, int BoxNumber, int ChannelNumber)
            {
                {
                    for (int i = 0; i < Count; ++i)
                    {
                        PhysicalChannel Ch = Item(i);
                        if (Ch != null	&&
                            Ch.DeviceCode == DeviceCode &&
                            Ch.BoxNumber == BoxNumber &&
                            Ch.ChannelNumber == ChannelNumber)
                        {
                            return Ch;
                        }
                    }
                }
                return null;
            }


            /// <summary>
            /// Clears the list first, so a failed fetch leaves it empty; the return value is always
            /// true. New entries start with the detector enabled unless the previous list had the
            /// same device, box and channel, in which case its setting is kept.
            /// </summary>
            public bool RefreshRegisteredChannels(RegisteredPhysicalChannels PreviousRegisteredPhysicalChannels)
            {
                List.Clear();
                System.Array registeredChannels;
                // The local machine name selects which client's registrations the server returns.
                Server_GetClientRegisteredChannels(Environment.MachineName, out registeredChannels);

                if (registeredChannels != null)
                {
                    for (int i = 0; i < registeredChannels.Length; i++)
                    {
                        // Each array element is cast to the proxy's channel descriptor type. Only
                        // its three identifying numbers are kept.
                        DLightServerProxyLib.ChannelDescriptor_V2 Ch = (DLightServerProxyLib.ChannelDescriptor_V2)registeredChannels.GetValue(i);
                        PhysicalChannel PhysCh = new PhysicalChannel(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, true);

                        if (PreviousRegisteredPhysicalChannels != null)
                        {
                            PhysicalChannel PrevCh = PreviousRegisteredPhysicalChannels.Find(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber);
                            if (PrevCh != null)
                            {
                                PhysCh.DetectorEnabled = PrevCh.DetectorEnabled;
                            }
                        }

                        List.Add(PhysCh);
                    }
                }
                return true;
            }

            /// <summary>
            /// Requests names one channel at a time. An empty name, including the empty string left
            /// when the request fails, becomes "Channel N", for example "Channel 3".
            /// </summary>
            public bool RefreshChannelNames()
            {
                for (int i = 0; i < List.Count; i++)
                {
                    PhysicalChannel Ch = (PhysicalChannel)List[i];
                    if (Ch != null)
                    {
                        string Name = "";
                        Server_RequestPhysicalChannelName(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, ref Name);
                        if (Name == "")
                        {
                            Name = "Channel " + Convert.ToString(Ch.ChannelNumber);
                        }
                        Ch.Name = Name;
                    }
                }
                return true;
            }

            /// <summary>
            /// Only the target level is kept; the current level is requested and then ignored. A
            /// failed request leaves TargetLevel at 0, so the channel shows 0.
            /// </summary>
            public bool RefreshChannelLevels()
            {
                for (int i = 0; i < List.Count; i++)
                {
                    PhysicalChannel Ch = (PhysicalChannel)List[i];
                    if (Ch != null)
                    {
                        int CurrentLevel = 0;
                        int TargetLevel = 0;
                        Server_RequestPhysicalChannelLevel(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, ref CurrentLevel, ref TargetLevel);
                        Ch.Level = TargetLevel;
                    }
                }
                return true;
            }

            /// <summary>
            /// Updates the local level before sending, so the entry keeps the new value even when
            /// the server call fails. An index outside the list returns false without any call.
            /// </summary>
            public bool SetChannelLevel(int Index, int Level)
            {
                PhysicalChannel Ch = Item(Index);
                if (Ch != null)
                {
                    Ch.Level = Level;
                    return Server_SetChannelLevel(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, Level);
                }
                return false;
            }

            /// <summary>
            /// Acts only when the index is valid and the requested state differs from the stored
            /// one. The local flag is set before the server lookups, so if either logical lookup
            /// fails the flag stays changed, AffectedChannels stays null and false is returned. On
            /// success, motion and PE detection are switched for the logical channel, and the
            /// change spreads to the other physical channels mapped to it.
            /// </summary>
            public bool EnableDetector(int Index, bool Enable, out System.Collections.ArrayList AffectedChannels)
            {
                AffectedChannels = null;
                PhysicalChannel Ch = Item(Index);
                if (Ch != null && Ch.DetectorEnabled != Enable)
                {
                    Ch.DetectorEnabled = Enable;
                    int ChLogicalChNumber = 0;
                    int ChAreaNumber = 0;
                    if (Server_RequestLogicalArea(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, ref ChAreaNumber) &&
                        Server_RequestLogicalChNumber(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, ref ChLogicalChNumber))
{
                        // The results of these two calls are not checked. True is returned once
                        // both lookups have succeeded.
                        Server_EnableMotion(ChAreaNumber, ChLogicalChNumber, Enable);
                        Server_EnablePE(ChAreaNumber, ChLogicalChNumber, Enable);
                        ToggleAllPhysicalChannels(ChAreaNumber, ChLogicalChNumber, Index, Enable, out AffectedChannels);
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Switches every other channel that maps to the same area and logical channel and has
            /// a different detector state, and adds its list index to AffectedChannels. This costs
            /// up to two server lookups per channel. With channels at indices 0, 1 and 2, where 0
            /// is toggled and only 2 shares its logical channel, AffectedChannels holds 2.
            /// </summary>
            private void ToggleAllPhysicalChannels(int ChAreaNumber, int ChLogicalChNumber, int ChIndex, bool Enable, out System.Collections.ArrayList AffectedChannels)
            {
                AffectedChannels = new System.Collections.ArrayList();
                for (int i = 0; i < List.Count; i ++)
                {
                    if (i != ChIndex)
                    {
                        PhysicalChannel Ch = (PhysicalChannel)List[i];
                        if (Ch != null)
                        {
                            int CurAreaNumber = 0;
                            int CurLogicalChNumber = 0;
                            if (Server_RequestLogicalArea(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, ref CurAreaNumber) &&
                                Server_RequestLogicalChNumber(Ch.DeviceCode, Ch.BoxNumber, Ch.ChannelNumber, ref CurLogicalChNumber) &&
                                CurAreaNumber == ChAreaNumber &&
                                CurLogicalChNumber == ChLogicalChNumber &&
                                Ch.DetectorEnabled != Enable)
                            {
                                Ch.DetectorEnabled = Enable;
                                AffectedChannels.Add(i);
                            }
                        }
                    }
                }
            }

            //////////////////
            //	SERVER_
            private bool Server_GetClientRegisteredChannels(string HostName, out System.Array Channels)
            {
                // Channels stays null if the call throws, and RefreshRegisteredChannels treats
                // that as an empty result.
                Channels = null;
                try
                {
                    DLightServerProxyLib.ITrayPanProxy proxy = (DLightServerProxyLib.ITrayPanProxy)m_Server;
                    proxy.GetClientRegisteredChannels(m_SecurityCookie, m_theFlags, HostName, ref Channels);
                    return true;
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }

            private bool Server_RequestPhysicalChannelLevel(int DeviceCode, int BoxNumber, int ChannelNumber, ref int CurrentLevel, ref int TargetLevel)
            {
                try
                {
                    // The physical channel number is lowered by one for the proxy, so channel 1 is
                    // sent as 0. The name request and the level set below do the same.
                    CurrentLevel = m_Server.RequestPhysicalChannelLevel(m_SecurityCookie, m_theFlags, DeviceCode, BoxNumber, ChannelNumber - 1, ref TargetLevel);
                    return true;
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }

            private bool Server_RequestPhysicalChannelName(int DeviceCode, int BoxNumber, int ChannelNumber, ref string Name)
            {
                try
                {
                    Name = m_Server.RequestPhysicalChannelName(m_SecurityCookie, m_theFlags, DeviceCode, BoxNumber, ChannelNumber - 1);
                    return true;
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }

            private bool Server_RequestLogicalArea(int DeviceCode, int BoxNumber, int ChannelNumber, ref int AreaNumber)
            {
                try
                {
                    // Unlike the level and name requests, this passes the channel number
                    // unchanged, twice. The reply is a string, and the area is the numeric code of
                    // its first character. An empty reply leaves AreaNumber as the caller set it
                    // but still returns true.
                    string LogicalArea = m_Server.RequestLogicalArea(m_SecurityCookie, m_theFlags, DeviceCode, BoxNumber, ChannelNumber, ChannelNumber);
                    if (LogicalArea.Length > 0)
                    {
                        AreaNumber = LogicalArea[0];
                    }
                    return true;
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }

            private bool Server_RequestLogicalChNumber(int DeviceCode, int BoxNumber, int ChannelNumber, ref int LogicalChNumber)
            {
                try
                {
                    // Handled like the area reply: the logical channel number is the code of the
                    // reply's first character, and an empty reply leaves the caller's value with a
                    // true result.
                    string LogicalCh = m_Server.RequestLogicalChNumber(m_SecurityCookie, m_theFlags, DeviceCode, BoxNumber, ChannelNumber, ChannelNumber);
                    if (LogicalCh.Length > 0)
                    {
                        LogicalChNumber = LogicalCh[0];
                    }
                    return true;
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }

            private bool Server_SetChannelLevel(int DeviceCode, int BoxNumber, int ChannelNumber, int Level)
            {
                // Physical level sets always use this fixed fade, not any Area's SelectedFade.
                int Fade = 2000;
                try
                {
                    m_Server.SetPhysicalChannelLevel(m_SecurityCookie, m_theFlags2, DeviceCode, BoxNumber, ChannelNumber - 1, Fade, Level);
                    return true;
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }



            private bool Server_EnableMotion(int AreaNumber, int LogicalChannelNumber, bool Enable)
            {
                try
                {
                    if (m_Connected == true)
                    {
                        // Adds one to the logical channel number before sending and passes Enable
                        // as 1 or 0. Returns false when not connected or when the call fails.
                        m_Server.EnableMotionByChannel(m_SecurityCookie, m_theFlags2, AreaNumber, LogicalChannelNumber + 1, Enable ? 1 : 0);
                        return true;
                    }
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }

            private bool Server_EnablePE(int AreaNumber, int LogicalChannelNumber, bool Enable)
            {
                try
                {
                    if (m_Connected == true)
                    {
                        // Same numbering and return rules as Server_EnableMotion, applied to PE
                        // detection.
                        m_Server.EnablePEByChannel(m_SecurityCookie, m_theFlags2, AreaNumber, LogicalChannelNumber + 1, Enable ? 1 : 0);
                        return true;
                    }
                }
                catch (COMException ex)
                {
                    if (ex.ErrorCode != unchecked((int)0x80004005))
                    {
                        DisconnectToServer(GetErrString(ex));
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "TrayPan Error");
                }
                return false;
            }
        }

        #endregion
    }

    /*
    Enabling and Disabling DLightII Detectors on Traypan Channels

    There are two different API functions for enabling, and disabling, detection on a per logical :
      
     EnableMotionByChannel(m_SecurityCookie, flags, areaNo, logicalChNo, bool)

     and

     EnablePEByChannel(m_SecurityCookie, flags, areaNo, logicalChNo, bool)

     Enabling and Disabling detection on a per physical channel.

     Disable a channel.
     EnableMotionByChannel(m_SecurityCookie, flags, areaNo, 5, 0)

     Re-Enable a channel.
     EnableMotionByChannel(m_SecurityCookie, flags, areaNo, 5, 1)
    */
}
