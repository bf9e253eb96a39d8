using System.Collections.Generic;
using DLightServerProxyLib;
using DLightServices;
using Xunit;

namespace AlphaTrayPan.Tests
{
	public class ServerTests : TestBase
	{
		[Fact]
		public void ConnectionRaisesItsStatusAndTracksPresets()
		{
			Server server = Connect();
			Assert.True(server.Connected);
			Assert.Equal(new[] { "Connected:" }, Statuses);

			List<int> recalled = new List<int>();
			Assert.True(Server.RegisterPresetHandler(delegate(int area, int preset) { recalled.Add(area * 10 + preset); }));
			new Server.Area(1).SelectedPreset = 3;
			Assert.Equal(new[] { 13 }, recalled);
			Assert.Equal(3, new Server.Area(1).SelectedPreset);

			Server.DisconnectToServer("gone");
			Server.DisconnectToServer("again");
			Assert.False(server.Connected);
			Assert.Equal(new[] { "Connected:", "Disconnected:gone" }, Statuses);
		}

		[Fact]
		public void MissingSiteFailsToConnect()
		{
			Connect("<not a site");
			Assert.Equal(new[] { "FailedToConnect:Server Not Available" }, Statuses);
			Assert.False(new Server().Connected);
		}

		[Fact]
		public void AreasAndNamesComeFromTheServer()
		{
			Server server = Connect();
			Server.AreaCol areas = server.Areas;
			Assert.Equal(2, areas.Count);
			Assert.Equal(1, areas.Item(0).Number);
			Assert.Equal(4, areas.Item(1).Number);
			Assert.Equal("Hall", areas.Item(1).Name);

			areas.Item(0).Name = "Studio";
			Server.Preset night = areas.Item(1).Presets.Item(1);
			night.Name = "Late";
			Assert.Equal("Studio", new Server.Area(1).Name);
			Assert.Equal(3, night.Number);
			Assert.Equal("Late", new Server.Area(4).Presets.Item(1).Name);
			Assert.Equal(0, new Server.Area(9).Presets.Count);
			Assert.True(server.Connected);
		}

		[Fact]
		public void SettingsTakeAreasAndButtonTextsFromTheServer()
		{
			SettingsBag.DLServer = Connect();
			SettingsBag settings = new SettingsBag();
			Assert.Equal(4, settings.PrimaryArea);
			Assert.Equal(1, settings.SecondaryArea);
			Assert.Equal("On", settings.ItemText[0]);
			Assert.Equal("Preset 2", settings.ItemText[1]);
			Assert.Equal("Night", settings.ItemText[2]);

			// Without a client entry (0x80040003) the areas stay as they were.
			SettingsBag.DLServer = Connect(Site.Replace("client", "other"));
			settings = new SettingsBag();
			Assert.Equal(1, settings.PrimaryArea);
			Assert.Equal(2, settings.SecondaryArea);
			Assert.Equal("Bright", settings.ItemText[0]);
		}

		[Fact]
		public void ClientStatesRecallTheirPresets()
		{
			Server server = Connect();
			int timeout;
			server.SetSuspend(1, out timeout);
			Assert.Equal(300, timeout);
			Assert.Equal(2, new Server.Area(1).SelectedPreset);
			server.SetVacated(1, out timeout);
			Assert.Equal(3, new Server.Area(1).SelectedPreset);
			server.SetActive(1, out timeout);
			Assert.Equal(1, new Server.Area(1).SelectedPreset);
			Assert.Contains("SetClientState type=eRecallType_Normal area=1 preset=1", Trace.ToString());

			server.GetTraypanTimeout(out timeout);
			Assert.Equal(300, timeout);
			Server.DisconnectToServer("");
			server.GetTraypanTimeout(out timeout);
			Assert.Equal(600, timeout);
		}

		[Fact]
		public void RecallParametersAreReadAndWritten()
		{
			Server server = Connect();
			Server.PresetRecallParamCol parameters = server.RecallPresetParams;
			parameters.SynchronizeFromServer(1);
			Assert.Equal(3, parameters.Count);
			Assert.Equal(eRecallTypeTag.eRecallType_Security, parameters.Item(1).RecallType);
			Assert.Equal(new[] { 2, 2000, 5 }, new[] { parameters.Item(1).Preset, parameters.Item(1).Fade, parameters.Item(1).Delay });
			Assert.Equal(3, parameters.Item(2).Preset);

			parameters.Item(0).Preset = 2;
			parameters.Item(0).Fade = 4000;
			parameters.Synchronize2Server();
			parameters.SynchronizeFromServer(1);
			Assert.Equal(2, parameters.Item(0).Preset);
			Assert.Equal(4000, parameters.Item(0).Fade);
			int timeout;
			server.SetActive(1, out timeout);
			Assert.Equal(2, new Server.Area(1).SelectedPreset);
		}
	}
}
