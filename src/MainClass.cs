/*
 * Runs the tray application. Main stops early for a second instance, unless several are allowed,
 * or for an undecided station. It then builds the settings and the server, optionally activates
 * the primary area, and starts two timers: one follows the screen saver and one retries the
 * server. A single context menu serves both the panel's Settings button and the tray icon. Its
 * handlers, the timers and ExitClicked share the static fields that Main sets before the message
 * loop, and ExitClicked ends that loop with Application.Exit.
 */
using System;
using System.Drawing;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using DLightServices;

namespace AlphaTrayPan
{
	// The events of the panel's Exit and Settings buttons.
	public delegate void Exit(object sender, EventArgs e);
	public delegate void Settings(object sender, EventArgs e);

	/// <summary>
	/// The start: connects to the server with the stored settings, applies the client state, and
	/// shows the panel and the tray icon with the menu of screens until Exit.
	/// </summary>
	public class MainClass
	{
		private static SettingsBag m_Settings;
		private static Server m_Server;
		private static PanelForm m_Panel;
		private static NotifyIcon m_TrayIcon;
		private static bool m_ScreenSaverRunning;

		[STAThread]
		public static void Main()
		{
			bool firstInstance;
			// firstInstance is false when another process holds this name; the using keeps the
			// mutex, and so the name, until Main returns.
			using (Mutex mutex = new Mutex(true, "Fenlemex.TrayPan", out firstInstance))
			{
				if (!firstInstance && !SettingsBag.CanRunMultipleInstances)
					return;
				if (SettingsBag.UseStationLookup && !SettingsBag.DecideStationID())
					return;

				m_Settings = new SettingsBag();
				m_Server = new Server();
				// The server is named and placed in SettingsBag.DLServer before the two FromServer
				// calls on the settings.
				m_Server.Name = m_Settings.ServerName;
				SettingsBag.DLServer = m_Server;
				m_Settings.ResetAreasFromServer();
				m_Settings.UpdateButtonTextFromServer();

				int timeout;
				if (m_Settings.ActivateWhenTrayPanStartup)
					m_Server.SetActive(m_Settings.PrimaryArea, out timeout);
				if (m_Settings.SuspendWhenScreenSaverStartup || m_Settings.VacateWhenScreenSaverStartup)
					StartTimer(m_Settings.ServerInterval, new EventHandler(FollowScreenSaver));
				StartTimer(m_Settings.ReconnectionInterval, new EventHandler(Reconnect));

				ContextMenu menu = CreateMenu();
				m_Panel = new PanelForm();
				m_Panel.Location = m_Settings.PanelLocation;
				m_Panel.ExitClicked += new Exit(ExitClicked);
				m_Panel.SettingsClicked += delegate(object sender, EventArgs e)
				{
					// (0, Height) in the button's own coordinates is its lower-left corner, so the
					// menu opens just under it.
					menu.Show((Control)sender, new Point(0, ((Control)sender).Height));
				};
				// A hidden panel is still needed: the tray icon takes its Icon and Text, and
				// ExitClicked saves its Location.
				if (m_Settings.ShowPanel)
				{
					m_Panel.Show();
					// A layered window needs a 32bpp bitmap with alpha.
					m_Panel.SetBitmap(new Bitmap(m_Panel.BackgroundImage), 255);
				}

				m_TrayIcon = new NotifyIcon();
				m_TrayIcon.Icon = m_Panel.Icon;
				m_TrayIcon.Text = m_Panel.Text;
				m_TrayIcon.ContextMenu = menu;
				m_TrayIcon.Visible = true;

				// While it is shown, the panel is the main form of the message loop.
				Application.Run(new ApplicationContext(m_Settings.ShowPanel ? m_Panel : null));
			}
		}

		/// <summary>
		/// Which items exist is fixed when the menu is built, but the handlers read PrimaryArea and
		/// SecondaryArea only when clicked, so they follow a station change.
		/// </summary>
		private static ContextMenu CreateMenu()
		{
			ContextMenu menu = new ContextMenu();
			if (m_Settings.EnableLevelEditorConfig)
			{
				menu.MenuItems.Add("Logical Channels of the Primary Area...", delegate
				{
					ShowScreen(new FormLevelEditor(m_Server, m_Settings, m_Settings.PrimaryArea));
				});
				menu.MenuItems.Add("Logical Channels of the Secondary Area...", delegate
				{
					ShowScreen(new FormLevelEditor(m_Server, m_Settings, m_Settings.SecondaryArea));
				});
			}
			if (m_Settings.EnablePhysicalChRegistration)
			{
				menu.MenuItems.Add("Physical Channel Override...", delegate
				{
					ShowScreen(new FormPCLevelEditor(new Server.Area(m_Settings.PrimaryArea)));
				});
			}
			if (SettingsBag.UseStationLookup)
				menu.MenuItems.Add("Change Station...", new EventHandler(ChangeStationClicked));
			menu.MenuItems.Add("Exit", new EventHandler(ExitClicked));
			return menu;
		}

		/// <summary>
		/// ShowDialog does not dispose a form when it closes, hence the Dispose after it returns.
		/// </summary>
		private static void ShowScreen(Form screen)
		{
			screen.ShowDialog();
			screen.Dispose();
		}

		private static void StartTimer(int interval, EventHandler tick)
		{
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			// Interval is in milliseconds; a value below 1 makes the setter throw
			// ArgumentOutOfRangeException.
			timer.Interval = interval;
			timer.Tick += tick;
			timer.Start();
		}

		private static void Reconnect(object sender, EventArgs e)
		{
			if (!m_Server.Connected)
				m_Server.Name = m_Settings.ServerName;
		}

		/// <summary>
		/// Suspends or vacates the primary area when the screen saver starts, and activates it
		/// again when the screen saver stops.
		/// </summary>
		private static void FollowScreenSaver(object sender, EventArgs e)
		{
			int running;
			WinAPI.SystemParametersInfo(WinAPI.SPI_GETSCREENSAVERRUNNING, 0, out running, 0);
			// Acts only on a change: ticks reading 0, 0, 1, 1, 0 give nothing, nothing, suspend or
			// vacate, nothing, activate.
			if ((running != 0) == m_ScreenSaverRunning)
				return;
			m_ScreenSaverRunning = running != 0;

			int timeout;
			// Suspend wins when both options are set.
			if (!m_ScreenSaverRunning)
				m_Server.SetActive(m_Settings.PrimaryArea, out timeout);
			else if (m_Settings.SuspendWhenScreenSaverStartup)
				m_Server.SetSuspend(m_Settings.PrimaryArea, out timeout);
			else
				m_Server.SetVacated(m_Settings.PrimaryArea, out timeout);
		}

		private static void ChangeStationClicked(object sender, EventArgs e)
		{
			bool serverNameChanged = false;
			bool primaryAreaChanged = false;
			if (!m_Settings.ChangeStation(ref serverNameChanged, ref primaryAreaChanged))
				return;

			m_Settings.ReadSettings();
			if (serverNameChanged)
				m_Server.Name = m_Settings.ServerName;
			m_Settings.UpdateButtonTextFromServer();
			int timeout;
			// The state is applied again only when the primary area changed and activation at
			// startup is enabled.
			if (primaryAreaChanged && m_Settings.ActivateWhenTrayPanStartup)
				m_Server.ApplyCurrentState(m_Settings.PrimaryArea, out timeout);
		}

		private static void ExitClicked(object sender, EventArgs e)
		{
			m_Settings.PanelLocation = m_Panel.Location;
			Server.DisconnectToServer("");
			m_TrayIcon.Visible = false;
			Application.Exit();
		}

		public static bool IsAdmin()
		{
			WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// A roaming profile has a CentralProfile in the user's entry of the profile list; the
		/// entry is found by its ProfileImagePath, which ends with the user's name.
		/// </summary>
		public static bool IsRoamingUser()
		{
			RegistryKey profiles = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
			if (profiles == null)
				return false;
			foreach (string sid in profiles.GetSubKeyNames())
			{
				RegistryKey profile = profiles.OpenSubKey(sid);
				// Convert.ToString gives "" for a missing value, so a profile without a path is
				// skipped.
				string path = Convert.ToString(profile.GetValue("ProfileImagePath"));
				// The first path ending in a backslash and the user name decides, with case
				// ignored, so ...\USER1 matches user1; a missing CentralProfile reads as "", which
				// means not roaming.
				if (path.EndsWith(@"\" + Environment.UserName, StringComparison.OrdinalIgnoreCase))
					return Convert.ToString(profile.GetValue("CentralProfile")) != "";
			}
			return false;
		}
	}
}
