// Stand-in Eto platform (no Eto platform is served for Linux here): bitmaps and fonts keep what they were made from; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Drawing;
using Eto.Mac.Forms;

namespace Eto.Mac.Drawing
{
    /// <summary>
    /// Remembers the file it was made from (a missing file is not an error) or its size.
    /// Pixel access is not supported.
    /// </summary>
    public class BitmapHandler : WidgetHandler, Bitmap.IHandler
    {
        public string FileName { get; private set; }

        public Size Size { get; private set; }

        /// <summary>
        /// Only the name is kept, so Size stays 0×0. The real Mac handler loads the image from the
        /// file.
        /// </summary>
        public void Create(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        /// The stream is ignored and Size stays 0×0. The real handler decodes an image from the
        /// stream.
        /// </summary>
        public void Create(Stream stream)
        {
        }

        public void Create(int width, int height, PixelFormat pixelFormat)
        {
            Size = new Size(width, height);
        }

        public void Create(int width, int height, Graphics graphics)
        {
            Size = new Size(width, height);
        }

        public void Create(Image image, int width, int height, ImageInterpolation interpolation)
        {
            Size = new Size(width, height);
        }

        public void Save(Stream stream, ImageFormat format)
        {
            throw new NotSupportedException("The stand-in bitmap has no pixels.");
        }

        public void Save(string fileName, ImageFormat format)
        {
            throw new NotSupportedException("The stand-in bitmap has no pixels.");
        }

        public Bitmap Clone(Rectangle? rectangle)
        {
            throw new NotSupportedException("The stand-in bitmap has no pixels.");
        }

        public Color GetPixel(int x, int y)
        {
            throw new NotSupportedException("The stand-in bitmap has no pixels.");
        }

        public BitmapData Lock()
        {
            throw new NotSupportedException("The stand-in bitmap has no pixels.");
        }

        public void Unlock(BitmapData bitmapData)
        {
        }
    }

    /// <summary>
    /// Keeps family, size, style and decoration. Metrics are rough multiples of the size.
    /// </summary>
    public class FontHandler : WidgetHandler, Font.IHandler
    {
        public float Size { get; private set; }

        public FontStyle FontStyle { get; private set; }

        public FontDecoration FontDecoration { get; private set; }

        public FontFamily Family { get; private set; }

        public string FamilyName
        {
            get { return Family?.Name; }
        }

        public FontTypeface Typeface
        {
            get { return null; }
        }

        public float XHeight
        {
            get { return Size * 0.5f; }
        }

        public float Ascent
        {
            get { return Size * 0.8f; }
        }

        public float Descent
        {
            get { return Size * 0.2f; }
        }

        public float LineHeight
        {
            get { return Size * 1.2f; }
        }

        public float Leading
        {
            get { return Size * 0.2f; }
        }

        public float Baseline
        {
            get { return Ascent; }
        }

        public float UnderlinePosition
        {
            get { return Size * 0.1f; }
        }

        public float UnderlineThickness
        {
            get { return 1f; }
        }

        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
        {
            Family = family;
            Size = size;
            FontStyle = style;
            FontDecoration = decoration;
        }

        public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
        {
            Family = new FontFamily(FontFamilies.SansFamilyName);
            Size = size ?? 13f;
            FontDecoration = decoration;
        }

        public void Create(FontTypeface typeface, float size, FontDecoration decoration)
        {
            Family = typeface.Family;
            Size = size;
            FontStyle = typeface.FontStyle;
            FontDecoration = decoration;
        }

        public SizeF MeasureString(string text)
        {
            // The width is a flat 0.6 × size per character; for example, 10 characters at size 12
            // give 72. The real handler measures the glyphs.
            return new SizeF((text ?? "").Length * Size * 0.6f, LineHeight);
        }
    }

    public class FontFamilyHandler : WidgetHandler, FontFamily.IHandler
    {
        public string Name { get; private set; }

        public string LocalizedName
        {
            get { return Name; }
        }

        public IEnumerable<FontTypeface> Typefaces
        {
            // The list is always empty here, while the real handler lists the family's typefaces.
            get { return new FontTypeface[0]; }
        }

        public void Create(string familyName)
        {
            Name = familyName;
        }

        public void CreateFromFiles(IEnumerable<string> fileNames)
        {
            throw new NotSupportedException("The stand-in has no font files.");
        }

        public void CreateFromStreams(IEnumerable<Stream> streams)
        {
            throw new NotSupportedException("The stand-in has no font files.");
        }
    }
}
