/*
 * Shows one image centered on a small rounded, gradient-filled borderless window that highlights
 * while the pointer is over it. Callers pass screen positions to SetMousePosition to drive the
 * highlight, and place the window with ShowNoActivate, which shows it without taking focus.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ValleTia.StudioAppFramework
{
	internal class DockButton : System.Windows.Forms.Form
	{
		public DockButton(Image img)
		{
			SetStyle ( ControlStyles.OptimizedDoubleBuffer, true );
			SetStyle ( ControlStyles.AllPaintingInWmPaint, true);
			SetStyle ( ControlStyles.UserPaint, true);

			_image = img;
			ShowInTaskbar = false;
			FormBorderStyle = FormBorderStyle.None;
			ShowIcon = false;
			StartPosition = FormStartPosition.Manual;
			ClientSize = new Size(Metrics.DockButtonSize,Metrics.DockButtonSize);
		}

		/// <summary>
		/// Reads false while the window is hidden, even if the last pointer position was inside it.
		/// </summary>
		public bool IsSelected 
		{
			get { return _isSelected && Visible; }
		}

		/// <summary>
		/// Takes screen coordinates, and the edge pixels count as outside. The window repaints only
		/// when the state changes.
		/// </summary>
		public void SetMousePosition ( int x, int y )
		{
			bool state = false;

			Point ptClient = PointToClient( new Point ( x, y ) );
			if ( ptClient.X > 0 && ptClient.Y > 0 && ptClient.X < Width && ptClient.Y < Height )
				state = true;

			if ( state != _isSelected )
			{
				_isSelected = state;
				Invalidate ( );
			}
		}

		public void ShowNoActivate ( Point pt )
		{
			Location = pt;

			if (!Visible)
			{
				// The first show goes through SetWindowPos with the no-activate flag, so focus
				// stays where it was. Later calls only move the window.
				Win32.SetWindowPos(Handle, new IntPtr(-1), pt.X, pt.Y, Metrics.DockButtonSize, Metrics.DockButtonSize, (int)Win32.WindowPosFlags.SWP_NOACTIVATE | (int)Win32.WindowPosFlags.SWP_SHOWWINDOW); 
				Visible = true;
			}
		}

		protected override void OnHandleCreated ( EventArgs e )
		{
			base.OnHandleCreated ( e );

			// Clips the window to a rectangle with 4 by 4 rounded corners as soon as a handle
			// exists.
			IntPtr rgn = Win32.CreateRoundRectRgn ( 0, 0, Metrics.DockButtonSize, Metrics.DockButtonSize, 4, 4 );
			Win32.SetWindowRgn ( Handle, rgn, 1 );
		}

		protected override void OnPaint ( PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Rectangle rect = ClientRectangle;
			// The outline path is 2 pixels smaller so its stroke stays inside the rounded window
			// region.
			rect.Width -= 2;
			rect.Height -= 2;

			g.FillRectangle(Brushes.Gray,ClientRectangle );
			GraphicsPath path = Draw.GetRectPath( rect );

			g.SmoothingMode = SmoothingMode.AntiAlias;

			Color[] cols = _isSelected ? 
				new Color[] { Color.LightGray, Color.Gray } : 
				new Color[] { Color.White, Color.LightGray };

			Brush brush = Draw.GetGradientBrush ( ClientRectangle, cols, new float[] { 0, 1 } );
			g.FillPath(brush, path );
			brush.Dispose();

			g.DrawPath(Pens.Gray, path );
			path.Dispose();

			// The image is drawn at its own size and centered, so a 16 pixel image on a 24 pixel
			// button lands at 4, 4.
			if ( _image != null )
				g.DrawImage ( _image, ( Width - _image.Width ) / 2, ( Height - _image.Height ) / 2 );
		}

		private bool _isSelected;
		private Image _image;
	}
}
