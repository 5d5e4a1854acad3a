// Stand-in for macOS CoreGraphics (no macOS here): the geometry structs and CGColor this project uses.
using System.Globalization;
using System.Runtime.InteropServices;

namespace CoreGraphics
{
    public struct CGPoint
    {
        public CGPoint(NFloat x, NFloat y)
        {
            X = x;
            Y = y;
        }

        public NFloat X { get; set; }
        public NFloat Y { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{{X={0}, Y={1}}}", X, Y);
        }
    }

    public struct CGSize
    {
        public CGSize(NFloat width, NFloat height)
        {
            Width = width;
            Height = height;
        }

        public NFloat Width { get; set; }
        public NFloat Height { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{{Width={0}, Height={1}}}", Width, Height);
        }
    }

    public struct CGRect
    {
        public static readonly CGRect Empty = new CGRect(0, 0, 0, 0);

        public CGRect(NFloat x, NFloat y, NFloat width, NFloat height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public CGRect(double x, double y, double width, double height) : this((NFloat)x, (NFloat)y, (NFloat)width, (NFloat)height)
        {
        }

        public NFloat X { get; set; }
        public NFloat Y { get; set; }
        public NFloat Width { get; set; }
        public NFloat Height { get; set; }

        public CGSize Size
        {
            get { return new CGSize(Width, Height); }
        }

        public bool Contains(CGPoint point)
        {
            // A negative width or height makes this test fail for every point here, whereas
            // CoreGraphics normalizes the rectangle before testing the point.
            return point.X >= X && point.X < X + Width && point.Y >= Y && point.Y < Y + Height;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{{X={0}, Y={1}, Width={2}, Height={3}}}", X, Y, Width, Height);
        }
    }

    public class CGColor
    {
        public CGColor(NFloat red, NFloat green, NFloat blue, NFloat alpha)
        {
            Components = new NFloat[] { red, green, blue, alpha };
        }

        public NFloat[] Components { get; private set; }
    }
}
