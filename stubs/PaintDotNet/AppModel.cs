// Stand-in for the host's plug-in API (Paint.NET), which does not run here: the palette service,
// which gives the current palette padded with opaque white to the host's 96 entries.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace PaintDotNet.AppModel
{
    public interface IPalettesService
    {
        IReadOnlyList<ColorBgra> CurrentPalette { get; }
    }

    public class PalettesService : IPalettesService
    {
        public const int PaletteColorCount = 96;

        private readonly List<ColorBgra> currentPalette;

        public PalettesService(IEnumerable<ColorBgra> colors)
        {
            this.currentPalette = colors.ToList();
            while (this.currentPalette.Count < PaletteColorCount)
            {
                this.currentPalette.Add(Color.White);
            }
        }

        public IReadOnlyList<ColorBgra> CurrentPalette
        {
            get { return this.currentPalette; }
        }
    }
}
