/*
 * A modal dialog: the constructor lists the station ids of a StationLookup and selects the given
 * id, and the caller reads LastStationId after ShowDialog returns. The OK click handler runs
 * before that return, while the buttons' DialogResult values close the form.
 */
using System;
using System.Windows.Forms;

namespace AlphaTrayPan
{
	/// <summary>
	/// Lists the stations of the lookup with the last one selected; OK keeps the chosen station in
	/// LastStationId, Cancel leaves it as it was.
	/// </summary>
	public class SelectStationFrm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox listBoxStations;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Button buttonCancel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private string m_LastStationId;

		public SelectStationFrm(StationLookup pStationLookup, string pLastStationId, bool pIsChangeStation)
		{
			InitializeComponent();

			this.Text = pIsChangeStation ? "Change Station" : "Select Station";
			m_LastStationId = pLastStationId;
			foreach (StationLookupStation station in pStationLookup.Stations)
			{
				listBoxStations.Items.Add(station.station_id);
			}
			// A station id that is not in the list leaves nothing selected.
			listBoxStations.SelectedItem = pLastStationId;
		}

		public string LastStationId
		{
			get { return m_LastStationId; }
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.listBoxStations = new System.Windows.Forms.ListBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// listBoxStations
			// 
			this.listBoxStations.Location = new System.Drawing.Point(8, 8);
			this.listBoxStations.Name = "listBoxStations";
			this.listBoxStations.Size = new System.Drawing.Size(272, 160);
			this.listBoxStations.TabIndex = 0;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point(120, 176);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(75, 23);
			this.buttonOK.TabIndex = 1;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(205, 176);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 2;
			this.buttonCancel.Text = "Cancel";
			// 
			// SelectStationFrm
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(288, 207);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.listBoxStations);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SelectStationFrm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Select Station";
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// With no selection, OK keeps the id the form was given.
			if (listBoxStations.SelectedItem != null)
			{
				// The items were added as station_id strings, so the cast holds.
				m_LastStationId = (string)listBoxStations.SelectedItem;
			}
		}
	}
}
