// Stand-in for the host's plug-in API (Paint.NET), which does not run here: the render arguments,
// whose Graphics draws on the surface's own pixels.
using System;
using System.Drawing;

namespace PaintDotNet.Rendering
{
    public class RenderArgs : IDisposable
    {
        private Graphics graphics;

        public RenderArgs(Surface surface)
        {
            Surface = surface;
        }

        public Surface Surface { get; private set; }

        public Graphics Graphics
        {
            get
            {
                if (this.graphics == null)
                {
                    this.graphics = Graphics.FromImage(Surface.CreateAliasedBitmap());
                }
                return this.graphics;
            }
        }

        public void Dispose()
        {
            if (this.graphics != null)
            {
                this.graphics.Dispose();
            }
        }
    }
}
