/*
 * Shows a top-most dialog that lists registered physical channels in a grid and lets the user
 * override each channel's level and disable its detectors. The constructor loads channels, names
 * and levels into a RegisteredPhysicalChannels object, seeded from the static copy left by the
 * previous form. OnFormLoad then builds the header row and calls PopulateChannels, which adds one
 * row per channel and wires the cell events. A checkbox change goes to EnableDetector. An edit in
 * the percentage editor or the slider is copied into the other level cell and sent to
 * SetChannelLevel after conversion from percent. Closing the form stores its channel set in the
 * static field for the next form.
 */
namespace AlphaTrayPan
{
  using System;
  using ExGrid;
  using ExGrid.Cells.Real;
  using ExGrid.Cells.Virtual;

  public class FormPCLevelEditor : System.Windows.Forms.Form
  {
    #region Class Members
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Grid column positions. Row 0 holds the headers, so channel i lives in grid row i + 1.
    /// </summary>
    private const int  m_ColumnIndex_ChannelName      = 0; // Zero based
    private const int  m_ColumnIndex_DisableDetector  = 1; // Zero based
    private const int  m_ColumnIndex_LevelText        = 2; // Zero based
    private const int  m_ColumnIndex_LevelSlide       = 3; // Zero based
    private const int  m_ColumnCount                  = 4; 
    private ExGrid.Grid gridChannels;
    private System.Windows.Forms.Button buttonClose;
    #endregion

    #region Internal Class Members
    private DLightServices.Server.Area m_PrimaryArea;
    private DLightServices.Server.RegisteredPhysicalChannels
      m_RegisteredPhysicalChannels;
    /// <summary>
    /// Shared across all forms. It is set only in OnFormClose and handed to
    /// RefreshRegisteredChannels by the next constructor, so it is null until a form has been
    /// closed once.
    /// </summary>
    private static DLightServices.Server.RegisteredPhysicalChannels
      m_PreviousRegisteredPhysicalChannels;
    #endregion


    #region UI Helpers

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if( disposing && ( components != null ) )
        components.Dispose();
      base.Dispose( disposing );
    }


    #region Windows Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources =
        new System.ComponentModel.ComponentResourceManager(
          typeof(FormPCLevelEditor) );
      this.gridChannels = new ExGrid.Grid();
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
      this.gridChannels.ColorStyle =
        ExGrid.GridVirtual.eColorStyle.System;
      this.gridChannels.ContextMenuStyle = ExGrid.ContextMenuStyle.None;
      this.gridChannels.CustomSort = false;
      this.gridChannels.FocusStyle = ExGrid.FocusStyle.None;
      this.gridChannels.GridToolTipActive = true;
      this.gridChannels.Location = new System.Drawing.Point( 7, 17 );
      this.gridChannels.Name = "gridChannels";
      this.gridChannels.Size = new System.Drawing.Size( 544, 314 );
      this.gridChannels.SpecialKeys = ((ExGrid.GridSpecialKeys)(
        ((((((((ExGrid.GridSpecialKeys.Control |
          ExGrid.GridSpecialKeys.Down) |
          ExGrid.GridSpecialKeys.End) |
          ExGrid.GridSpecialKeys.Execute) |
          ExGrid.GridSpecialKeys.Left) |
          ExGrid.GridSpecialKeys.Next)
          | ExGrid.GridSpecialKeys.Prior)
          | ExGrid.GridSpecialKeys.Right)
          | ExGrid.GridSpecialKeys.Up)));
      this.gridChannels.TabIndex = 6;
      // 
      // buttonClose
      // 
      this.buttonClose.BackColor = System.Drawing.SystemColors.Control;
      this.buttonClose.ForeColor = System.Drawing.SystemColors.WindowText;
      this.buttonClose.Location = new System.Drawing.Point( 487, 345 );
      this.buttonClose.Name = "buttonClose";
      this.buttonClose.Size = new System.Drawing.Size( 64, 23 );
      this.buttonClose.TabIndex = 8;
      this.buttonClose.Text = "Close";
      this.buttonClose.UseVisualStyleBackColor = false;
      this.buttonClose.Click +=
        new System.EventHandler( this.buttonClose_Click );
      // 
      // FormPCLevelEditor
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
      this.AutoScaleMode =
        System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size( 558, 380 );
      this.Controls.Add( this.buttonClose );
      this.Controls.Add( this.gridChannels );
      this.FormBorderStyle =
        System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.Icon = ( (System.Drawing.Icon)
        ( resources.GetObject( "$this.Icon" ) ) );
      this.Name = "FormPCLevelEditor";
      this.Text = "Physical Channel Override";
      this.TopMost = true;
      this.Load += new System.EventHandler( this.OnFormLoad );
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler( this.OnFormClose );
      this.ResumeLayout( false );
    }
    #endregion
    #endregion


    #region Constructor

    /// <summary>
    /// Constructor
    /// </summary>
    public FormPCLevelEditor( DLightServices.Server.Area PrimaryArea )
    {
      InitializeComponent();

      // These lines run after InitializeComponent, so they replace the designer's colours and
      // colour style.
      this.buttonClose.BackColor = System.Drawing.Color.DarkBlue;
      this.buttonClose.ForeColor = System.Drawing.Color.WhiteSmoke;
      this.gridChannels.BackColor = System.Drawing.Color.FromArgb( 0x9A, 0x9A, 0x9A );
      this.BackColor = System.Drawing.Color.FromArgb( 0xA5, 0xA5, 0xA5 );
      this.gridChannels.ColorStyle =
        ExGrid.GridVirtual.eColorStyle.Enhanced;
      m_RegisteredPhysicalChannels =
        new DLightServices.Server.RegisteredPhysicalChannels();
      // Builds this form's channel set using the previous form's set, then loads names and levels,
      // so PopulateChannels has data by the time the form loads.
      m_RegisteredPhysicalChannels.RefreshRegisteredChannels(
        m_PreviousRegisteredPhysicalChannels );
      m_RegisteredPhysicalChannels.RefreshChannelNames();
      m_RegisteredPhysicalChannels.RefreshChannelLevels();
      m_PrimaryArea = PrimaryArea;
    }

    #endregion


    #region Private Methods

    private void PopulateChannels()
    {
      // Removes every row except header row 0, so calling this again does not duplicate channel
      // rows.
      int rows = this.gridChannels.Rows.Count;
      if( rows > 1 )
      {
        this.gridChannels.Rows.RemoveRange( 1, rows - 1 );
      }

      for( int i = 0; i < m_RegisteredPhysicalChannels.Count; i++ )
      {
        // The level is converted to a percent once, and that value is used for both the editor and
        // the slider, so the two start equal.
        int lLevel =
          CPercentLev.ConvertLevel2Percent(
          m_RegisteredPhysicalChannels.Item( i ).Level );

        this.gridChannels.Rows.Insert( i + 1 );
        this.gridChannels[i + 1, m_ColumnIndex_ChannelName] =
          new ExGrid.Cells.Real.Cell(
          m_RegisteredPhysicalChannels.Item( i ).Name );
        // The checkbox shows the inverse of DetectorEnabled, so checked means the detector is
        // disabled, matching the "Disable Sensor(s)" header.
        this.gridChannels[i + 1, m_ColumnIndex_DisableDetector] =
          new ExGrid.Cells.Real.CheckBox(
          !m_RegisteredPhysicalChannels.Item( i ).DetectorEnabled );
        this.gridChannels[i + 1, m_ColumnIndex_LevelText] =
          new ExGrid.Cells.Real.PercentageEditor( lLevel );
        this.gridChannels[i + 1, m_ColumnIndex_LevelSlide] =
          new ExGrid.Cells.Real.Slider( lLevel );

        // The cells are read back from the grid and cast to their concrete types so the
        // value-changed handlers can be attached.
        ExGrid.Cells.Real.CheckBox lCellCheckBox =
          (ExGrid.Cells.Real.CheckBox)this.gridChannels[i + 1, m_ColumnIndex_DisableDetector];
        ExGrid.Cells.Real.PercentageEditor lCellLevelValue =
          (ExGrid.Cells.Real.PercentageEditor)this.gridChannels[i + 1, m_ColumnIndex_LevelText];
        ExGrid.Cells.Real.Slider lCellLevelSlider =
          (ExGrid.Cells.Real.Slider)this.gridChannels[i + 1, m_ColumnIndex_LevelSlide];

        lCellCheckBox.EventValueChanged +=
          new ExGrid.Cells.DelegateValueChanged(
            this.DetectorDisabledChangedFunc );
        lCellLevelValue.EventValueChanged +=
          new ExGrid.Cells.DelegateValueChanged(
            this.LevelChangedFunc );
        lCellLevelSlider.EventValueChanged +=
          new ExGrid.Cells.DelegateValueChanged(
            this.SliderChangedFunc );
      }

      // Fits the columns to their content. The slider column is then resized below to take up the
      // remaining client width.
      this.gridChannels.AutoSizeColumn( m_ColumnIndex_ChannelName, 10 );
      this.gridChannels.AutoSizeColumn( m_ColumnIndex_DisableDetector, 10 );
      this.gridChannels.AutoSizeColumn( m_ColumnIndex_LevelText, 10 );
      this.gridChannels.AutoSizeColumn( m_ColumnIndex_LevelSlide, 10 );

      // Sums the row heights to find out whether the rows overflow the client height, in which
      // case a vertical scrollbar takes width.
      int lGridCurTotalHeight = 0;
      for( int i = 0; i < this.gridChannels.RowsCount; i++ )
      {
        lGridCurTotalHeight += this.gridChannels.Rows[i].Height;
      }

      if( this.gridChannels.ClientSize.Height < lGridCurTotalHeight )
      {
        // The scrollbar width is subtracted so the slider column does not run under the scrollbar.
        // Example: client width 540 and other columns 150, 80 and 70 give a slider width of 240,
        // or 223 with a 17-pixel scrollbar.
        int lSystemWidth = WinAPI.GetSystemMetrics( WinAPI.SM_CXVSCROLL );
        this.gridChannels.Columns[m_ColumnIndex_LevelSlide].Width =
          this.gridChannels.ClientSize.Width -
          this.gridChannels.Columns[m_ColumnIndex_ChannelName].Width -
          this.gridChannels.Columns[m_ColumnIndex_DisableDetector].Width -
          this.gridChannels.Columns[m_ColumnIndex_LevelText].Width -
          lSystemWidth;
      }
      else
      {
        this.gridChannels.Columns[m_ColumnIndex_LevelSlide].Width =
          this.gridChannels.ClientSize.Width -
          this.gridChannels.Columns[m_ColumnIndex_ChannelName].Width -
          this.gridChannels.Columns[m_ColumnIndex_DisableDetector].Width -
          this.gridChannels.Columns[m_ColumnIndex_LevelText].Width;
      }
    }

    private void DetectorDisabledChangedFunc(
      ExGrid.Position pPosition, object pValue )
    {
      // pValue is the new checked state, where true means the user asked to disable the detector.
      bool lCheck = (bool)pValue;
      System.Collections.ArrayList lArrayList;

      // Grid row minus one gives the channel index, because the header sits in row 0.
      // EnableDetector fills lArrayList with the indices of other channels whose checkboxes must
      // show the same state.
      m_RegisteredPhysicalChannels.EnableDetector(
        pPosition.Row - 1, !lCheck, out lArrayList );

      if( lArrayList != null )
      {
        for( int i = 0; i < lArrayList.Count; i++ )
        {
          // Each entry is a channel index, which maps back to grid row j + 1.
          int j = (int)lArrayList[i];
          ExGrid.Cells.Real.CheckBox lCellDetector =
            (ExGrid.Cells.Real.CheckBox)this.gridChannels[j + 1, m_ColumnIndex_DisableDetector];
          lCellDetector.Checked = lCheck;
        }
      }
    }

    private void LevelChangedFunc(
      ExGrid.Position pPosition, object pValue )
    {
      // A value typed into the percentage editor is copied into the slider in the same row.
      ExGrid.Cells.Real.Slider lSlider =
        (ExGrid.Cells.Real.Slider)(this.gridChannels[pPosition.Row, m_ColumnIndex_LevelSlide]);
      ExGrid.Position TargetPosition =
        new ExGrid.Position( pPosition.Row, m_ColumnIndex_LevelSlide );
      this.LevelChanged( lSlider, pValue, TargetPosition );
    }


    private void SliderChangedFunc(
      ExGrid.Position pPosition, object pValue )
    {
      // A slider move is copied into the percentage editor in the same row.
      ExGrid.Cells.Real.PercentageEditor lEditor =
        (ExGrid.Cells.Real.PercentageEditor)(this.gridChannels[pPosition.Row, m_ColumnIndex_LevelText]);
      ExGrid.Position TargetPosition =
        new ExGrid.Position( pPosition.Row, m_ColumnIndex_LevelText );
      this.LevelChanged( lEditor, pValue, TargetPosition );
    }
    
    /// <summary>
    /// Used by both level handlers. pCell and pPosition identify the other level cell in the row,
    /// not the one the user changed.
    /// </summary>
    private void LevelChanged( ExGrid.Cells.Real.Cell pCell,
      object pValue, ExGrid.Position pPosition )
    {
      int lCellLevel;
      lCellLevel = (int)( pCell.GetValue( pPosition ) );
      // The comparison means a copied value that reaches a cell already showing it stops here, so
      // the two cells do not keep updating each other.
      if( lCellLevel != (int)pValue )
      {
        pCell.SetValue( pPosition, (int)pValue );
        // The channel is written only when the converted level differs from the stored one, so an
        // unchanged level is not sent again.
        if( m_RegisteredPhysicalChannels.Item(
          pPosition.Row - 1).Level !=
          CPercentLev.ConvertPercent2Level( (int)pValue ) )
        {
          m_RegisteredPhysicalChannels.SetChannelLevel(
            pPosition.Row - 1, CPercentLev.ConvertPercent2Level(
            (int)pValue ) );
        }
      }
    }
    
    private void EnablePEChanged(object sender, EventArgs e)
    {
    }

    private void EnableMotionChanged(object sender, EventArgs e )
    {
    }
    
    #endregion


    #region Private Event Hanlders

    private void OnFormLoad(object sender, EventArgs e)
    {
      this.gridChannels.BorderStyle =
        System.Windows.Forms.BorderStyle.FixedSingle;
      // The column count must be set and header row 0 inserted before PopulateChannels runs,
      // because it keeps row 0 and fills rows from 1 onward.
      this.gridChannels.ColumnsCount = m_ColumnCount;
      this.gridChannels.Rows.Insert( 0 );

      this.gridChannels[0, m_ColumnIndex_ChannelName] =
        new ExGrid.Cells.Real.ColumnHeader( "Name" );
      this.gridChannels[0, m_ColumnIndex_DisableDetector] =
        new ExGrid.Cells.Real.ColumnHeader( "Disable Sensor(s)" );
      this.gridChannels[0, m_ColumnIndex_LevelText] =
        new ExGrid.Cells.Real.ColumnHeader( "Levels(%)" );
      this.gridChannels[0, m_ColumnIndex_LevelSlide] =
        new ExGrid.Cells.Real.ColumnHeader( "Level" );

      PopulateChannels();
    }

    private void OnFormClose(object sender, 
      System.Windows.Forms.FormClosedEventArgs e )
    {
      // Keeps this form's channel set so the next form's constructor can pass it to
      // RefreshRegisteredChannels.
      m_PreviousRegisteredPhysicalChannels = m_RegisteredPhysicalChannels;
    }

    private void buttonClose_Click(object sender, EventArgs e)
    {
      // Close raises FormClosed, which runs OnFormClose and saves the channel set.
      this.Close();
    }

    #endregion

  }
}
