/*
 * Holds the lighting panel's settings and moves them between the registry, a per-user INI file, an
 * optional station lookup XML file and the lighting server. Machine-wide values live under the
 * HKLM key, per-user values (last station, panel position, mute) under the same path in HKCU, and
 * roaming users keep area and button values in an INI file instead. The static constructor finds
 * the lookup file path; DecideStationID must then load the lookup and pick a station before an
 * instance is built, because ReadSettings takes the server name and primary area from that
 * station. The constructor then refreshes areas and button captions from the server when DLServer
 * has been set.
 */
using System;
using System.IO;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace AlphaTrayPan
{
	public class SettingsBag
	{
		/// <summary>
		/// The same subkey path is opened under both HKLM for shared settings and HKCU for per-user
		/// settings.
		/// </summary>
		private const string RegKey = @"Software\Fenlemex\Dlight\TrayPan\1.0";
		/// <summary>
		/// Shared by all instances; set through DLServer before constructing a SettingsBag,
		/// otherwise the server refresh in the constructor and both FromServer methods return at
		/// once.
		/// </summary>
		private static DLightServices.Server m_DLServer = null;
		private static bool m_useStationLookup = false;
		private static string m_lookupFilePath = string.Empty;
		private static string m_stationLookupFile = string.Empty;
		/// <summary>
		/// Station chosen for this user, read from and written to the HKCU General\LastStationID
		/// value.
		/// </summary>
		public static string m_lastStationID = string.Empty;
		/// <summary>
		/// Result slot filled by the dialog thread: empty when the dialog was cancelled, otherwise
		/// the chosen station ID.
		/// </summary>
		public static string m_selectedStation = string.Empty;
		private static bool m_alwaysAskStationID = false;
		public static StationLookup m_stationLookup = null;
		/// <summary>
		/// True only while ShowSelectStationDialog is waiting on its dialog thread.
		/// </summary>
		public static bool m_isCurrentlyShowingSelectStationDlg = false;
		private static bool m_canRunMultipleInstances = false;

		private delegate void SelectStationFuncType(bool isChangeStation);

		public static DLightServices.Server DLServer
		{
			set { m_DLServer = value; }
		}

		public static int Timeout2Ms(int Timeout)
		{
			// Example: 10 gives 10 * 1000 / 5 = 2000; integer division truncates, so 1 gives 200.
			return Timeout * 1000 / 5;
		}

		/// <summary>
		/// These initial values are the defaults ReadSettings falls back to, because it passes each
		/// field's current value as the default to GetValue or IniReadValue.
		/// </summary>
		public bool ShowPanel = true;
		public string ServerName = "LOCALHOST";
		public int PrimaryArea = 1;
		public int PrimaryChannel;
		public int PrimaryJoin = 255;
		public int OffPreset = 4;
		public int SecondaryArea = 2;
		public int SecondaryChannel;
		public int SecondaryJoin = 255;
		private int m_Mute;
		private int m_ItemCount = 0;
		public int ItemCount
		{
			get { return m_ItemCount; }
			// Assigning a count allocates fresh arrays for all five item arrays and drops their
			// contents, so ItemCount must be set before entries are filled; ItemEditable then
			// starts all false and ItemText all null.
			set
			{
				ItemText = new string[value];
				ItemArea = new int[value];
				ItemPreset = new int[value];
				ItemFade = new int[value];
				ItemEditable = new bool[value];
				m_ItemCount = value;
			}
		}
		public bool ActivateWhenTrayPanStartup;
		public bool SuspendWhenScreenSaverStartup;
		public bool VacateWhenScreenSaverStartup;

		public bool PrimaryAreaEditable;
		public bool SecondaryAreaEditable;

		public int ServerInterval = 1000;
		public int ReconnectionInterval = 10000;
		public bool EnableLevelEditorConfig = false;
		public bool EnablePhysicalChRegistration = false;

		public static bool UseStationLookup
		{
			get { return m_useStationLookup; }
		}

		public static bool CanRunMultipleInstances
		{
			get	{return m_canRunMultipleInstances;	}
		}

		/// <summary>
		/// Parallel arrays: index i in each one describes the same button, valid from 0 to
		/// ItemCount - 1.
		/// </summary>
		public string[] ItemText;
		public int[] ItemArea;
		public int[] ItemPreset;
		public int[] ItemFade;
		public bool[] ItemEditable;
		Point m_PanelLocation;

		static SettingsBag()
		{
			// Only the presence of the StationLookup value turns station lookup on here; whether
			// the file exists and parses is checked later in DecideStationID.
			RegistryKey rg = Registry.LocalMachine.OpenSubKey(RegKey);
			if (rg != null)
			{
				RegistryKey rgGeneral = rg.OpenSubKey("General");
				if (rgGeneral != null)
				{
					Object oLookupFile = rgGeneral.GetValue("StationLookup");
					if (oLookupFile != null)
					{
						m_useStationLookup = true;
						m_lookupFilePath = oLookupFile.ToString();
					}
					// A nonzero DWORD means true; a missing value reads as 0.
					m_canRunMultipleInstances = (int)rgGeneral.GetValue("CanRunMultipleInstances", 0) == 0 ? false : true;
				}
			}
		}

		public SettingsBag()
		{
			// Settings are read first so the server calls below start from the stored areas and
			// button presets.
			ReadSettings();
			if (m_DLServer != null)
			{
				ResetAreasFromServer();
				UpdateButtonTextFromServer();
			}
		}

		public void ResetAreasFromServer()
		{
			if (m_DLServer == null)
				return;

			// With station lookup on, the primary area comes from the lookup file and is not
			// overwritten from the server.
			if(UseStationLookup)
				return;

			EventLogHelper log = new EventLogHelper();
			try
			{
				DLightServerProxyLib.ITrayPanProxy proxy = (DLightServerProxyLib.ITrayPanProxy)m_DLServer.DynetServerOb;
				string computerName = System.Environment.MachineName;
				if (proxy != null)
				{
					// The server writes the areas registered for this machine name straight into
					// PrimaryArea and SecondaryArea through the ref arguments.
					proxy.GetClientAreaInfo(m_DLServer.SecurityCookie, m_DLServer.Flags, computerName, ref PrimaryArea, ref SecondaryArea);
					log.WriteEntry("Updated area settings from server", System.Diagnostics.EventLogEntryType.Information);
				}
			}
			catch (System.Runtime.InteropServices.COMException e)
			{
				string message = "Failed to get client area info";

				// One specific COM error code is logged only as a warning and any other COM
				// failure as an error; in both cases the areas keep their previous values.
				if (e.ErrorCode == -2147221501)
				{
					message += ", record not found in cache database: ";
					log.WriteEntry(message + e.ToString(), System.Diagnostics.EventLogEntryType.Warning);
				}
				else
				{
					log.WriteEntry(message + e.ToString(), System.Diagnostics.EventLogEntryType.Error);
				}
			}
			catch (System.Exception e)
			{
				string message = string.Format("Failed to get client area info: {0}", e.ToString());
				log.WriteEntry(message, System.Diagnostics.EventLogEntryType.Error);
			}
		}

		public void UpdateButtonTextFromServer()
		{
			if (m_DLServer == null)
				return;

			EventLogHelper log = new EventLogHelper();
			try
			{
				DLightServices.Server.Area priArea = null;
				DLightServices.Server.Area secArea = null;

				// An area with no presets falls back to area 1 so captions can still be resolved.
				priArea = new DLightServices.Server.Area(PrimaryArea);
				if (priArea.Presets.Count == 0)
					priArea = new DLightServices.Server.Area(1);

				secArea = new DLightServices.Server.Area(SecondaryArea);
				if (secArea.Presets.Count == 0)
					secArea = new DLightServices.Server.Area(1);

				DLightServices.Server.Preset preset = null;
				// Each primary or secondary item takes the name of the server preset with the same
				// number; the inner loop does not stop at a match, so with duplicate numbers the
				// last one wins, and items with no match keep their current text.
				for (int i = 0; i < ItemCount; i++)
				{
					int nIndex = 0;
					if (ItemArea[i] == AreaType.AreaPrimary)
					{
						nIndex = 0;
						for (; nIndex < priArea.Presets.Count; nIndex++)
						{
							preset = priArea.Presets.Item(nIndex);
							if (preset.Number == ItemPreset[i])
							{
								ItemText[i] = preset.Name;
							}
						}
					}
					else if (ItemArea[i] == 2)
					{
						nIndex = 0;
						for (; nIndex < secArea.Presets.Count; nIndex++)
						{
							preset = secArea.Presets.Item(nIndex);
							if (preset.Number == ItemPreset[i])
							{
								ItemText[i] = preset.Name;
							}
						}
					}
				}
			}
			catch (System.Exception e)
			{
				string message = string.Format("Failed to get client area info: {0}", e.ToString());
				log.WriteEntry(message, System.Diagnostics.EventLogEntryType.Error);
			}
		}

		public void WriteSettings()
		{
			// When MainClass.IsAdmin() is true, values go to HKLM; a non-admin roaming user writes
			// area and button values to the INI file; any other user writes nothing here.
			bool isRoamingUser = MainClass.IsRoamingUser();
			// write settings to computer (all users)
			if (MainClass.IsAdmin())
			{
				RegistryKey rgZallanex = Registry.LocalMachine.CreateSubKey(RegKey);
				RegistryKey rgGeneral = rgZallanex.CreateSubKey("General");
				RegistryKey rgButtons = rgZallanex.CreateSubKey("Buttons");
				rgZallanex.CreateSubKey("AutomaticFunctions");
				RegistryKey rgPriFunctions = rgZallanex.CreateSubKey("PrimaryAreaFunctions");

				// Booleans passed to SetValue are stored as the strings "True" or "False", which
				// Convert.ToBoolean reads back in ReadSettings; integers are stored as DWORDs,
				// which ReadSettings casts to int.
				rgGeneral.SetValue("PrimaryAreaEditable", PrimaryAreaEditable);
				rgGeneral.SetValue("SecondaryAreaEditable", SecondaryAreaEditable);
				rgPriFunctions.SetValue("ActivateWhenTrayPanStartup", Convert.ToInt32(ActivateWhenTrayPanStartup));
				rgPriFunctions.SetValue("VacateWhenScreenSaverStartup", Convert.ToInt32(VacateWhenScreenSaverStartup));
				rgPriFunctions.SetValue("SuspendWhenScreenSaverStartup", Convert.ToInt32(SuspendWhenScreenSaverStartup));

				// An admin writes area and button values only when station lookup is on or the
				// admin is not a roaming user, and only once a server has been set.
				if (UseStationLookup || !isRoamingUser)
				{
					if (m_DLServer != null)
					{
						// do not write server name and primary area as they are retrieved from Station Lookup xml file
						if (!UseStationLookup)
							rgGeneral.SetValue("ServerName", ServerName);

						rgGeneral.SetValue("ShowPanel", ShowPanel);

						if (!UseStationLookup)
							rgGeneral.SetValue("PrimaryArea", PrimaryArea);

						rgGeneral.SetValue("PrimaryChannel", PrimaryChannel);
						rgGeneral.SetValue("PrimaryJoin", PrimaryJoin);
						rgGeneral.SetValue("OffPreset", OffPreset);
						rgGeneral.SetValue("SecondaryArea", SecondaryArea);
						rgGeneral.SetValue("SecondaryChannel", SecondaryChannel);
						rgGeneral.SetValue("SecondaryJoin", SecondaryJoin);
						rgButtons.SetValue("ItemCount", ItemCount);
						for (int i = 0; i < ItemCount; i++)
						{
							rgButtons.SetValue(string.Format("ItemText{0}", i), ItemText[i]);
							rgButtons.SetValue(string.Format("ItemArea{0}", i), ItemArea[i]);
							rgButtons.SetValue(string.Format("ItemPreset{0}", i), ItemPreset[i]);
							rgButtons.SetValue(string.Format("ItemFade{0}", i), ItemFade[i]);
							rgButtons.SetValue(string.Format("ItemEditable{0}", i), ItemEditable[i]);
						}
					}
				}
			}
			// write local settings specific to computer user
			else if (isRoamingUser)
			{
				{
					// write settings to TrayPan.ini in "Application Data" folder
					IniFile inifile = new IniFile(GetTrayPanIniFilePath());
					// Deleting the file first drops keys beyond the current ItemCount, for example
					// an ItemText9 left over from an earlier count of 10.
					inifile.Reset();// clean file

					{
						inifile.IniWriteValue("General", "PrimaryArea", PrimaryArea);
					}
					inifile.IniWriteValue("General", "PrimaryChannel", PrimaryChannel);
					inifile.IniWriteValue("General", "PrimaryJoin", PrimaryJoin);
					inifile.IniWriteValue("General", "OffPreset", OffPreset);
					{
						inifile.IniWriteValue("General", "SecondaryArea", SecondaryArea);
					}
					inifile.IniWriteValue("General", "SecondaryChannel", SecondaryChannel);
					inifile.IniWriteValue("General", "SecondaryJoin", SecondaryJoin);
					inifile.IniWriteValue("Buttons", "ItemCount", ItemCount);
					for (int i = 0; i < ItemCount; i++)
					{
						inifile.IniWriteValue("Buttons", string.Format("ItemText{0}", i), ItemText[i]);
						inifile.IniWriteValue("Buttons", string.Format("ItemArea{0}", i), ItemArea[i]);
						inifile.IniWriteValue("Buttons", string.Format("ItemPreset{0}", i), ItemPreset[i]);
						inifile.IniWriteValue("Buttons", string.Format("ItemFade{0}", i), ItemFade[i]);
						// do not store item editable because parent admin can't prevent individual users
						// from changing these. instead this setting can be overwritten by system admin.
					}
				}
			}
		}
		public void WriteServerName(string sServerName)
		{
			// Writes only the machine-wide server name; ReadSettings picks it up on its next read
			// unless a lookup station replaces it.
			RegistryKey rgLocalMachine = Registry.LocalMachine.CreateSubKey(RegKey);
			RegistryKey rgGeneral = rgLocalMachine.CreateSubKey("General");
			rgGeneral.SetValue("ServerName", sServerName);
		}
		private void GetSettingsFromStationLookup()
		{
			// Requires m_stationLookup loaded by DecideStationID; an unknown station ID leaves
			// ServerName and PrimaryArea as read from storage.
			StationLookupStation station = m_stationLookup.GetStation(m_lastStationID);
			if(station != null)
			{
				ServerName = station.server_name;
				PrimaryArea = station.primary_area;
			}
		}

		private static void SelectStationFunc(object info)
		{
			// Runs on the dialog thread; clearing the result first means a cancelled dialog
			// reports an empty selection.
			bool isChangeStation = (bool)info;
			m_selectedStation = string.Empty;
			SelectStationFrm dlg = new SelectStationFrm(m_stationLookup, m_lastStationID, isChangeStation);
			if (dlg.ShowDialog() == DialogResult.OK)
			{
				m_selectedStation = dlg.LastStationId;
			}
		}

		/// <summary>
		/// Show Select Station dialog
		/// </summary>
		private static void ShowSelectStationDialog(bool isChangeStation)
		{
			m_isCurrentlyShowingSelectStationDlg = true;
			ParameterizedThreadStart pts = new ParameterizedThreadStart(SelectStationFunc);
			Thread thd = new Thread(pts);
			// A Windows Forms dialog needs a single-threaded apartment thread.
			thd.SetApartmentState(ApartmentState.STA);
			thd.Start(isChangeStation);
			// The caller blocks until the dialog closes but pumps its own message queue every 100
			// ms, so its windows still repaint and respond.
			while(thd.IsAlive)
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(100);
			}
			m_isCurrentlyShowingSelectStationDlg = false;
		}

		/// <summary>
		/// This function must be called before readSettings
		/// </summary>
		/// <returns>false: invalid settings or no server name provided, true: valid settings are in LM registry</returns>
		public static bool DecideStationID()
		{
			try
			{
				// Without the HKLM key, its General subkey or an existing lookup file, or on any
				// exception, control falls through to the warning message box and returns false.
				RegistryKey rgLocalMachine = Registry.LocalMachine.OpenSubKey(SettingsBag.RegKey);
				if (rgLocalMachine != null)
				{
					RegistryKey rgGeneral = rgLocalMachine.OpenSubKey("General");
					if (rgGeneral != null)
					{
						// check lookup xml file
						if (File.Exists(m_lookupFilePath))
						{
							// 1. prepare xml deserializing
							XmlSerializer xmlSerializer = new XmlSerializer(typeof(StationLookup));
							FileStream fs = new FileStream(m_lookupFilePath, FileMode.Open, FileAccess.Read);
							if (fs != null)
							{
								XmlReaderSettings readerSettings = new XmlReaderSettings();
								// With DTDs prohibited and no resolver set, a document that
								// contains a DTD fails to load and no external resources are
								// fetched.
								readerSettings.DtdProcessing = DtdProcessing.Prohibit;
								readerSettings.XmlResolver = null;
								// The reader closes the file when it is disposed, also when the
								// file cannot be deserialized.
								readerSettings.CloseInput = true;
								using (XmlReader reader = XmlReader.Create(fs, readerSettings))
								{
									m_stationLookup = (StationLookup)xmlSerializer.Deserialize(reader);
								}
								fs.Close();
								// Reaching here means the lookup parsed; an XML error thrown by
								// Deserialize goes to the outer catch instead.
								m_useStationLookup = true;
								m_stationLookupFile = m_lookupFilePath;

								// 2. read "always ask station id" settings in LM registry
								ReadLastStationID();
								// The default is the string "TRUE", so the user is asked every
								// time unless the value is a false boolean string or a DWORD of 0.
								m_alwaysAskStationID = Convert.ToBoolean(rgGeneral.GetValue("AlwaysAskStationID", "TRUE"));
								// The dialog is also forced when the stored station ID is not in
								// the lookup, for example with an empty LastStationID on a user's
								// first run.
								if (m_alwaysAskStationID || !m_stationLookup.Contains(m_lastStationID))
								{
									ShowSelectStationDialog(false);	// in case station id is not available, force user to select
									// A cancelled dialog returns false without the warning message
									// box; a selection is saved to HKCU before returning true.
									if (m_selectedStation != string.Empty)
									{
										m_lastStationID = m_selectedStation;
										WriteLastStationID();
										return true;
									}
									else
										return false;
								}
								else
									return true;
							}
						}
					}
				}
			}
			catch (System.Exception e)
			{
				string message = e.Message;
			}
			// TrayPan can't proceed with missing station lookup
			MessageBox.Show(@"Invalid or missing Station Lookup details. Can not start TrayPan.", "TrayPan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}

		/// <summary>
		/// Returns true only when the user picks a station different from the current one that
		/// exists in the lookup. The flags tell the caller what differs, but ServerName and
		/// PrimaryArea are not changed here; the next ReadSettings applies them through the new
		/// m_lastStationID. Cancelling or picking the same station returns false and leaves both
		/// flags untouched.
		/// </summary>
		public bool ChangeStation(ref bool serverNameChanged, ref bool primaryAreaChanged)
		{
			ShowSelectStationDialog(true);		// force show, even when always ask ID is turned off
			if(m_selectedStation != string.Empty && m_lastStationID != m_selectedStation)
			{
				StationLookupStation station = m_stationLookup.GetStation(m_selectedStation);
				if (station != null)
				{
					serverNameChanged = station.server_name != this.ServerName;
					primaryAreaChanged = station.primary_area != this.PrimaryArea;

					m_lastStationID = m_selectedStation;
					WriteLastStationID();
					return true;
				}
			}
			return false;
		}

		public static void WriteLastStationID()
		{
			// Stored per user, so each user keeps their own station.
			RegistryKey rgCurrentUser = Registry.CurrentUser.CreateSubKey(RegKey);
			if (rgCurrentUser != null)
			{
				RegistryKey rgGeneral = rgCurrentUser.CreateSubKey("General");
				if (rgGeneral != null)
				{
					rgGeneral.SetValue("LastStationID", m_lastStationID);
				}
			}
		}
		public static void ReadLastStationID()
		{
			RegistryKey rgCurrentUser = Registry.CurrentUser.OpenSubKey(RegKey);
			if (rgCurrentUser != null)
			{
				RegistryKey rgGeneral = rgCurrentUser.OpenSubKey("General");
				if (rgGeneral != null)
				{
					// m_lastStationID stays unchanged when the HKCU key or its General subkey is
					// missing.
					m_lastStationID = rgGeneral.GetValue("LastStationID", string.Empty).ToString();
				}
			}
		}

		public void ReadSettings()
		{
			bool isRoamingUser = MainClass.IsRoamingUser();
			// Any exception ends reading silently; fields already read keep their new values and
			// the rest keep their defaults.
			try
			{
				RegistryKey rgLocalMachine = Registry.LocalMachine.OpenSubKey(RegKey);
				if (rgLocalMachine != null)
				{
					RegistryKey rgGeneral = rgLocalMachine.OpenSubKey("General");
					if (rgGeneral != null)
					{
						// An empty server name in the registry falls back to LOCALHOST; a missing
						// value keeps the current field.
						ServerName = rgGeneral.GetValue("ServerName", ServerName).ToString();
						if (ServerName == "")
							ServerName = "LOCALHOST";
						ShowPanel = Convert.ToBoolean(rgGeneral.GetValue("ShowPanel", ShowPanel));
						PrimaryAreaEditable = Convert.ToBoolean(rgGeneral.GetValue("PrimaryAreaEditable", PrimaryAreaEditable));
						SecondaryAreaEditable = Convert.ToBoolean(rgGeneral.GetValue("SecondaryAreaEditable", SecondaryAreaEditable));
						// These casts need DWORD values; a value of another type throws, and the
						// outer catch then skips the rest of the read.
						ServerInterval = (int)rgGeneral.GetValue("ServerInterval", ServerInterval);
						ReconnectionInterval = (int)rgGeneral.GetValue("ReconnectionInterval", ReconnectionInterval);
						EnableLevelEditorConfig = ((int)rgGeneral.GetValue("EnableLevelEditorConfig", 0) == 0 ? false : true);
						EnablePhysicalChRegistration = ((int)rgGeneral.GetValue("EnablePhysicalChRegistration", 0) == 0 ? false : true);
					}

					// Non-roaming users take areas and buttons from HKLM; roaming users take them
					// from their INI file, with the current fields as defaults.
					if (!isRoamingUser)
					{
						if (rgGeneral != null)
						{
							PrimaryArea = (int)rgGeneral.GetValue("PrimaryArea", PrimaryArea);
							PrimaryChannel = (int)rgGeneral.GetValue("PrimaryChannel", PrimaryChannel);
							PrimaryJoin = (int)rgGeneral.GetValue("PrimaryJoin", PrimaryJoin);
							OffPreset = (int)rgGeneral.GetValue("OffPreset", OffPreset);
							SecondaryArea = (int)rgGeneral.GetValue("SecondaryArea", SecondaryArea);
							SecondaryChannel = (int)rgGeneral.GetValue("SecondaryChannel", SecondaryChannel);
							SecondaryJoin = (int)rgGeneral.GetValue("SecondaryJoin", SecondaryJoin);
							// The selected station overrides the ServerName and PrimaryArea read
							// just above.
							if (UseStationLookup)
								GetSettingsFromStationLookup();
						}
						RegistryKey rgButtons = rgLocalMachine.OpenSubKey("Buttons");
						if (rgButtons != null)
						{
							// ItemCount is assigned before the loop because its setter reallocates
							// the arrays.
							ItemCount = (int)rgButtons.GetValue("ItemCount", ItemCount);
							for (int i = 0; i < ItemCount; i++)
							{
								ItemText[i] = (string)rgButtons.GetValue(string.Format("ItemText{0}", i), string.Format("Preset {0}", i + 1));
								ItemArea[i] = (int)rgButtons.GetValue(string.Format("ItemArea{0}", i), AreaType.AreaNone);
								ItemPreset[i] = (int)rgButtons.GetValue(string.Format("ItemPreset{0}", i), i + 1);
								ItemFade[i] = (int)rgButtons.GetValue(string.Format("ItemFade{0}", i), 2000);
								// ItemEditable is read only from HKLM; the default 1 converts to
								// true.
								ItemEditable[i] = Convert.ToBoolean(rgButtons.GetValue(string.Format("ItemEditable{0}", i), 1));
							}
						}
					}
					else
					{
						IniFile inifile = new IniFile(GetTrayPanIniFilePath());

						PrimaryArea = inifile.IniReadValue("General", "PrimaryArea", PrimaryArea);
						PrimaryChannel = inifile.IniReadValue("General", "PrimaryChannel", PrimaryChannel);
						PrimaryJoin = inifile.IniReadValue("General", "PrimaryJoin", PrimaryJoin);
						OffPreset = inifile.IniReadValue("General", "OffPreset", OffPreset);
						SecondaryArea = inifile.IniReadValue("General", "SecondaryArea", SecondaryArea);
						SecondaryChannel = inifile.IniReadValue("General", "SecondaryChannel", SecondaryChannel);
						SecondaryJoin = inifile.IniReadValue("General", "SecondaryJoin", SecondaryJoin);
						if (UseStationLookup)
							GetSettingsFromStationLookup();
						ItemCount = inifile.IniReadValue("Buttons", "ItemCount", ItemCount);

						// ItemEditable is not read for roaming users, so it keeps the all-false
						// array that ItemCount just allocated.
						for (int i = 0; i < ItemCount; i++)
						{
							ItemText[i] = inifile.IniReadValue("Buttons", string.Format("ItemText{0}", i), string.Format("Preset {0}", i + 1));
							ItemArea[i] = inifile.IniReadValue("Buttons", string.Format("ItemArea{0}", i), AreaType.AreaNone);
							ItemPreset[i] = inifile.IniReadValue("Buttons", string.Format("ItemPreset{0}", i), i + 1);
							ItemFade[i] = inifile.IniReadValue("Buttons", string.Format("ItemFade{0}", i), 2000);
						}
					}

					// to apply default value in case of no entries in registries
					if (ItemCount == 0)
					{
						// With no stored buttons there are eight default editable items: item i
						// gets text "Preset i+1", preset i+1 in the primary area and a fade of
						// 2000, so item 0 is "Preset 1" with preset 1.
						ItemCount = 8;
						for (int i = 0; i < ItemCount; i++)
						{
							ItemText[i] = string.Format("Preset {0}", i + 1);
							ItemArea[i] = AreaType.AreaPrimary;
							ItemPreset[i] = i + 1;
							ItemFade[i] = 2000;
							ItemEditable[i] = true;
						}
					}

					RegistryKey rgPriFunctions = rgLocalMachine.OpenSubKey("PrimaryAreaFunctions");
					if (rgPriFunctions != null)
					{
						ActivateWhenTrayPanStartup = Convert.ToBoolean(rgPriFunctions.GetValue("ActivateWhenTrayPanStartup", ActivateWhenTrayPanStartup));
						VacateWhenScreenSaverStartup = Convert.ToBoolean(rgPriFunctions.GetValue("VacateWhenScreenSaverStartup", VacateWhenScreenSaverStartup));
						SuspendWhenScreenSaverStartup = Convert.ToBoolean(rgPriFunctions.GetValue("SuspendWhenScreenSaverStartup", SuspendWhenScreenSaverStartup));
						// Suspending or vacating on screen saver start also forces activation at
						// startup on.
						if ((SuspendWhenScreenSaverStartup || VacateWhenScreenSaverStartup) && !ActivateWhenTrayPanStartup)
							ActivateWhenTrayPanStartup = true;
					}
				}
				else
				{
					// Without the HKLM key the same eight defaults are used, but ItemEditable
					// stays all false and ServerName keeps its current value.
					ItemCount = 8;
					for (int i = 0; i < ItemCount; i++)
					{
						ItemText[i] = string.Format("Preset {0}", i + 1);
						ItemArea[i] = AreaType.AreaPrimary;
						ItemPreset[i] = i + 1;
						ItemFade[i] = 2000;
					}
				}

				// Panel's position is stored in HKCU
				RegistryKey rgCurrentUser = Registry.CurrentUser.OpenSubKey(RegKey);
				if (rgCurrentUser != null)
				{
					RegistryKey rgGeneral = rgCurrentUser.OpenSubKey("General");
					if (rgGeneral != null)
					{
						// Position defaults to (10, 10) when the General subkey exists without
						// these values; without the subkey m_PanelLocation stays (0, 0).
						int x = (int)rgGeneral.GetValue("PanelLocationX", 10);
						int y = (int)rgGeneral.GetValue("PanelLocationY", 10);
						this.m_PanelLocation = new Point(x, y);
						// mute setting should be stored per user
						m_Mute = (int)rgGeneral.GetValue("Mute", 0);
					}
				}
			}
			catch
			{
			}
		}

		public bool RunAtStartUp
		{
			get
			{
				// Startup registration is the machine-wide Run value "Traypan"; its presence alone
				// counts, whatever path it holds.
				RegistryKey rgRun = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
				if (rgRun != null)
				{
					if (rgRun.GetValue("Traypan") != null)
						return true;
					else
						return false;
				}
				else
					return false;
			}
			set
			{
				RegistryKey rgRun = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
				string path = Application.ExecutablePath;
				if (rgRun != null)
				{
					if (value)
					{
						rgRun.SetValue("Traypan", path);
					}
					else
					{
						// DeleteValue with one argument throws when the name is missing, so it is
						// checked first; if the Run key cannot be opened, nothing happens.
						if (rgRun.GetValue("Traypan") != null)
							rgRun.DeleteValue("Traypan");
					}
				}
			}
		}

		public int GetPrimaryPresetIndex(int Preset)
		{
			// Returns the first primary-area item bound to the preset, or -1; with the default
			// items, preset 3 gives index 2.
			for (int i = 0; i < ItemCount; i++)
			{
				if ((ItemArea[i] == AreaType.AreaPrimary) &&
					(ItemPreset[i] == Preset))
					return i;
			}
			return -1;
		}

		public bool Mute
		{
			get
			{
				try
				{
					// m_Mute is the per-user DWORD loaded by ReadSettings; any nonzero value means
					// muted.
					return Convert.ToBoolean(m_Mute);
				}
				catch
				{
					return false;
				}
			}
			set
			{
				RegistryKey rgCurrentUser = Registry.CurrentUser.CreateSubKey(RegKey);
				RegistryKey rgGeneral = rgCurrentUser.CreateSubKey("General");
				try
				{
					// The registry is written before the cached field, so m_Mute changes only
					// after a successful write; on failure the catch tries to store 0 in both.
					rgGeneral.SetValue("Mute", Convert.ToInt32(value) );
					m_Mute = Convert.ToInt32(value);
				}
				catch
				{
					rgGeneral.SetValue("Mute", 0 );
					m_Mute = 0;
				}
			}
		}

		public Point PanelLocation
		{
			get { return this.m_PanelLocation; }
			set
			{
				// The new position is saved to HKCU at once; the getter returns the value loaded
				// by ReadSettings or set here.
				this.m_PanelLocation = value;
				RegistryKey rgCurrentUser = Registry.CurrentUser.CreateSubKey(RegKey);
				RegistryKey rgGeneral = rgCurrentUser.CreateSubKey("General");
				rgGeneral.SetValue("PanelLocationX", this.m_PanelLocation.X);
				rgGeneral.SetValue("PanelLocationY", this.m_PanelLocation.Y);
			}
		}

		private string GetTrayPanIniFilePath()
		{
			// The file sits in the current user's roaming application data folder, so it follows
			// the user between machines.
			return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + "trayPan.ini";
		}
	}
}
