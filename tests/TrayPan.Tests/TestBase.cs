using System;
using System.Collections.Generic;
using System.IO;
using DLightServices;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlphaTrayPan.Tests
{
	/// <summary>
	/// Each test starts with an empty registry and no server; the server's status events are
	/// kept in Statuses, and the server stand-in's trace lines are read through Console.SetError.
	/// </summary>
	public abstract class TestBase : IDisposable
	{
		protected const string RegKey = @"Software\Fenlemex\Dlight\TrayPan\1.0";
		protected const string Site = @"<site timeout='300'>
  <area number='1' name='Office' preset='2'>
    <channel number='1' name='Desk' /><channel number='2' name='Door' />
    <preset number='1' name='Bright' levels='254 254' />
    <preset number='2' name='Work' levels='127 255' />
    <preset number='3' name='Off' levels='0 0' />
    <recall type='Normal' preset='1' fade='1000' delay='0' />
    <recall type='Security' preset='2' fade='2000' delay='5' />
    <recall type='VacateOverride' preset='3' fade='3000' delay='0' />
  </area>
  <area number='4' name='Hall' preset='1'>
    <channel number='1' name='Ceiling' />
    <preset number='1' name='On' levels='200' />
    <preset number='3' name='Night' levels='20' />
    <recall type='Normal' preset='3' fade='0' delay='0' />
  </area>
  <client primary='4' secondary='1'>
    <physical device='1' box='1' channel='1' name='Lamp' level='254' area='1' logical='1' />
    <physical device='1' box='1' channel='2' name='Strip' level='127' area='1' logical='1' />
    <physical device='1' box='2' channel='1' level='0' area='1' logical='2' />
  </client>
</site>";

		protected readonly StringWriter Trace = new StringWriter();
		protected readonly List<string> Statuses = new List<string>();
		private readonly TextWriter m_Error = Console.Error;

		protected TestBase()
		{
			Console.SetError(Trace);
			Server.ServerStatusEvent += OnStatus;
		}

		private void OnStatus(Server.eConnectionStatus status, string errStr)
		{
			lock (Statuses)
				Statuses.Add(status + ":" + errStr);
		}

		public void Dispose()
		{
			Server.DisconnectToServer("");
			Server.ServerStatusEvent -= OnStatus;
			SettingsBag.DLServer = null;
			Console.SetError(m_Error);
			Registry.LocalMachine.DeleteSubKeyTree("Software", false);
			Registry.CurrentUser.DeleteSubKeyTree("Software", false);
		}

		/// <summary>
		/// Points the server stand-in at a new copy of the site.
		/// </summary>
		protected static void UseSite(string site = Site)
		{
			string path = Path.GetTempFileName();
			File.WriteAllText(path, site);
			Environment.SetEnvironmentVariable("DLIGHT_SITE", path);
		}

		/// <summary>
		/// Connects a new Server to a new copy of the site, as the program does.
		/// </summary>
		protected static Server Connect(string site = Site)
		{
			UseSite(site);
			Server server = new Server();
			server.Name = "LOCALHOST";
			return server;
		}

		protected static RegistryKey Machine(string subKey)
		{
			return Registry.LocalMachine.CreateSubKey(RegKey + @"\" + subKey);
		}
	}
}
