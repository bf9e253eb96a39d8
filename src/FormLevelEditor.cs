/*
 * A Windows Forms dialog that edits the channel levels stored in one area's presets on a DLight
 * server. On load it finds the area by number, fills the preset combo from the settings entries
 * that belong to that area, and selects the area's current preset. Selecting a preset reloads
 * channel names and levels from the server and rebuilds one grid row per channel. Editing the
 * percentage cell or the slider copies the value into the other, sends it live to the channel
 * unless Mute is on, and marks the form modified. Programming writes every row back into a preset,
 * and unsaved edits are offered for programming when the preset is switched or the form closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using ExGrid;
using ExGrid.Cells.Real;

using DLightServices;

using CheckBox = ExGrid.Cells.Real.CheckBox;
using ColumnHeader = ExGrid.Cells.Real.ColumnHeader;

namespace AlphaTrayPan
{
	public class FormLevelEditor : Form
	{
		const int m_MaxLevelValue = 254;

		/// <summary>
		/// Grid column order. Row 0 is the header, so channel i always sits in grid row i + 1.
		/// </summary>
		const int m_ExcludeColumnIndex = 0;
		const int m_ChannelNameColumnIndex = 1;
		const int m_LevelColumnIndex = 2;
		const int m_SliderColumnIndex = 3;
		const int m_ColumnCount = 4;

		private SettingsBag m_Settings;
		private Server m_DLServer;
		private int m_AreaNumber;
		private Server.Area m_Area;
		/// <summary>
		/// Preset number (the item's Data1) currently shown in the grid.
		/// </summary>
		private int m_CurPreset;
		/// <summary>
		/// True while edits are unsaved. Always change it through SetModified so the Program button
		/// stays in step.
		/// </summary>
		private bool m_Modified;
		/// <summary>
		/// Stays -1 until the first selection. After that it holds the preset whose rows the grid
		/// shows, so pending edits are saved under that preset.
		/// </summary>
		private int m_PrePreset = -1;
		/// <summary>
		/// Default percentages for presets 1 to 8, used when a channel is un-excluded. For example,
		/// preset 2 gives 70.
		/// </summary>
		private int [] m_DefaultPresetLevel = new int [8] {100, 70, 40, 0, 80, 60, 50, 20};

		private System.Windows.Forms.CheckBox checkBoxMute;
		private System.Windows.Forms.Button buttonProgram;
		private System.Windows.Forms.Button buttonClose;
		private ExGrid.Grid gridChannels;
		private System.Windows.Forms.ComboBox comboBoxPreset;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Only stores its arguments. The area lookup and grid build wait until Load.
		/// </summary>
		public FormLevelEditor(Server pServer, SettingsBag pSettings, int pAreaNumber)
		{
			InitializeComponent();

			comboBoxPreset.BackColor = Color.Gray;
			buttonProgram.BackColor = Color.DarkBlue;
			buttonProgram.ForeColor = Color.WhiteSmoke;
			buttonClose.BackColor = Color.DarkBlue;
			buttonClose.ForeColor = Color.WhiteSmoke;

			gridChannels.BackColor = Color.FromArgb(154, 154, 154);
			this.BackColor = Color.FromArgb(165, 165, 165);
			checkBoxMute.BackColor = Color.FromArgb(165, 165, 165);
			gridChannels.ColorStyle = GridVirtual.eColorStyle.Custom;
			m_Settings = pSettings;
			m_DLServer = pServer;
			m_AreaNumber = pAreaNumber;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormLevelEditor));
			this.gridChannels = new ExGrid.Grid();
			this.comboBoxPreset = new System.Windows.Forms.ComboBox();
			this.checkBoxMute = new System.Windows.Forms.CheckBox();
			this.buttonProgram = new System.Windows.Forms.Button();
			this.buttonClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// gridChannels
			// 
			this.gridChannels.AutoSizeMinHeight = 10;
			this.gridChannels.AutoSizeMinWidth = 10;
			this.gridChannels.AutoStretchColumnsToFitWidth = false;
			this.gridChannels.AutoStretchRowsToFitHeight = false;
			this.gridChannels.BackColor = System.Drawing.SystemColors.GrayText;
			this.gridChannels.ColorStyle = ExGrid.GridVirtual.eColorStyle.System;
			this.gridChannels.ContextMenuStyle = ExGrid.ContextMenuStyle.None;
			this.gridChannels.CustomSort = false;
			this.gridChannels.FocusStyle = ExGrid.FocusStyle.None;
			this.gridChannels.GridToolTipActive = true;
			this.gridChannels.Location = new System.Drawing.Point(8, 8);
			this.gridChannels.Name = "gridChannels";
			this.gridChannels.Size = new System.Drawing.Size(544, 296);
			this.gridChannels.SpecialKeys = ((ExGrid.GridSpecialKeys)((((((((((ExGrid.GridSpecialKeys.Control | ExGrid.GridSpecialKeys.PageDownKey) 
				| ExGrid.GridSpecialKeys.PageUpKey) 
				| ExGrid.GridSpecialKeys.Right) 
				| ExGrid.GridSpecialKeys.Left) 
				| ExGrid.GridSpecialKeys.Down) 
				| ExGrid.GridSpecialKeys.Up) 
				| ExGrid.GridSpecialKeys.Tab) 
				| ExGrid.GridSpecialKeys.Enter) 
				| ExGrid.GridSpecialKeys.Escape)));
			this.gridChannels.TabIndex = 5;
			// 
			// comboBoxPreset
			// 
			this.comboBoxPreset.BackColor = System.Drawing.SystemColors.Window;
			this.comboBoxPreset.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBoxPreset.Location = new System.Drawing.Point(8, 312);
			this.comboBoxPreset.Name = "comboBoxPreset";
			this.comboBoxPreset.Size = new System.Drawing.Size(96, 21);
			this.comboBoxPreset.TabIndex = 1;
			this.comboBoxPreset.SelectedIndexChanged += new System.EventHandler(this.comboBoxPreset_SelectedIndexChanged);
			// 
			// checkBoxMute
			// 
			this.checkBoxMute.BackColor = System.Drawing.SystemColors.Control;
			this.checkBoxMute.Location = new System.Drawing.Point(496, 312);
			this.checkBoxMute.Name = "checkBoxMute";
			this.checkBoxMute.Size = new System.Drawing.Size(104, 16);
			this.checkBoxMute.TabIndex = 2;
			this.checkBoxMute.Text = "Mute";
			this.checkBoxMute.CheckedChanged += new System.EventHandler(this.checkBoxMute_CheckedChanged);
			// 
			// buttonProgram
			// 
			this.buttonProgram.BackColor = System.Drawing.SystemColors.Control;
			this.buttonProgram.Enabled = false;
			this.buttonProgram.ForeColor = System.Drawing.SystemColors.WindowText;
			this.buttonProgram.Location = new System.Drawing.Point(368, 352);
			this.buttonProgram.Name = "buttonProgram";
			this.buttonProgram.Size = new System.Drawing.Size(104, 23);
			this.buttonProgram.TabIndex = 3;
			this.buttonProgram.Text = "Program Preset";
			this.buttonProgram.Click += new System.EventHandler(this.buttonProgram_Click);
			// 
			// buttonClose
			// 
			this.buttonClose.BackColor = System.Drawing.SystemColors.Control;
			this.buttonClose.ForeColor = System.Drawing.SystemColors.WindowText;
			this.buttonClose.Location = new System.Drawing.Point(488, 352);
			this.buttonClose.Name = "buttonClose";
			this.buttonClose.Size = new System.Drawing.Size(64, 23);
			this.buttonClose.TabIndex = 4;
			this.buttonClose.Text = "Close";
			this.buttonClose.Click += new System.EventHandler(this.buttonClose_Click);
			// 
			// FormLevelEditor
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(560, 382);
			this.Controls.Add(this.buttonClose);
			this.Controls.Add(this.buttonProgram);
			this.Controls.Add(this.checkBoxMute);
			this.Controls.Add(this.comboBoxPreset);
			this.Controls.Add(this.gridChannels);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormLevelEditor";
			this.Text = "Form3";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.FormLevel_Load);
			this.ResumeLayout(false);

		}
		#endregion

		private void FormLevel_Load(object sender, System.EventArgs e)
		{
			int i;

			// find area
			Server.AreaCol Areas = m_DLServer.Areas;
			for(i = 0; i < Areas.Count; i++)
			{
				if(Areas.Item(i).Number == m_AreaNumber)
				{
					m_Area = Areas.Item(i);
					break;
				}
			}
			// With no matching area, the combo stays empty, so no preset selection ever fires and
			// the grid holds nothing.
			if(m_Area == null)
			{
				this.Text = "Logical Channels Configuration";
				return;
			}

			this.Text = "Logical Channels for " + m_Area.Name;
			
			gridChannels.BorderStyle = BorderStyle.FixedSingle;
			gridChannels.ColumnsCount = m_ColumnCount;
			gridChannels.Rows.Insert(0);
			gridChannels[0, m_ExcludeColumnIndex] = new ColumnHeader("Exclude");
			gridChannels[0, m_ChannelNameColumnIndex] = new ColumnHeader("Name");
			gridChannels[0, m_LevelColumnIndex] = new ColumnHeader("Levels(%)");
			gridChannels[0, m_SliderColumnIndex] = new ColumnHeader("Level");

			int InternalIndex = 0;
			int PresetAreaIndex;

			// The primary area reads settings entries keyed AreaType.AreaPrimary, and every other
			// area reads entries keyed 2.
			if(m_AreaNumber == m_Settings.PrimaryArea)
			{
				PresetAreaIndex = AreaType.AreaPrimary;
			}
			else
			{
				PresetAreaIndex = 2;
			}

			for(i = 0; i < m_Settings.ItemCount; i++)
			{
				if(m_Settings.ItemArea[i] == PresetAreaIndex)
				{
					CommandListItem ComboItem = new CommandListItem();
					ComboItem.Data1 = m_Settings.ItemPreset[i];
					ComboItem.Data2 = InternalIndex++;
					ComboItem.bEditable = m_Settings.ItemEditable[i];
					ComboItem.Text = m_Settings.ItemText[i];

					comboBoxPreset.Items.Add(ComboItem);
				}
			}
			checkBoxMute.Checked = m_Settings.Mute;

			bool bFoundPreset = false;
			int PresetWhichArea = m_Area.SelectedPreset;
			for(i = 0; i < comboBoxPreset.Items.Count; i++)
			{
				CommandListItem Item = (CommandListItem) comboBoxPreset.Items[i];
				if(Item.Data1 == PresetWhichArea)
				{
					// Setting SelectedIndex raises SelectedIndexChanged, which builds the grid for
					// this preset.
					comboBoxPreset.SelectedIndex = Item.Data2;
					bFoundPreset = true;
					break;
				}
			}
			if(!bFoundPreset)
			{
				// if a preset fails - select the first because the combo box will reset to the null
				if(comboBoxPreset.Items.Count > 0)
				{
					comboBoxPreset.SelectedIndex = 0;
				}
			}
		}

		/// <summary>
		/// The order matters here: pending edits are saved first, while the grid still holds the
		/// old preset's rows, and only then are the rows replaced.
		/// </summary>
		private void comboBoxPreset_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			CommandListItem Item = (CommandListItem) comboBoxPreset.Items[comboBoxPreset.SelectedIndex];
			m_CurPreset = Item.Data1;
			// Selecting the preset already shown does nothing. On the first call m_PrePreset is
			// -1, so the grid is always built.
			if((m_PrePreset != -1) && (m_PrePreset == m_CurPreset))
			{
				return;
			}
			if(m_Modified)
			{
				if(MessageBox.Show(String.Format("Levels of Preset {0} have been changed. Would you like to have them programmed?", m_PrePreset), "TrayPan", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					SavePresetLevels(m_PrePreset);
				}
				else
				{
					SetModified(false);
				}
			}
			m_PrePreset = m_CurPreset;

			// The channel count, names and levels are refreshed from the server before the rows
			// are rebuilt, so the rows match m_Area.Channels.
			m_Area.GetChannelNumber();		// may have changed!
			m_Area.GetChannelNames();

			// get the new values
			m_Area.GetPresetChannelValue(m_CurPreset);				// updates the level

			// clear the old rows
			int RowCount = gridChannels.Rows.Count;

			// Keeps the header in row 0 and removes all channel rows.
			if(RowCount > 1)
			{
				gridChannels.Rows.RemoveRange(1, RowCount - 1);
			}
		
			// create a row for each channel

			// insert the rest of the labels
			for(int i = 0; i < m_Area.Channels.Count; i++)
			{
				int Level = m_Area.Channels.Item(i).Level;
				gridChannels.Rows.Insert(i + 1);
				gridChannels[i + 1, m_ExcludeColumnIndex] = new CheckBox(false);
				gridChannels[i + 1, m_ChannelNameColumnIndex] = new ExGrid.Cells.Real.Cell(m_Area.Channels.Item(i).Name);
				gridChannels[i + 1, m_LevelColumnIndex] = new PercentageEditor(Level);            
				gridChannels[i + 1, m_SliderColumnIndex] = new Slider(Level);

				CheckBox Exclude = (CheckBox) gridChannels[i + 1, m_ExcludeColumnIndex];
				PercentageEditor LevelPercent = (PercentageEditor) gridChannels[i + 1, m_LevelColumnIndex];
				Slider Slid = (Slider) gridChannels[i + 1, m_SliderColumnIndex];

				// A raw level of 255 marks an excluded channel: the checkbox is ticked and both
				// editors are hidden and locked. Any other level is converted to a percentage for
				// display.
				if(Level == 255)
				{
					Exclude.Checked = true;
					LevelPercent.Visible = false;
					Slid.Visible = false;
					LevelPercent.Editable = false;
					Slid.Editable = false;
				}
				else
				{
					int SliderValue = CPercentLev.ConvertLevel2Percent(Level);
					LevelPercent.Value = SliderValue;
					Slid.SliderValue = SliderValue;
				}

				// check preset access
				if(!Item.bEditable)
				{
					Exclude.Editable = false;
					LevelPercent.Editable = false;
					Slid.Editable = false;
				}

				Exclude.EventValueChanged += new ExGrid.Cells.DelegateValueChanged(this.ExcludeValueChangedFunc);
				LevelPercent.EventValueChanged += new ExGrid.Cells.DelegateValueChanged(this.LevelChangedFunc);
				Slid.EventValueChanged += new ExGrid.Cells.DelegateValueChanged(this.SliderChangedFunc);
				
			}
			// The first three columns are sized to their content, and the slider takes the
			// remaining width. The row heights are summed to tell whether a vertical scroll bar
			// shows. For example, with a client width of 540, columns of 50, 200 and 70, and a
			// 17-pixel scroll bar, the slider gets 203.
			gridChannels.AutoSizeColumn(m_ExcludeColumnIndex, 10);
			gridChannels.AutoSizeColumn(m_ChannelNameColumnIndex, 10);
			gridChannels.AutoSizeColumn(m_LevelColumnIndex, 10);
			// last column gets adjusted for scroll bar too
			int TotalHeight = 0;

			for(int i = 0; i < gridChannels.RowsCount; i++)
			{
				TotalHeight = TotalHeight + gridChannels.Rows[i].Height;
			}

			if(gridChannels.ClientSize.Height < TotalHeight)
			{
				// scroll bar is there
				int ScrollBarWidth = WinAPI.GetSystemMetrics(WinAPI.SM_CXVSCROLL);
				gridChannels.Columns[m_SliderColumnIndex].Width = gridChannels.ClientSize.Width 
					- gridChannels.Columns[m_ExcludeColumnIndex].Width
					- gridChannels.Columns[m_ChannelNameColumnIndex].Width
					- gridChannels.Columns[m_LevelColumnIndex].Width
					- ScrollBarWidth;
			}
			else
			{
				// stretch the slider to be the rest of taskbar window
				gridChannels.Columns[m_SliderColumnIndex].Width = gridChannels.ClientSize.Width 
					- gridChannels.Columns[m_ExcludeColumnIndex].Width
					- gridChannels.Columns[m_ChannelNameColumnIndex].Width
					- gridChannels.Columns[m_LevelColumnIndex].Width;
			}
			// While Mute is on, browsing presets leaves the area's selected preset unchanged.
			if(!m_Settings.Mute)
			{
				// causes contention - only update it level changes to current preset
				m_Area.SelectedPreset = m_CurPreset;
			}
		}

		private void buttonProgram_Click(object sender, System.EventArgs e)
		{
			SavePresetLevels(m_CurPreset);
		}

		/// <summary>
		/// Assumes the grid rows match m_Area.Channels one-to-one, as the last selection built
		/// them. Only the slider is read, because the percentage cell is kept equal to it. Excluded
		/// rows store 255, and every other row stores the slider percentage converted back to a
		/// level.
		/// </summary>
		private void SavePresetLevels(int Preset)
		{
			for(int i = 0; i < m_Area.Channels.Count; i++)
			{
				CheckBox Exclude = (CheckBox) gridChannels[i + 1, m_ExcludeColumnIndex];
				Slider Slid = (Slider) gridChannels[i + 1, m_SliderColumnIndex];

				if(Exclude.Checked)
				{
					m_Area.Channels.Item(i).Level = 255;
				}
				else
				{
					int Level = CPercentLev.ConvertPercent2Level(Slid.SliderValue);
					m_Area.Channels.Item(i).Level = Level;
				}
			}
			// All channel levels are set first, then written into the given preset in one call.
			m_Area.SetPresetChannelsValue(Preset);
			// clear modified if preset has been changed
			SetModified(false);
		}

		/// <summary>
		/// Ticking Exclude hides and locks the row's editors. Unticking shows them again and sets
		/// only the slider, to the preset's default or 100 for presets outside 1 to 8. Nothing is
		/// sent to the channel here; the change takes effect when the preset is programmed.
		/// </summary>
		private void ExcludeValueChangedFunc(ExGrid.Position pPosition, object pValue)
		{
			PercentageEditor LevelCell = (PercentageEditor) gridChannels[pPosition.Row, m_LevelColumnIndex];
			Slider SliderCell = (Slider) gridChannels[pPosition.Row, m_SliderColumnIndex];

			bool bChecked = (bool) pValue;

			if(bChecked)
			{
				LevelCell.Visible = false;
				LevelCell.Editable = false;
				SliderCell.Visible = false;
				SliderCell.Editable = false;
			}
			else
			{
				LevelCell.Visible = true;
				LevelCell.Editable = true;
				SliderCell.Visible = true;
				SliderCell.Editable = true;
				// what value do we use to populat the levels of the channels
				if((m_CurPreset >= 1) && (m_CurPreset <= 8))
				{
					SliderCell.SliderValue = m_DefaultPresetLevel[m_CurPreset - 1];
				}
				else
				{
					SliderCell.SliderValue = 100;
				}
			}
			// redraw cells
			LevelCell.Invalidate();
			SliderCell.Invalidate();
			SetModified(true);
		}

		/// <summary>
		/// An edit in the percentage cell is copied into the slider in the same row.
		/// </summary>
		private void LevelChangedFunc(ExGrid.Position pPosition, object pValue)
		{
			Slider SliderCell = (Slider) gridChannels[pPosition.Row, m_SliderColumnIndex];
			ExGrid.Position SliderPosition = new ExGrid.Position(pPosition.Row, m_SliderColumnIndex);

			LevelChanged(SliderCell, pValue, SliderPosition);
		}

		/// <summary>
		/// A slider move is copied into the percentage cell in the same row.
		/// </summary>
		private void SliderChangedFunc(ExGrid.Position pPosition, object pValue)
		{
			PercentageEditor LevelCell = (PercentageEditor) gridChannels[pPosition.Row, m_LevelColumnIndex];
			ExGrid.Position LevelPosition = new ExGrid.Position(pPosition.Row, m_LevelColumnIndex);

			LevelChanged(LevelCell, pValue, LevelPosition);
		}

		private void LevelChanged(ExGrid.Cells.Real.Cell pCell, object pValue, ExGrid.Position pPosition)
		{
			int CurValue = (int) pCell.GetValue(pPosition);

			// Writes only when the values differ. If setting the mirror cell raises its own change
			// event, the values already match, so the echo stops here.
			if(CurValue != (int) pValue)
			{
				pCell.SetValue(pPosition, (int) pValue);
				// Row - 1 maps the grid row to the channel index. The level is sent to the server
				// only when the converted level actually changes, and never while Mute is on. The
				// edit still marks the form modified either way.
				if(m_Area.Channels.Item(pPosition.Row - 1).Level != CPercentLev.ConvertPercent2Level((int) pValue))
				{
					if(!m_Settings.Mute)
					{
						m_Area.Channels.Item(pPosition.Row - 1).Level = CPercentLev.ConvertPercent2Level((int) pValue);
						m_Area.SetChannelLevel(pPosition.Row - 1);
					}
				}
				SetModified(true);
			}
		}

		/// <summary>
		/// Stored in the shared settings, where LevelChanged and preset selection read it.
		/// </summary>
		private void checkBoxMute_CheckedChanged(object sender, System.EventArgs e)
		{
			m_Settings.Mute = checkBoxMute.Checked;
		}

		private void buttonClose_Click(object sender, System.EventArgs e)
		{
			// Answering No closes the form and discards the edits.
			if(m_Modified)
			{
				if(MessageBox.Show(String.Format("Levels of Preset {0} have been changed. Would you like to have them programmed?", m_PrePreset), "TrayPan", MessageBoxButtons.YesNo) == DialogResult.Yes)
				{
					SavePresetLevels(m_PrePreset);
				}
			}
			Close();
		}

		/// <summary>
		/// Keeps the Program button enabled exactly while edits are pending.
		/// </summary>
		private void SetModified(bool bModified)
		{
			m_Modified = bModified;

			if(bModified)
			{
				buttonProgram.Enabled = true;
			}
			else
			{
				buttonProgram.Enabled = false;
			}
		}
	}
}
