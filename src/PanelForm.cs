/*
 * A borderless, topmost panel window that stays off the taskbar and re-raises its two button
 * clicks as the ExitClicked and SettingsClicked events. It is created with the layered extended
 * style, so SetBitmap can supply its whole appearance from a 32-bit ARGB bitmap with per-pixel
 * alpha through UpdateLayeredWindow. Hit-tests are answered as caption, so the panel can be
 * dragged by its surface.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace AlphaTrayPan
{
	public class PanelForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button SettingsButton;
		private System.Windows.Forms.Button ExitButton;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		public event Exit ExitClicked;
		public event Settings SettingsClicked;

		protected override void WndProc(ref Message m)
		{
			const int WM_NCHITTEST = 0x84;
			const int HTCAPTION = 2;

			switch (m.Msg)
			{
				case WM_NCHITTEST:
					// Reporting every hit-test on the form as the caption lets the user drag the
					// window from anywhere on it; the buttons are child windows and receive their
					// own messages.
					m.Result = (IntPtr)HTCAPTION;
					break;
				default:
					base.WndProc(ref m);
					break;
			}
		}

		public PanelForm()
		{
			InitializeComponent();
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

		protected override CreateParams CreateParams
		{
			get
			{
				const int WS_EX_LAYERED = 0x00080000;
				CreateParams cp = base.CreateParams;
				// The layered style is what lets UpdateLayeredWindow in SetBitmap replace the
				// window's painted content.
				cp.ExStyle |= WS_EX_LAYERED;
				return cp;
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PanelForm));
			this.SettingsButton = new System.Windows.Forms.Button();
			this.ExitButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// SettingsButton
			// 
			this.SettingsButton.Cursor = System.Windows.Forms.Cursors.Hand;
			this.SettingsButton.Location = new System.Drawing.Point(8, 16);
			this.SettingsButton.Name = "SettingsButton";
			this.SettingsButton.Size = new System.Drawing.Size(32, 16);
			this.SettingsButton.TabIndex = 0;
			this.SettingsButton.Click += new EventHandler(this.SettingsButton_Click);
			// 
			// ExitButton
			// 
			this.ExitButton.Cursor = System.Windows.Forms.Cursors.Hand;
			this.ExitButton.Location = new System.Drawing.Point(64, 16);
			this.ExitButton.Name = "ExitButton";
			this.ExitButton.Size = new System.Drawing.Size(24, 16);
			this.ExitButton.TabIndex = 1;
			this.ExitButton.Click += new EventHandler(this.ExitButton_Click);
			// 
			// PanelForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.ClientSize = new System.Drawing.Size(96, 664);
			this.ControlBox = false;
			this.Controls.Add(this.ExitButton);
			this.Controls.Add(this.SettingsButton);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PanelForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Fenlemex TrayPan Lighting Controls";
			this.TopMost = true;
			this.Load += new System.EventHandler(this.PanelForm_Load);
			this.ResumeLayout(false);

		}
		#endregion

		public void SetBitmap(Bitmap bitmap, byte opacity)
		{
			const byte AC_SRC_OVER = 0;
			const byte AC_SRC_ALPHA = 1;
			const int ULW_ALPHA = 2;

			// Per-pixel alpha blending needs the alpha channel, so other formats are rejected
			// before any GDI handle is taken.
			if (bitmap.PixelFormat != System.Drawing.Imaging.PixelFormat.Format32bppArgb)
				throw new ApplicationException("The bitmap must be 32ppp with alpha-channel.");

			IntPtr screenDc = Win32.GetDC(IntPtr.Zero);
			IntPtr memDc = Win32.CreateCompatibleDC(screenDc);
			IntPtr hBitmap = IntPtr.Zero;
			IntPtr hOldBitmap = IntPtr.Zero;

			try
			{
				hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
				hOldBitmap = Win32.SelectObject(memDc, hBitmap);

				Win32.Size newSize = new Win32.Size(bitmap.Width, bitmap.Height);
				Win32.Point sourceLocation = new Win32.Point(0, 0);
				Win32.Point newLocation = new Win32.Point(this.Left, this.Top);
				Win32.BLENDFUNCTION blend = new Win32.BLENDFUNCTION();
				blend.BlendOp = AC_SRC_OVER;
				blend.BlendFlags = 0;
				// Applied on top of each pixel's own alpha: 255 keeps the bitmap's alpha as it is,
				// and 128 makes every pixel about half as opaque.
				blend.SourceConstantAlpha = opacity;
				blend.AlphaFormat = AC_SRC_ALPHA;

				Win32.UpdateLayeredWindow(Handle, screenDc, ref newLocation, ref newSize, memDc, ref sourceLocation, 0, ref blend, ULW_ALPHA);
			}
			finally
			{
				Win32.ReleaseDC(IntPtr.Zero, screenDc);
				if (hBitmap != IntPtr.Zero)
				{
					// The original bitmap is put back into the memory DC before the created bitmap
					// is deleted, because GDI does not delete an object that is still selected
					// into a DC.
					Win32.SelectObject(memDc, hOldBitmap);
					Win32.DeleteObject(hBitmap);
				}
				Win32.DeleteDC(memDc);
			}
		}

		private void SettingsButton_Click(object sender, EventArgs e)
		{
			SettingsClicked(sender, e);
		}

		private void ExitButton_Click(object sender, EventArgs e)
		{
			ExitClicked(sender, e);
		}

		private void PanelForm_Load(object sender, EventArgs e)
		{
		}
	}
}
