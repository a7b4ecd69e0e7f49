// The host's part for the plug-in, since Paint.NET does not run here: it loads the effect, shows its
// menu entry and dialog, applies the settings, renders over a PNG and keeps the selection.
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using FractalFernEffect;
using PaintDotNet;
using PaintDotNet.AppModel;
using PaintDotNet.Effects;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;

namespace FractalFernHost
{
    public static class Program
    {
        private const string Usage =
            "usage: IN.png OUT.png [Name=Value]... [--select X,Y,W,H] [--palette FILE] [--lang en|fr|ru]";

        /// <summary>
        /// Arguments are sorted in one pass. A token starting with "--" that has a token after it
        /// takes that token as its value in options; a token containing '=' is a setting; anything
        /// else is positional. For "in.png out.png ACycles=1000 --lang fr" this gives positional
        /// [in.png, out.png], settings [ACycles=1000] and options {--lang: fr}. A repeated option
        /// keeps its last value. A trailing "--x" with nothing after it lands in positional, so the
        /// count check below fails.
        /// </summary>
        public static int Main(string[] args)
        {
            List<string> positional = new List<string>();
            List<string> settings = new List<string>();
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--") && i + 1 < args.Length)
                {
                    // The pre-increment consumes the value, so the loop skips it even when the
                    // value itself starts with "--" or contains '='.
                    options[args[i]] = args[++i];
                }
                else
                {
                    (args[i].Contains("=") ? settings : positional).Add(args[i]);
                }
            }
            string language;
            if (!options.TryGetValue("--lang", out language))
            {
                language = "en";
            }
            // Exit code 2 with the usage line covers three cases: anything other than exactly two
            // paths, a language outside en, fr and ru, or an option name other than the three
            // known ones.
            if (positional.Count != 2 || !new[] { "en", "fr", "ru" }.Contains(language)
                || options.Keys.Except(new[] { "--lang", "--select", "--palette" }).Any())
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // The plug-in reads the UI language once, when its type is first touched.
            CultureInfo culture = new CultureInfo(language);
            // The default covers threads started later. The current thread already exists, so its
            // own UI culture has to be set on the next line.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            // Only input and file errors become exit code 1, reported with the first line of their
            // message. A setting's range check throws ArgumentOutOfRangeException, which counts as
            // an ArgumentException. An unknown setting name throws KeyNotFoundException. Any other
            // exception leaves Main unhandled.
            try
            {
                return Run(positional[0], positional[1], settings, options);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is OverflowException
                || e is KeyNotFoundException || e is IOException)
            {
                Console.Error.WriteLine("refused: " + e.Message.Split('\n')[0]);
                return 1;
            }
        }

        /// <summary>
        /// Run is never inlined into Main, so compiling Main does not bring in the plug-in types
        /// Run uses before Main has set the culture.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string inPath, string outPath, List<string> settings, Dictionary<string, string> options)
        {
            FractalFernEffectPlugin effect = new FractalFernEffectPlugin();

            // The effect class must carry PluginSupportInfoAttribute, and the type it names needs
            // a public parameterless constructor for Activator.CreateInstance.
            PluginSupportInfoAttribute support = effect.GetType().GetCustomAttribute<PluginSupportInfoAttribute>();
            IPluginSupportInfo info = (IPluginSupportInfo)Activator.CreateInstance(support.PluginSupportInfoType);
            Console.WriteLine("Menu: " + effect.SubMenuName + " > " + effect.Name);
            Console.WriteLine("Icon: " + effect.Image.Width + "x" + effect.Image.Height + ", flags: " + effect.EffectFlags);
            Console.WriteLine("Support: " + info.DisplayName + ", by " + info.Author + ", version " + info.Version);
            Console.WriteLine("  " + info.Copyright.Replace("\n", "\n  "));

            PropertyCollection props = effect.CreatePropertyCollection();
            ControlInfo configUI = effect.CreateConfigUI(props);
            Console.WriteLine("Settings:");
            foreach (Property property in props)
            {
                // A Boolean setting's label is read from its Description and every other setting's
                // from its DisplayName. For ASquare this prints "Square dot".
                ControlInfoPropertyNames label = property is BooleanProperty
                    ? ControlInfoPropertyNames.Description
                    : ControlInfoPropertyNames.DisplayName;
                // Each line shows the name, the quoted label, the default and, for integer and
                // double settings, the range text from Range, e.g. ACycles "..." default 50000
                // range 0 to 1000000.
                Console.WriteLine("  {0} \"{1}\" default {2}{3}", property.Name,
                    configUI.GetPropertyControlValue(property.Name, label), property.DefaultValue, Range(property));
            }
            // The window properties come from CreateWindowProperties, which the effect can
            // customise. The help content is printed as it is, whatever content type is reported.
            PropertyCollection window = effect.CreateWindowProperties();
            Console.WriteLine("Window title: " + window[ControlInfoPropertyNames.WindowTitle].Value);
            Console.WriteLine("Help (" + window[ControlInfoPropertyNames.WindowHelpContentType].Value + "):");
            Console.WriteLine(window[ControlInfoPropertyNames.WindowHelpContent].Value);

            // Settings are applied in command-line order, so a name given twice keeps the later
            // value. The name is everything before the first '=', so "A=b=c" sets A from "b=c".
            foreach (string setting in settings)
            {
                string name = setting.Substring(0, setting.IndexOf('='));
                string text = setting.Substring(name.Length + 1);
                Property property = props[name];
                try
                {
                    // The parser follows the setting's kind. bool.Parse accepts true or false in
                    // any letter case. Integers and doubles use the invariant culture, so the
                    // decimal separator is always '.'. Any other kind is parsed as a double. The
                    // setter refuses a value outside the range with ArgumentOutOfRangeException.
                    property.Value = property is BooleanProperty ? bool.Parse(text)
                        : property is Int32Property ? int.Parse(text, CultureInfo.InvariantCulture)
                        : (object)double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    // The setting text is put in front of the message, so the output reads, for
                    // example, "refused: ACycles=abc: ...".
                    throw new FormatException(setting + ": " + e.Message);
                }
            }

            string select, palette;
            Rectangle selection = Rectangle.Empty;
            if (options.TryGetValue("--select", out select))
            {
                // "--select 60,60,30,30" gives a 30-by-30 rectangle at (60,60). A part that is not
                // an integer throws FormatException. Fewer or more than four parts, or a zero or
                // negative size, are refused. Without --select the rectangle stays empty, and
                // EnvironmentParameters treats that as the whole image.
                int[] xywh = select.Split(',').Select(int.Parse).ToArray();
                if (xywh.Length != 4 || xywh[2] <= 0 || xywh[3] <= 0)
                {
                    throw new FormatException("--select takes X,Y,W,H with a positive width and height");
                }
                selection = new Rectangle(xywh[0], xywh[1], xywh[2], xywh[3]);
            }
            // Without --palette the value stays null, yet the palette service is still registered,
            // holding no colours.
            options.TryGetValue("--palette", out palette);
            ServiceContainer services = new ServiceContainer();
            services.AddService(typeof(IPalettesService),
                new PalettesService(palette == null ? new ColorBgra[0] : ReadPalette(palette)));
            // Render reads the selection from EnvironmentParameters, so both properties are set
            // before rendering starts.
            effect.EnvironmentParameters = new EffectEnvironmentParameters(selection);
            effect.Services = services;

            using (FileStream file = File.OpenRead(inPath))
            using (Bitmap image = new Bitmap(file))
            using (Surface src = new Surface(image.Width, image.Height))
            using (Surface dst = new Surface(image.Width, image.Height))
            using (RenderArgs srcArgs = new RenderArgs(src))
            using (RenderArgs dstArgs = new RenderArgs(dst))
            {
                // Drawing into the destination rectangle src.Bounds places the decoded image at
                // exactly the surface's size. The source's pixels are therefore in src before the
                // effect reads them.
                srcArgs.Graphics.DrawImage(image, src.Bounds);
                // Setting e.Cancel keeps the process alive after Ctrl+C, so Render can return and
                // the cancel check below runs. The handler only raises the flag the effect reads
                // through IsCancelRequested. Ctrl+C before this line still ends the process as
                // usual.
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    effect.SignalCancelRequest();
                };
                Console.WriteLine("Rendering (Ctrl+C cancels)...");
                effect.Render(new PropertyBasedEffectConfigToken(props), dstArgs, srcArgs);
                // After a cancel nothing is saved and the exit code is 1.
                if (effect.IsCancelRequested)
                {
                    Console.Error.WriteLine("cancelled: no file written");
                    return 1;
                }

                // The host keeps the effect's pixels inside the selection only.
                Rectangle kept = effect.EnvironmentParameters.GetSelection(src.Bounds).GetBoundsInt();
                for (int y = 0; y < src.Bounds.Height; y++)
                {
                    for (int x = 0; x < src.Bounds.Width; x++)
                    {
                        if (!kept.Contains(x, y))
                        {
                            dst[x, y] = src[x, y];
                        }
                    }
                }
                // The format is given explicitly, so the file is PNG whatever extension outPath
                // has.
                dst.CreateAliasedBitmap().Save(outPath, ImageFormat.Png);
            }
            Console.WriteLine("Wrote " + outPath);
            return 0;
        }

        /// <summary>
        /// Only integer and double settings get a range suffix, such as " range -20 to 50". Boolean
        /// and other settings give an empty string.
        /// </summary>
        private static string Range(Property property)
        {
            Int32Property integer = property as Int32Property;
            DoubleProperty real = property as DoubleProperty;
            return integer != null ? " range " + integer.MinValue + " to " + integer.MaxValue
                : real != null ? " range " + real.MinValue + " to " + real.MaxValue
                : string.Empty;
        }

        /// <summary>
        /// One colour a line as hex AARRGGBB or RRGGBB; ';' starts a comment.
        /// </summary>
        private static IEnumerable<ColorBgra> ReadPalette(string path)
        {
            List<ColorBgra> colors = new List<ColorBgra>();
            foreach (string line in File.ReadAllLines(path))
            {
                // Everything from the first ';' on is dropped, and blank or comment-only lines are
                // skipped.
                string hex = line.Split(';')[0].Trim();
                if (hex.Length == 0)
                {
                    continue;
                }
                if (hex.Length != 6 && hex.Length != 8)
                {
                    throw new FormatException("palette colour \"" + hex + "\" is not AARRGGBB or RRGGBB");
                }
                // With HexNumber the digits are read as a bit pattern, so "FF000000" gives a
                // negative int without overflow. A character that is not hex throws
                // FormatException, which Main reports. Six digits get full alpha OR'd in: "00FF00"
                // becomes 0xFF00FF00, opaque green.
                int argb = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                colors.Add(Color.FromArgb(hex.Length == 6 ? argb | unchecked((int)0xFF000000) : argb));
            }
            return colors;
        }
    }
}
