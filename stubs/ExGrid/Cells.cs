// Stand-in for the cells of the grid control library ExGrid: each cell owns one ordinary
// WinForms control and keeps its value; a user edit, or a new value set from code, stores the
// value and raises EventValueChanged.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExGrid.Cells
{
	public delegate void DelegateValueChanged(Position pPosition, object pValue);
}

namespace ExGrid.Cells.Virtual
{
	/// <summary>
	/// The common base of the cells: value, control, visibility and editability.
	/// </summary>
	public abstract class CellVirtual
	{
		private object m_Value;
		private bool m_Showing;
		private bool m_Visible = true;
		private bool m_Editable = true;
		internal Grid Grid;
		internal readonly Control Control;

		public event DelegateValueChanged EventValueChanged;

		protected CellVirtual(Control control, object value)
		{
			Control = control;
			m_Value = value;
			Show();
		}

		public bool Visible
		{
			get { return m_Visible; }
			set
			{
				m_Visible = value;
				Control.Visible = value;
			}
		}

		public bool Editable
		{
			get { return m_Editable; }
			set
			{
				m_Editable = value;
				Control.Enabled = value;
			}
		}

		public object GetValue(Position pPosition)
		{
			return m_Value;
		}

		public void SetValue(Position pPosition, object pValue)
		{
			if (Equals(m_Value, pValue))
				return;
			m_Value = pValue;
			Show();
			if (EventValueChanged != null)
				EventValueChanged(Grid == null ? null : Grid.PositionOf(this), pValue);
		}

		public void Invalidate()
		{
			Control.Invalidate();
		}

		/// <summary>
		/// Called by the control when the user changes it; changes made by Show are ignored.
		/// </summary>
		protected void Edited(object pValue)
		{
			if (!m_Showing)
				SetValue(null, pValue);
		}

		private void Show()
		{
			m_Showing = true;
			ShowValue(m_Value);
			m_Showing = false;
		}

		protected abstract void ShowValue(object pValue);

		protected static int Clamp(object pValue, int min, int max)
		{
			return Math.Max(min, Math.Min(max, (int)pValue));
		}
	}
}

namespace ExGrid.Cells.Real
{
	using ExGrid.Cells.Virtual;

	public class Cell : CellVirtual
	{
		public Cell(object pValue) : this(new Label(), pValue)
		{
		}

		protected Cell(Control control, object pValue) : base(control, pValue)
		{
		}

		protected override void ShowValue(object pValue)
		{
			Control.Text = Convert.ToString(pValue);
		}
	}

	public class ColumnHeader : Cell
	{
		public ColumnHeader(string pText) : base(pText)
		{
			Control.Font = new Font(Control.Font, FontStyle.Bold);
			((Label)Control).BorderStyle = BorderStyle.FixedSingle;
		}
	}

	public class CheckBox : Cell
	{
		public CheckBox(bool pChecked) : base(new System.Windows.Forms.CheckBox(), pChecked)
		{
			System.Windows.Forms.CheckBox box = (System.Windows.Forms.CheckBox)Control;
			box.CheckedChanged += delegate { Edited(box.Checked); };
		}

		public bool Checked
		{
			get { return (bool)GetValue(null); }
			set { SetValue(null, value); }
		}

		protected override void ShowValue(object pValue)
		{
			((System.Windows.Forms.CheckBox)Control).Checked = (bool)pValue;
		}
	}

	public class PercentageEditor : Cell
	{
		public PercentageEditor(int pValue) : base(new NumericUpDown(), pValue)
		{
			NumericUpDown box = (NumericUpDown)Control;
			box.ValueChanged += delegate { Edited((int)box.Value); };
		}

		public int Value
		{
			get { return (int)GetValue(null); }
			set { SetValue(null, value); }
		}

		/// <summary>
		/// The box shows 0 to 100; a value outside, as a raw level, is kept but shown at the end.
		/// </summary>
		protected override void ShowValue(object pValue)
		{
			((NumericUpDown)Control).Value = Clamp(pValue, 0, 100);
		}
	}

	public class Slider : Cell
	{
		public Slider(int pValue) : base(new TrackBar(), pValue)
		{
			TrackBar bar = (TrackBar)Control;
			bar.AutoSize = false;
			bar.Maximum = 100;
			bar.TickStyle = TickStyle.None;
			ShowValue(pValue);
			bar.ValueChanged += delegate { Edited(bar.Value); };
		}

		public int SliderValue
		{
			get { return (int)GetValue(null); }
			set { SetValue(null, value); }
		}

		protected override void ShowValue(object pValue)
		{
			((TrackBar)Control).Value = Clamp(pValue, 0, ((TrackBar)Control).Maximum);
		}
	}
}
