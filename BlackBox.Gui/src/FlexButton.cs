/*
 * A button whose four corners are rounded with their own radii, so SBRPenTrayPanel can draw the
 * pen tray's ovals and half-ovals. The radii clip the button's region and the region is rebuilt
 * whenever a radius or the size changes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BlackBox.Gui
{
	public class FlexButton : Button
	{
		/// <summary>
		/// Corner radii in pixels; 0 leaves a corner square.
		/// </summary>
		public struct Corners
		{
			public uint TopLeft;
			public uint TopRight;
			public uint BottomLeft;
			public uint BottomRight;
		}

		private Corners corners;

		public Corners ButtonCorners { get { return corners; } set { corners = value; UpdateRegion(); } }

		/// <summary>
		/// Sets all four radii at once.
		/// </summary>
		public uint CornersDefault { set { corners.TopLeft = corners.TopRight = corners.BottomLeft = corners.BottomRight = value; UpdateRegion(); } }
		public uint TopLeftCorner { set { corners.TopLeft = value; UpdateRegion(); } }
		public uint TopRightCorner { set { corners.TopRight = value; UpdateRegion(); } }
		public uint BottomLeftCorner { set { corners.BottomLeft = value; UpdateRegion(); } }
		public uint BottomRightCorner { set { corners.BottomRight = value; UpdateRegion(); } }

		protected override void OnSizeChanged(System.EventArgs e)
		{
			base.OnSizeChanged(e);
			UpdateRegion();
		}

		private void UpdateRegion()
		{
			if (Width <= 0 || Height <= 0)
			{
				return;
			}
			using (GraphicsPath path = new GraphicsPath())
			{
				AddCorner(path, corners.TopLeft, 0, 0, 180);
				AddCorner(path, corners.TopRight, Width, 0, 270);
				AddCorner(path, corners.BottomRight, Width, Height, 0);
				AddCorner(path, corners.BottomLeft, 0, Height, 90);
				path.CloseFigure();
				Region = new Region(path);
			}
		}

		/// <summary>
		/// Adds the arc of one corner at (x, y), or the corner point itself when the radius is 0. A
		/// radius is limited to half the shorter side.
		/// </summary>
		private void AddCorner(GraphicsPath path, uint radius, int x, int y, float startAngle)
		{
			int r = (int)System.Math.Min(radius, (uint)System.Math.Min(Width, Height) / 2);
			if (r == 0)
			{
				path.AddLine(x, y, x, y);
				return;
			}
			int left = x == 0 ? 0 : x - 2 * r;
			int top = y == 0 ? 0 : y - 2 * r;
			path.AddArc(left, top, 2 * r, 2 * r, startAngle, 90);
		}
	}
}
