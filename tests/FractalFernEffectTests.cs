/*
 * Each test drives FractalFernEffectPlugin the way Program does: it builds the property
 * collection, edits settings through props, registers the palette service, sets the selection, may
 * raise cancel, and then renders a white source with a marker square into a new surface. Changed
 * rebuilds that same source and lists every pixel that differs from it, so each check concerns
 * only what the effect drew. Checks that depend on language run inside InLanguage, which swaps the
 * static CICC field and puts it back afterwards. Drawing checks use counts, bounds and colour
 * proportions rather than exact pixels.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;

using FractalFernEffect;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using Xunit;

namespace FractalFernEffect.Tests
{
    /// <summary>
    /// Drives the plug-in as the host does. The fern is random, so the checks hold for every run.
    /// </summary>
    public class FractalFernEffectTests
    {
        /// <summary>
        /// 120 by 120 gives 14400 pixels, so the drawing test's threshold of Size * Size / 10 is
        /// 1440.
        /// </summary>
        private const int Size = 120;
        /// <summary>
        /// The marker is fully opaque and has red 200 and green 0. It therefore never counts among
        /// pixels with more green than red.
        /// </summary>
        private static readonly Color Marker = Color.FromArgb(255, 200, 0, 200);

        /// <summary>
        /// The plug-in reads the UI language's English name once; this sets it as the host would.
        /// </summary>
        private static void InLanguage(string culture, Action check)
        {
            // The old value is restored in finally even when the check fails, so later tests see
            // the language they started with.
            string saved = FractalFernEffectPlugin.CICC;
            FractalFernEffectPlugin.CICC = new CultureInfo(culture).EnglishName;
            try
            {
                check();
            }
            finally
            {
                FractalFernEffectPlugin.CICC = saved;
            }
        }

        /// <summary>
        /// A white source with a marker in its top-left corner, which the fern never reaches.
        /// </summary>
        private static Surface Source()
        {
            // Each call builds a new, identical surface. Changed relies on this to compare against
            // the source that Render consumed.
            Surface source = new Surface(Size, Size);
            using (RenderArgs args = new RenderArgs(source))
            {
                args.Graphics.Clear(Color.White);
                args.Graphics.FillRectangle(new SolidBrush(Marker), 0, 0, 5, 5);
            }
            return source;
        }

        /// <summary>
        /// default(Rectangle) is empty, which means the whole image. A null palette becomes an
        /// empty list. The cancel flag is raised before Render starts, so the effect sees it from
        /// its first check.
        /// </summary>
        private static Surface Render(Action<PropertyCollection> configure, Rectangle selection = default(Rectangle),
            ColorBgra[] palette = null, bool cancel = false)
        {
            FractalFernEffectPlugin effect = new FractalFernEffectPlugin();
            PropertyCollection props = effect.CreatePropertyCollection();
            configure(props);
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IPalettesService), new PalettesService(palette ?? new ColorBgra[0]));
            effect.Services = services;
            effect.EnvironmentParameters = new EffectEnvironmentParameters(selection);
            if (cancel)
            {
                effect.SignalCancelRequest();
            }
            Surface dst = new Surface(Size, Size);
            // A new token is made each time, so OnSetRenderInfo always runs before OnRender.
            effect.Render(new PropertyBasedEffectConfigToken(props), new RenderArgs(dst), new RenderArgs(Source()));
            return dst;
        }

        /// <summary>
        /// The pixels that differ from the source.
        /// </summary>
        private static List<Point> Changed(Surface dst)
        {
            Surface source = Source();
            List<Point> changed = new List<Point>();
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // The comparison goes through Color.ToArgb, so a change in alpha alone also
                    // counts.
                    if (((Color)dst[x, y]).ToArgb() != ((Color)source[x, y]).ToArgb())
                    {
                        changed.Add(new Point(x, y));
                    }
                }
            }
            return changed;
        }

        [Fact]
        public void MenuEntryGivesNameIconSubmenuFlagsAndSupportInfoInEachLanguage()
        {
            FractalFernEffectPlugin effect = new FractalFernEffectPlugin();
            Assert.Equal("Fractal fern leaf", effect.Name);
            Assert.Equal("Render", effect.SubMenuName);
            Assert.Equal(new Size(16, 16), effect.Image.Size);
            Assert.Equal(EffectFlags.Configurable, effect.EffectFlags);

            Type infoType = typeof(FractalFernEffectPlugin).GetCustomAttribute<PluginSupportInfoAttribute>().PluginSupportInfoType;
            IPluginSupportInfo info = (IPluginSupportInfo)Activator.CreateInstance(infoType);
            Assert.Equal("Fractal fern leaf", info.DisplayName);
            Assert.Equal("MelraRio", info.Author);
            Assert.Equal("Copyright © 2018 by MelraRio\nAll rights reserved.", info.Copyright);
            Assert.Equal(new Version(1, 0, 0, 0), info.Version);

            // Each name comes from a new instance built inside InLanguage, so it follows the
            // language set there.
            InLanguage("fr", () => Assert.Equal("Fractale feuille de fougère", new FractalFernEffectPlugin().Name));
            InLanguage("ru", () => Assert.Equal("Фрактальный лист папоротника", new FractalFernEffectPlugin().Name));
        }

        [Fact]
        public void DialogOffersSixteenSettingsWithLabelsHelpAndRangesThatRefuseOtherValues()
        {
            FractalFernEffectPlugin effect = new FractalFernEffectPlugin();
            PropertyCollection props = effect.CreatePropertyCollection();
            // The names come in the order of the PropertyNames enum, which is also the order in
            // which the collection enumerates them.
            Assert.Equal(Enum.GetNames(typeof(FractalFernEffectPlugin.PropertyNames)), props.Select(p => p.Name));
            Int32Property cycles = (Int32Property)props[FractalFernEffectPlugin.PropertyNames.ACycles];
            Assert.Equal(new[] { 50000, 0, 1000000 }, new[] { cycles.Value, cycles.MinValue, cycles.MaxValue });
            DoubleProperty height = (DoubleProperty)props[FractalFernEffectPlugin.PropertyNames.AHeight];
            Assert.Equal(new[] { 40.0, -20, 50 }, new[] { height.Value, height.MinValue, height.MaxValue });
            Assert.False(((BooleanProperty)props[FractalFernEffectPlugin.PropertyNames.APalette]).Value);

            // Values just past each bound are refused: 1000001 is above the cycles maximum and
            // -20.5 is below the height minimum of -20.
            Assert.Throws<ArgumentOutOfRangeException>(() => cycles.Value = 1000001);
            Assert.Throws<ArgumentOutOfRangeException>(() => height.Value = -20.5);

            ControlInfo configUI = effect.CreateConfigUI(props);
            Assert.Equal("Curvature", configUI.GetPropertyControlValue("ACurve", ControlInfoPropertyNames.DisplayName));
            Assert.Equal("Square dot", configUI.GetPropertyControlValue("ASquare", ControlInfoPropertyNames.Description));
            // ALeft's slider steps by 0.5, and ADispertion shows one decimal place.
            Assert.Equal(0.5, configUI.GetPropertyControlValue("ALeft", ControlInfoPropertyNames.SliderSmallChange));
            Assert.Equal(1, configUI.GetPropertyControlValue("ADispertion", ControlInfoPropertyNames.DecimalPlaces));
            // The same props give French and Russian labels when CreateConfigUI runs again inside
            // InLanguage. The labels are therefore fixed when the config UI is built, not when the
            // properties are.
            InLanguage("fr", () => Assert.Equal("Courbure",
                effect.CreateConfigUI(props).GetPropertyControlValue("ACurve", ControlInfoPropertyNames.DisplayName)));
            InLanguage("ru", () => Assert.Equal("Кривизна",
                effect.CreateConfigUI(props).GetPropertyControlValue("ACurve", ControlInfoPropertyNames.DisplayName)));

            PropertyCollection window = effect.CreateWindowProperties();
            Assert.Equal("Fractal fern leaf", window[ControlInfoPropertyNames.WindowTitle].Value);
            Assert.Equal(WindowHelpContentType.PlainText, window[ControlInfoPropertyNames.WindowHelpContentType].Value);
            Assert.Equal("Fractal fern leaf V1.0.0.0\n\nDraw leaves of fern using fractal formula.\n\n"
                + "Copyright © 2018 by MelraRio\nAll rights reserved.", window[ControlInfoPropertyNames.WindowHelpContent].Value);
        }

        [Fact]
        public void RenderDrawsGreenFernOverCopyOfSourceAndZeroCyclesLeavesPlainCopy()
        {
            Surface fern = Render(props => { });
            List<Point> changed = Changed(fern);
            // With default settings more than 1440 of the 14400 pixels must change. More than half
            // of the changed pixels must have more green than red.
            Assert.True(changed.Count > Size * Size / 10, changed.Count + " pixels drawn");
            Assert.True(changed.Count(p => fern[p.X, p.Y].G > fern[p.X, p.Y].R) > changed.Count / 2);
            // The marker pixel at (2,2) still matches the source, so dst outside the fern is a
            // copy of the source rather than left blank.
            Assert.Equal(Marker.ToArgb(), ((Color)fern[2, 2]).ToArgb());

            // With ACycles 0 nothing is drawn, and dst matches the source exactly.
            Assert.Empty(Changed(Render(props => props["ACycles"].Value = 0)));
        }

        [Fact]
        public void RenderKeepsFernInsideSelectionAwayFromTopLeft()
        {
            // The selection is the bottom-right quarter: 60 by 60 at (60,60).
            Rectangle selection = new Rectangle(Size / 2, Size / 2, Size / 2, Size / 2);
            List<Point> changed = Changed(Render(props => { }, selection));
            Assert.True(changed.Count > 100, changed.Count + " pixels drawn");
            // Inflating by 3 on each side gives 66 by 66 at (57,57), which leaves room for dots
            // that reach a little past the selection's edge.
            Rectangle margin = Rectangle.Inflate(selection, 3, 3);
            Assert.All(changed, p => Assert.True(margin.Contains(p), p + " is outside the selection"));
        }

        [Fact]
        public void RenderSwitchMirrorsLeafletsWithoutEnlargingThem()
        {
            // drawn counts the changed pixels for one ASwitch value, with ALeft and ARight at 1.0
            // and ASize 1.
            Func<bool, int> drawn = switched => Changed(Render(props =>
            {
                props["ALeft"].Value = 1.0;
                props["ARight"].Value = 1.0;
                props["ASize"].Value = 1;
                props["ASwitch"].Value = switched;
            })).Count;
            int plain = drawn(false);
            // The mirrored fern must cover between 0.8 and 1.25 times as many pixels as the plain
            // one. For 2000 plain pixels that allows 1600 to 2500.
            Assert.InRange(drawn(true), plain * 0.8, plain * 1.25);
        }

        [Fact]
        public void PaletteModeDrawsWithThePaletteColours()
        {
            Surface fern = Render(props => props["APalette"].Value = true, palette: new ColorBgra[] { Color.Red, Color.Blue });
            List<int> drawn = Changed(fern).Select(p => ((Color)fern[p.X, p.Y]).ToArgb()).ToList();
            // Both palette colours must appear among the drawn pixels.
            Assert.Contains(Color.Red.ToArgb(), drawn);
            Assert.Contains(Color.Blue.ToArgb(), drawn);

            // With ALength -1 the stem map never fires, so every dot is a leaf and its fill and
            // outline must take palette colours rather than the default greens.
            Surface leaves = Render(props =>
            {
                props["APalette"].Value = true;
                props["ALength"].Value = -1.0;
            }, palette: new ColorBgra[] { Color.Red, Color.Blue });
            // No changed pixel may have green above both red and blue.
            Assert.DoesNotContain(Changed(leaves), p => leaves[p.X, p.Y].G > leaves[p.X, p.Y].R && leaves[p.X, p.Y].G > leaves[p.X, p.Y].B);
        }

        [Fact]
        public void CancelStopsTheDrawing()
        {
            // An empty list means dst equals the source. When cancelled before drawing, the effect
            // still leaves the copy of the source in dst but draws no dot.
            Assert.Empty(Changed(Render(props => { }, cancel: true)));
        }
    }
}
