// Stand-in for the host's plug-in API (Paint.NET), which does not run here: the pixel, region and
// plug-in information types that the effect uses, written from its callers.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PaintDotNet
{
    /// <summary>
    /// One pixel, in the byte order of a 32-bit ARGB bitmap in memory.
    /// </summary>
    public struct ColorBgra
    {
        public byte B;
        public byte G;
        public byte R;
        public byte A;

        public static implicit operator ColorBgra(Color color)
        {
            ColorBgra result;
            result.B = color.B;
            result.G = color.G;
            result.R = color.R;
            result.A = color.A;
            return result;
        }

        public static implicit operator Color(ColorBgra color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }

    /// <summary>
    /// The pixels of an image, kept in a 32-bit ARGB bitmap so that GDI+ can draw on them.
    /// </summary>
    public sealed class Surface : IDisposable
    {
        private readonly Bitmap bitmap;

        public Surface(int width, int height)
        {
            this.bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        }

        public Rectangle Bounds
        {
            get { return new Rectangle(0, 0, this.bitmap.Width, this.bitmap.Height); }
        }

        public ColorBgra this[int x, int y]
        {
            get { return this.bitmap.GetPixel(x, y); }
            set { this.bitmap.SetPixel(x, y, value); }
        }

        /// <summary>
        /// Copies every pixel of a surface of the same size, replacing what this one held.
        /// </summary>
        public void CopySurface(Surface source)
        {
            using (Graphics graphics = Graphics.FromImage(this.bitmap))
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.DrawImage(source.bitmap, Bounds);
            }
        }

        /// <summary>
        /// The bitmap that holds this surface's pixels: drawing on it draws on the surface.
        /// </summary>
        public Bitmap CreateAliasedBitmap()
        {
            return this.bitmap;
        }

        public void Dispose()
        {
            this.bitmap.Dispose();
        }
    }

    /// <summary>
    /// A region of the image; the stand-in's selections are rectangles.
    /// </summary>
    public sealed class PdnRegion
    {
        private readonly Rectangle bounds;

        public PdnRegion(Rectangle bounds)
        {
            this.bounds = bounds;
        }

        public Rectangle GetBoundsInt()
        {
            return this.bounds;
        }
    }

    /// <summary>
    /// What the host shows of a plug-in's maker.
    /// </summary>
    public interface IPluginSupportInfo
    {
        string DisplayName { get; }
        string Author { get; }
        string Copyright { get; }
        Version Version { get; }
    }

    /// <summary>
    /// Names the class that gives an effect's support information.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute(Type pluginSupportInfoType)
        {
            PluginSupportInfoType = pluginSupportInfoType;
        }

        public Type PluginSupportInfoType { get; private set; }

        public string DisplayName { get; set; }
    }

    public static class ServiceProviderExtensions
    {
        public static T GetService<T>(this IServiceProvider services)
        {
            return (T)services.GetService(typeof(T));
        }
    }
}
