// Stand-in for the grid control library ExGrid: only the members that FormLevelEditor and
// FormPCLevelEditor use. A scrollable control that lays out one ordinary WinForms control per
// cell in rows and columns.
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using ExGrid.Cells.Virtual;

namespace ExGrid
{
	public enum ContextMenuStyle
	{
		None
	}

	public enum FocusStyle
	{
		None
	}

	[Flags]
	public enum GridSpecialKeys
	{
		None = 0,
		Control = 1,
		Enter = 2,
		Escape = 4,
		Tab = 8,
		Up = 16,
		Down = 32,
		Left = 64,
		Right = 128,
		PageUpKey = 256,
		PageDownKey = 512,
		Prior = 1024,
		Next = 2048,
		End = 4096,
		Execute = 8192
	}

	public class Position
	{
		public readonly int Row;
		public readonly int Column;

		public Position(int row, int column)
		{
			Row = row;
			Column = column;
		}
	}

	public class GridVirtual : Panel
	{
		public enum eColorStyle
		{
			System,
			Custom,
			Enhanced
		}

		public eColorStyle ColorStyle;
		public ContextMenuStyle ContextMenuStyle;
		public FocusStyle FocusStyle;
		public GridSpecialKeys SpecialKeys;
		public int AutoSizeMinHeight;
		public int AutoSizeMinWidth;
		public bool AutoStretchColumnsToFitWidth;
		public bool AutoStretchRowsToFitHeight;
		public bool CustomSort;
		public bool GridToolTipActive;

		public GridVirtual()
		{
			AutoScroll = true;
		}
	}

	public class Grid : GridVirtual
	{
		private ArrayList m_Rows = new ArrayList();
		private Column[] m_Columns = new Column[0];

		public class Row
		{
			public int Height = 24;
			internal CellVirtual[] Cells;
		}

		public class Column
		{
			private Grid m_Grid;
			private int m_Width = 80;

			internal Column(Grid grid)
			{
				m_Grid = grid;
			}

			public int Width
			{
				get { return m_Width; }
				set
				{
					m_Width = value;
					m_Grid.LayoutCells();
				}
			}
		}

		public class RowCollection
		{
			private Grid m_Grid;

			internal RowCollection(Grid grid)
			{
				m_Grid = grid;
			}

			public int Count
			{
				get { return m_Grid.m_Rows.Count; }
			}

			public Row this[int index]
			{
				get { return (Row)m_Grid.m_Rows[index]; }
			}

			public void Insert(int index)
			{
				Row row = new Row();
				row.Cells = new CellVirtual[m_Grid.m_Columns.Length];
				m_Grid.m_Rows.Insert(index, row);
				m_Grid.LayoutCells();
			}

			public void RemoveRange(int index, int count)
			{
				for (int i = index; i < index + count; i++)
				{
					foreach (CellVirtual cell in this[i].Cells)
					{
						if (cell != null)
							m_Grid.Controls.Remove(cell.Control);
					}
				}
				m_Grid.m_Rows.RemoveRange(index, count);
				m_Grid.LayoutCells();
			}
		}

		public RowCollection Rows
		{
			get { return new RowCollection(this); }
		}

		public Column[] Columns
		{
			get { return m_Columns; }
		}

		public int RowsCount
		{
			get { return m_Rows.Count; }
		}

		public int ColumnsCount
		{
			get { return m_Columns.Length; }
			set
			{
				m_Columns = new Column[value];
				for (int i = 0; i < value; i++)
					m_Columns[i] = new Column(this);
				foreach (Row row in m_Rows)
				{
					CellVirtual[] cells = new CellVirtual[value];
					Array.Copy(row.Cells, cells, Math.Min(value, row.Cells.Length));
					row.Cells = cells;
				}
				LayoutCells();
			}
		}

		public CellVirtual this[int row, int column]
		{
			get { return Rows[row].Cells[column]; }
			set
			{
				CellVirtual old = Rows[row].Cells[column];
				if (old != null)
				{
					Controls.Remove(old.Control);
					old.Grid = null;
				}
				Rows[row].Cells[column] = value;
				value.Grid = this;
				Controls.Add(value.Control);
				LayoutCells();
			}
		}

		/// <summary>
		/// Widens or narrows the column to its widest cell, but not below minWidth.
		/// </summary>
		public void AutoSizeColumn(int column, int minWidth)
		{
			int width = minWidth;
			foreach (Row row in m_Rows)
			{
				CellVirtual cell = row.Cells[column];
				if (cell != null)
					width = Math.Max(width, cell.Control.PreferredSize.Width);
			}
			m_Columns[column].Width = width;
		}

		internal Position PositionOf(CellVirtual cell)
		{
			for (int r = 0; r < m_Rows.Count; r++)
			{
				int c = Array.IndexOf(Rows[r].Cells, cell);
				if (c >= 0)
					return new Position(r, c);
			}
			return null;
		}

		private void LayoutCells()
		{
			int y = AutoScrollPosition.Y;
			foreach (Row row in m_Rows)
			{
				int x = AutoScrollPosition.X;
				for (int c = 0; c < row.Cells.Length; c++)
				{
					if (row.Cells[c] != null)
						row.Cells[c].Control.Bounds = new Rectangle(x, y, m_Columns[c].Width, row.Height);
					x += m_Columns[c].Width;
				}
				y += row.Height;
			}
		}
	}
}
