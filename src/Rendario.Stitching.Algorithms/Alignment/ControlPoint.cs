/*
 * ControlPoint is a mutable-free wrapper around a rectangle that describes a point area by its
 * top-left corner and size. Its single-point constructor defaults to a 1×1 area, and it carries an
 * arbitrary Tag object.
 */
using System.Drawing;

namespace Rendario.Stitching.Algorithms.Alignment
{
	public class ControlPoint
	{
		private Rectangle rect;

		public int Width
		{
			get
			{
				return rect.Width;
			}
		}

		public int Height
		{
			get
			{
				return rect.Height;
			}
		}

		public Size Size
		{
			get
			{
				return rect.Size;
			}
		}

		public Point TopLeft
		{
			get
			{
				return rect.Location;
			}
		}

		public object Tag { get; set; }

		public ControlPoint ( int xTopLeft, int yTopLeft ) : this ( xTopLeft, yTopLeft, 1, 1 )
		{

		}

		public ControlPoint ( int xTopLeft, int yTopLeft, int width, int height ) 
			: this ( new Rectangle ( xTopLeft, yTopLeft, width, height ) )
		{

		}

		public ControlPoint ( Point topLeft, Size size )
			: this ( new Rectangle ( topLeft, size ) )
		{

		}

		public ControlPoint ( Rectangle pointArea )
		{
			this.rect = pointArea;
		}

		/// <summary>
		/// Rectangle is a struct, so callers get a copy and cannot change the point through it.
		/// </summary>
		public Rectangle ToRectangle()
		{
			return rect;
		}
	}
}
