using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DLightServices;
using Microsoft.Win32;
using Xunit;

namespace AlphaTrayPan.Tests
{
	public class StartTests : TestBase
	{
		private Thread m_Program;

		/// <summary>
		/// Starts MainClass.Main on its own thread, set to activate the primary area, and waits
		/// for its panel.
		/// </summary>
		private PanelForm Start()
		{
			using (RegistryKey functions = Machine("PrimaryAreaFunctions"))
				functions.SetValue("ActivateWhenTrayPanStartup", 1);
			using (RegistryKey general = Machine("General"))
				general.SetValue("ReconnectionInterval", 100);
			UseSite();
			// Main runs on its own thread so this thread can poll for the panel and drive it, and
			// Windows Forms needs the STA apartment.
			m_Program = new Thread(MainClass.Main);
			m_Program.SetApartmentState(ApartmentState.STA);
			m_Program.Start();
			Stopwatch waited = Stopwatch.StartNew();
			while (waited.Elapsed.TotalSeconds < 30)
			{
				foreach (Form form in Application.OpenForms)
				{
					if (form is PanelForm && form.Visible)
						return (PanelForm)form;
				}
				Thread.Sleep(100);
			}
			throw new TimeoutException("The panel did not open.");
		}

		private void ClickExit(PanelForm panel)
		{
			// The panel belongs to the program's thread, so the click goes through Invoke, and the
			// program must then end within 30 seconds.
			panel.Invoke(new MethodInvoker(delegate { ((Button)panel.Controls["ExitButton"]).PerformClick(); }));
			Assert.True(m_Program.Join(TimeSpan.FromSeconds(30)));
		}

		/// <summary>
		/// Waits for the text in the server stand-in's trace after the place given, reading it on
		/// the program's thread that writes it, and gives the place after the text.
		/// </summary>
		private int WaitForTrace(PanelForm panel, int from, string text)
		{
			Stopwatch waited = Stopwatch.StartNew();
			while (waited.Elapsed.TotalSeconds < 10)
			{
				int found = ((string)panel.Invoke(new Func<string>(Trace.ToString))).IndexOf(text, from);
				// Returning the place after the match lets the next wait skip it, so repeated
				// texts must appear in order.
				if (found >= 0)
					return found + text.Length;
				Thread.Sleep(100);
			}
			throw new TimeoutException("Not in the trace: " + text);
		}

		private static void ScreenSaver(string action)
		{
			Process.Start("xset", "s " + action).WaitForExit();
		}

		[Fact]
		public void StartConnectsActivatesThePrimaryAreaReconnectsAndRunsOnce()
		{
			PanelForm panel = Start();
			// Area 4 is the site's primary area, and its Normal recall uses preset 3.
			Assert.Contains("SetClientState type=eRecallType_Normal area=4 preset=3", Trace.ToString());
			// With a 100 ms reconnection interval, the reconnect should land well inside the
			// 10-second wait.
			Server.DisconnectToServer("");
			Stopwatch waited = Stopwatch.StartNew();
			while (Statuses.Count < 3 && waited.Elapsed.TotalSeconds < 10)
				Thread.Sleep(100);
			lock (Statuses)
				Assert.Equal(new[] { "Connected:", "Disconnected:", "Connected:" }, Statuses);

			Stopwatch second = Stopwatch.StartNew();
			// A second Main must return quickly while the first one still runs.
			MainClass.Main();
			Assert.True(second.Elapsed.TotalSeconds < 5);
			Assert.True(m_Program.IsAlive);
			ClickExit(panel);
		}

		[Fact]
		public void TheScreenSaverSuspendsThePrimaryAreaUntilItStops()
		{
			using (RegistryKey functions = Machine("PrimaryAreaFunctions"))
				functions.SetValue("SuspendWhenScreenSaverStartup", 1);
			using (RegistryKey general = Machine("General"))
				general.SetValue("ServerInterval", 100);
			PanelForm panel = Start();
			try
			{
				int activated = WaitForTrace(panel, 0, "SetClientState type=eRecallType_Normal area=4");
				ScreenSaver("activate");
				int suspended = WaitForTrace(panel, activated, "SetClientState type=eRecallType_Security area=4");
				ScreenSaver("reset");
				WaitForTrace(panel, suspended, "SetClientState type=eRecallType_Normal area=4");
			}
			finally
			{
				// Runs again even if a wait times out, so no later test starts with the screen
				// saver active.
				ScreenSaver("reset");
			}
			ClickExit(panel);
		}

		[Fact]
		public void ExitKeepsThePanelPlaceAndEnds()
		{
			PanelForm panel = Start();
			panel.Invoke(new MethodInvoker(delegate { panel.Location = new Point(33, 44); }));
			ClickExit(panel);
			using (RegistryKey general = Registry.CurrentUser.OpenSubKey(RegKey + @"\General"))
			{
				Assert.Equal(33, general.GetValue("PanelLocationX"));
				Assert.Equal(44, general.GetValue("PanelLocationY"));
			}
			Assert.Equal(new[] { "Connected:", "Disconnected:" }, Statuses);
		}
	}
}
