using System.Windows.Forms;
using DLightServices;
using ExGrid;
using ExGrid.Cells.Real;
using Xunit;
using CheckBox = ExGrid.Cells.Real.CheckBox;

namespace AlphaTrayPan.Tests
{
	public class EditorTests : TestBase
	{
		private static T Named<T>(Form form, string name) where T : Control
		{
			return (T)form.Controls[name];
		}

		/// <summary>
		/// The level editor for an area, shown, with settings whose third button is for the
		/// secondary area.
		/// </summary>
		private FormLevelEditor OpenLevelEditor(Server server, int area, bool mute)
		{
			Machine("General");
			SettingsBag settings = new SettingsBag();
			settings.ItemArea[2] = 2;
			settings.Mute = mute;
			FormLevelEditor form = new FormLevelEditor(server, settings, area);
			form.Show();
			return form;
		}

		[Fact]
		public void LevelEditorShowsSendsAndProgramsThePresetLevels()
		{
			Server server = Connect();
			FormLevelEditor form = OpenLevelEditor(server, 1, false);
			ComboBox presets = Named<ComboBox>(form, "comboBoxPreset");
			Assert.Equal(7, presets.Items.Count);
			Assert.Equal("Preset 2", presets.Text);
			Assert.Equal("Logical Channels for Office", form.Text);

			Grid grid = Named<Grid>(form, "gridChannels");
			Assert.Equal(3, grid.RowsCount);
			Assert.Equal("[LC2] Door", ((Cell)grid[2, 1]).GetValue(null));
			Assert.Equal(50, ((PercentageEditor)grid[1, 2]).Value);
			Assert.True(((CheckBox)grid[2, 0]).Checked);
			Assert.False(((Slider)grid[2, 3]).Visible);

			((Slider)grid[1, 3]).SliderValue = 80;
			Assert.Equal(80, ((PercentageEditor)grid[1, 2]).Value);
			Assert.Contains("SetChannelLevel area=1 channel=1 fade=2000 level=203", Trace.ToString());

			((CheckBox)grid[2, 0]).Checked = false;
			Assert.Equal(70, ((Slider)grid[2, 3]).SliderValue);
			((CheckBox)grid[1, 0]).Checked = true;
			Named<Button>(form, "buttonProgram").PerformClick();
			form.Dispose();

			Server.Area area = new Server.Area(1);
			area.GetChannelNumber();
			area.GetPresetChannelValue(2);
			Assert.Equal(255, area.Channels.Item(0).Level);
			Assert.Equal(CPercentLev.ConvertPercent2Level(70), area.Channels.Item(1).Level);
		}

		[Fact]
		public void MutedLevelEditorSendsNothingLive()
		{
			FormLevelEditor form = OpenLevelEditor(Connect(), 1, true);
			Grid grid = Named<Grid>(form, "gridChannels");
			((Slider)grid[1, 3]).SliderValue = 10;
			Assert.Equal(10, ((PercentageEditor)grid[1, 2]).Value);
			Assert.True(Named<Button>(form, "buttonProgram").Enabled);
			Assert.True(Named<System.Windows.Forms.CheckBox>(form, "checkBoxMute").Checked);
			form.Dispose();
			Assert.DoesNotContain("SetChannelLevel", Trace.ToString());
			Assert.DoesNotContain("RecallPreset", Trace.ToString());
		}

		[Fact]
		public void LevelEditorOfAnUnknownAreaStaysEmpty()
		{
			FormLevelEditor form = OpenLevelEditor(Connect(), 9, false);
			Assert.Equal("Logical Channels Configuration", form.Text);
			Assert.Equal(0, Named<Grid>(form, "gridChannels").RowsCount);
			Assert.Equal(0, Named<ComboBox>(form, "comboBoxPreset").Items.Count);
			form.Dispose();
		}

		[Fact]
		public void PhysicalChannelEditorSetsLevelsAndSensors()
		{
			Connect();
			FormPCLevelEditor form = new FormPCLevelEditor(new Server.Area(1));
			form.Show();
			Grid grid = Named<Grid>(form, "gridChannels");
			Assert.Equal(4, grid.RowsCount);
			Assert.Equal("Lamp", ((Cell)grid[1, 0]).GetValue(null));
			Assert.Equal("Channel 1", ((Cell)grid[3, 0]).GetValue(null));
			Assert.Equal(50, ((PercentageEditor)grid[2, 2]).Value);

			((Slider)grid[3, 3]).SliderValue = 40;
			Assert.Contains("SetPhysicalChannelLevel device=1 box=2 channel=0 fade=2000 level=102", Trace.ToString());

			((CheckBox)grid[2, 1]).Checked = true;
			Assert.True(((CheckBox)grid[1, 1]).Checked);
			Assert.False(((CheckBox)grid[3, 1]).Checked);
			Assert.Contains("EnableMotionByChannel area=1 channel=1 enable=0", Trace.ToString());
			Assert.Contains("EnablePEByChannel area=1 channel=1 enable=0", Trace.ToString());
			form.Close();

			form = new FormPCLevelEditor(new Server.Area(1));
			form.Show();
			grid = Named<Grid>(form, "gridChannels");
			Assert.True(((CheckBox)grid[1, 1]).Checked);
			Assert.Equal(40, ((Slider)grid[3, 3]).SliderValue);
			form.Close();

			// No row selected gives index -1, which sets and enables nothing.
			Server.RegisteredPhysicalChannels channels = new Server.RegisteredPhysicalChannels();
			channels.RefreshRegisteredChannels(null);
			System.Collections.ArrayList affected;
			Assert.False(channels.SetChannelLevel(-1, 10));
			Assert.False(channels.EnableDetector(-1, false, out affected));
			Assert.Null(affected);
		}

		[Fact]
		public void PercentagesAndLevelsConvertBothWays()
		{
			Assert.Equal(0, CPercentLev.ConvertLevel2Percent(0));
			Assert.Equal(100, CPercentLev.ConvertLevel2Percent(254));
			Assert.Equal(254, CPercentLev.ConvertPercent2Level(100));
			for (int percent = 0; percent <= 100; percent++)
				Assert.Equal(percent, CPercentLev.ConvertLevel2Percent(CPercentLev.ConvertPercent2Level(percent)));
		}
	}
}
