/*
 * Draws a fern-shaped fractal onto the image as a Paint.NET Render effect, with names, labels and
 * help text in English, French or Russian. OnSetRenderInfo copies the sixteen dialog settings into
 * fields and then calls PreRender. PreRender copies the source to the destination and runs a
 * chaos-game loop over four affine maps. At each transformed point it calls DrawDot, which draws a
 * shadow, a fill and an outline. Pens, brushes, transparency bytes and the palette cursor are
 * fields shared by PreRender and DrawDot, so PreRender sets them all before its loop. OnRender
 * only hands each requested rectangle to Render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Globalization;

using PaintDotNet;
using PaintDotNet.Effects;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;
using PaintDotNet.IndirectUI;

namespace FractalFernEffect
{
    /// <summary>
    /// Registers the effect with the host, taking its support details from the PluginSupportInfo
    /// type.
    /// </summary>
    [PluginSupportInfo(typeof(PluginSupportInfo), DisplayName = "Fractal fern leaf")]
    public class FractalFernEffectPlugin : PropertyBasedEffect
    {
        /// <summary>
        /// Set once, when the type is first used, to the English name of the UI culture.
        /// StaticName, StaticCopyright and OnCreateConfigUI choose their text by exact comparison
        /// with "French" or "Russian"; any other value falls through to English.
        /// </summary>
        public static string CICC = CultureInfo.CurrentUICulture.EnglishName;

        /// <summary>
        /// Menu and dialog title of the effect, picked from CICC. It is also the first part of the
        /// help text.
        /// </summary>
        public static string StaticName
        {
            get
            {
                if (CICC == "French") return "Fractale feuille de fougère";
                else if (CICC == "Russian") return "Фрактальный лист папоротника";
                else return "Fractal fern leaf";
            }
        }

        /// <summary>
        /// Loads the embedded FractalFern.png resource, found relative to this type's namespace,
        /// and returns a new Bitmap on every read.
        /// </summary>
        public static Image StaticIcon
        {
            get
            {
                return new Bitmap(typeof(FractalFernEffectPlugin), "FractalFern.png");
            }
        }

        /// <summary>
        /// Unlike the other texts, this one switches on the culture's short Name, "fr" or "ru",
        /// rather than on CICC. A culture with any other name gets the English description.
        /// </summary>
        public static string StaticDescription
        {
            get
            {
                switch (CultureInfo.CurrentUICulture.Name)
                {
                    case "fr":
                        {
                            return "Dessine une feuille de fougère en utilisant une formule de fractale.";
                        }
                    case "ru":
                        {
                            return "Рисование листьев с использованием формулы фрактала.";
                        }
                    default:
                        {
                            return "Draw leaves of fern using fractal formula.";
                        }
                }
            }
        }

        public static string StaticCopyright
        {
            get
            {
                if (CICC == "French") return "Copyright © 2018 par MelraRio\nTous droits réservés.";
                else if (CICC == "Russian") return "Copyright ©MelraRio, 2018\nВсе права защищены.";
                else return "Copyright © 2018 by MelraRio\nAll rights reserved.";
            }
        }

        public static string SubmenuName
        {
            get { return SubmenuNames.Render; }
        }

        /// <summary>
        /// Places the effect in the Render submenu. EffectFlags.Configurable makes the host open
        /// the dialog built from the properties below.
        /// </summary>
        public FractalFernEffectPlugin()
            : base(StaticName, StaticIcon, SubmenuName, EffectFlags.Configurable)
        {
        }

        /// <summary>
        /// Keys that tie each property, its dialog control and its field together. Each name here
        /// must match one property in OnCreatePropertyCollection and one read in OnSetRenderInfo.
        /// </summary>
        public enum PropertyNames
        {
            ACycles,
            ACurve,
            APopulace,
            ALeft,
            ARight,
            ALength,
            AHeight,
            ADispertion,
            ASize,
            ALine,
            ASurface,
            AShadow,
            APalette,
            ASquare,
            AQuality,
            ASwitch
        }

        /// <summary>
        /// Copies of the current settings, refreshed by OnSetRenderInfo before every PreRender run;
        /// DrawDot and PreRender read only these copies.
        /// </summary>
        int ACycles;
        double ACurve;
        int APopulace;

        double ALeft;
        double ARight;
        double ALength;
        double AHeight;
        double ADispertion;

        int ASize;
        int ALine;
        int ASurface;
        int AShadow;

        bool APalette;

        bool ASquare;
        bool AQuality;
        bool ASwitch;

        /// <summary>
        /// Base leaf and stem colors: dark green for leaves, brown for the stem, each with an
        /// outline (Ext) and a fill (Int) shade. PreRender restores them each run, because DrawDot
        /// overwrites the fill colors in palette mode.
        /// </summary>
        ColorBgra cLeafExt = (ColorBgra)Color.FromArgb(255, 0, 70, 0);
        ColorBgra cLeafInt = (ColorBgra)Color.FromArgb(255, 0, 110, 0);
        ColorBgra cStemExt = (ColorBgra)Color.FromArgb(255, 80, 20, 10);
        ColorBgra cStemInt = (ColorBgra)Color.FromArgb(255, 100, 40, 20);

        /// <summary>
        /// Index of the next palette color to use. It is reset to 0 per run and wraps below nbcol.
        /// </summary>
        int palcolor;
        /// <summary>
        /// Number of usable entries copied into CurrentColors, so valid indexes are 0 to nbcol - 1.
        /// </summary>
        int nbcol;

        /// <summary>
        /// Alpha bytes for outline, fill and shadow, taken from ALine, ASurface and AShadow, whose
        /// 0 to 255 ranges fit a byte exactly.
        /// </summary>
        byte transpExt;
        byte transpInt;
        byte transpSdw;

        /// <summary>
        /// Created in PreRender and disposed at its end. p and br only hold whichever pen or brush
        /// DrawDot is using at the moment.
        /// </summary>
        Pen pLeafExt, pStemExt, p;
        SolidBrush bLeafInt, bStemInt, br;

        /// <summary>
        /// Palette colors used when APalette is on, sized for 96 entries and filled by PreRender.
        /// </summary>
        ColorBgra[] CurrentColors;

        /// <summary>
        /// Defines each setting's default and range. The ranges feed the formulas in PreRender:
        /// ADispertion's -20 to 20 gives b[3] = 0.65 to 1.05. AHeight's upper limit of 50 keeps 51
        /// - AHeight at or above 1, so the vertical scale never divides by zero.
        /// </summary>
        protected override PropertyCollection OnCreatePropertyCollection()
        {
            var props = new List<Property>
            {
                new Int32Property (PropertyNames.ACycles,50000,0,1000000),
                new DoubleProperty(PropertyNames.ACurve,30,-100,100),
                new Int32Property (PropertyNames.APopulace,850,1,1000),

                new DoubleProperty(PropertyNames.ALeft,0,-1,1),
                new DoubleProperty(PropertyNames.ARight,0,-1,1),
                new DoubleProperty(PropertyNames.ALength,0,-1,1),
                new DoubleProperty(PropertyNames.AHeight,40,-20,50),
                new DoubleProperty(PropertyNames.ADispertion,0,-20,+20),

                new Int32Property (PropertyNames.ASize,3,0,100),
                new Int32Property (PropertyNames.ALine,255,0,255),
                new Int32Property (PropertyNames.ASurface,200,0,255),
                new Int32Property (PropertyNames.AShadow,80,0,255),

                new BooleanProperty(PropertyNames.APalette,false),

                new BooleanProperty(PropertyNames.ASquare,false),
                new BooleanProperty(PropertyNames.AQuality,false),
                new BooleanProperty(PropertyNames.ASwitch,false)
            };

            return new PropertyCollection(props);
        }

        /// <summary>
        /// Starts from the default controls. It tunes step sizes and one decimal place for the
        /// double sliders, then sets the labels in the language chosen by CICC. The four check
        /// boxes get their caption through Description, with BooleanAlternateText emptied.
        /// </summary>
        protected override ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            ControlInfo configUI = PropertyBasedEffect.CreateDefaultConfigUI(props);

            configUI.SetPropertyControlValue(PropertyNames.ACurve, ControlInfoPropertyNames.UpDownIncrement, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ACurve, ControlInfoPropertyNames.SliderSmallChange, 0.1);
            configUI.SetPropertyControlValue(PropertyNames.ACurve, ControlInfoPropertyNames.SliderLargeChange, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ACurve, ControlInfoPropertyNames.DecimalPlaces, 1);

            configUI.SetPropertyControlValue(PropertyNames.ALeft, ControlInfoPropertyNames.UpDownIncrement, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ALeft, ControlInfoPropertyNames.SliderSmallChange, 0.5);
            configUI.SetPropertyControlValue(PropertyNames.ALeft, ControlInfoPropertyNames.SliderLargeChange, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ALeft, ControlInfoPropertyNames.DecimalPlaces, 1);

            configUI.SetPropertyControlValue(PropertyNames.ARight, ControlInfoPropertyNames.UpDownIncrement, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ARight, ControlInfoPropertyNames.SliderSmallChange, 0.5);
            configUI.SetPropertyControlValue(PropertyNames.ARight, ControlInfoPropertyNames.SliderLargeChange, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ARight, ControlInfoPropertyNames.DecimalPlaces, 1);

            configUI.SetPropertyControlValue(PropertyNames.ALength, ControlInfoPropertyNames.UpDownIncrement, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ALength, ControlInfoPropertyNames.SliderSmallChange, 0.5);
            configUI.SetPropertyControlValue(PropertyNames.ALength, ControlInfoPropertyNames.SliderLargeChange, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ALength, ControlInfoPropertyNames.DecimalPlaces, 1);

            configUI.SetPropertyControlValue(PropertyNames.AHeight, ControlInfoPropertyNames.UpDownIncrement, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.AHeight, ControlInfoPropertyNames.SliderSmallChange, 0.5);
            configUI.SetPropertyControlValue(PropertyNames.AHeight, ControlInfoPropertyNames.SliderLargeChange, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.AHeight, ControlInfoPropertyNames.DecimalPlaces, 1);

            configUI.SetPropertyControlValue(PropertyNames.ADispertion, ControlInfoPropertyNames.UpDownIncrement, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ADispertion, ControlInfoPropertyNames.SliderSmallChange, 0.5);
            configUI.SetPropertyControlValue(PropertyNames.ADispertion, ControlInfoPropertyNames.SliderLargeChange, 1.0);
            configUI.SetPropertyControlValue(PropertyNames.ADispertion, ControlInfoPropertyNames.DecimalPlaces, 1);

            configUI.SetPropertyControlValue(PropertyNames.APalette, ControlInfoPropertyNames.BooleanAlternateText, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.ASquare, ControlInfoPropertyNames.BooleanAlternateText, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.AQuality, ControlInfoPropertyNames.BooleanAlternateText, string.Empty);
            configUI.SetPropertyControlValue(PropertyNames.ASwitch, ControlInfoPropertyNames.BooleanAlternateText, string.Empty);

            if (CICC == "French")
            {
                configUI.SetPropertyControlValue(PropertyNames.ACycles, ControlInfoPropertyNames.DisplayName, "Cycles     (valeurs élevées prennent du temps)");
                configUI.SetPropertyControlValue(PropertyNames.ACurve, ControlInfoPropertyNames.DisplayName, "Courbure");
                configUI.SetPropertyControlValue(PropertyNames.APopulace, ControlInfoPropertyNames.DisplayName, "Population");

                configUI.SetPropertyControlValue(PropertyNames.ALeft, ControlInfoPropertyNames.DisplayName, "Feuillage gauche");
                configUI.SetPropertyControlValue(PropertyNames.ARight, ControlInfoPropertyNames.DisplayName, "Feuillage droit");
                configUI.SetPropertyControlValue(PropertyNames.ALength, ControlInfoPropertyNames.DisplayName, "Longueur de la tige");
                configUI.SetPropertyControlValue(PropertyNames.AHeight, ControlInfoPropertyNames.DisplayName, "Ajustement de la hauteur");
                configUI.SetPropertyControlValue(PropertyNames.ADispertion, ControlInfoPropertyNames.DisplayName, "Dispersion");

                configUI.SetPropertyControlValue(PropertyNames.ASize, ControlInfoPropertyNames.DisplayName, "Taille du point");
                configUI.SetPropertyControlValue(PropertyNames.ALine, ControlInfoPropertyNames.DisplayName, "Transparence du bord");
                configUI.SetPropertyControlValue(PropertyNames.ASurface, ControlInfoPropertyNames.DisplayName, "Transparence de la surface");
                configUI.SetPropertyControlValue(PropertyNames.AShadow, ControlInfoPropertyNames.DisplayName, "Transparence de l'ombre");

                configUI.SetPropertyControlValue(PropertyNames.APalette, ControlInfoPropertyNames.Description, "Utiliser la palette de couleurs");
                configUI.SetPropertyControlValue(PropertyNames.ASquare, ControlInfoPropertyNames.Description, "Point carré");
                configUI.SetPropertyControlValue(PropertyNames.AQuality, ControlInfoPropertyNames.Description, "Anti-Alias");
                configUI.SetPropertyControlValue(PropertyNames.ASwitch, ControlInfoPropertyNames.Description, "Inverser gauche-droite");
            }
            else if (CICC == "Russian")
            {
                configUI.SetPropertyControlValue(PropertyNames.ACycles, ControlInfoPropertyNames.DisplayName, "Циклы     (медленнее при больших значениях)");
                configUI.SetPropertyControlValue(PropertyNames.ACurve, ControlInfoPropertyNames.DisplayName, "Кривизна");
                configUI.SetPropertyControlValue(PropertyNames.APopulace, ControlInfoPropertyNames.DisplayName, "Заполнение");

                configUI.SetPropertyControlValue(PropertyNames.ALeft, ControlInfoPropertyNames.DisplayName, "Левый лист");
                configUI.SetPropertyControlValue(PropertyNames.ARight, ControlInfoPropertyNames.DisplayName, "Правый лист");
                configUI.SetPropertyControlValue(PropertyNames.ALength, ControlInfoPropertyNames.DisplayName, "Длина стебля");
                configUI.SetPropertyControlValue(PropertyNames.AHeight, ControlInfoPropertyNames.DisplayName, "Настройка высоты");
                configUI.SetPropertyControlValue(PropertyNames.ADispertion, ControlInfoPropertyNames.DisplayName, "Дисперсия");

                configUI.SetPropertyControlValue(PropertyNames.ASize, ControlInfoPropertyNames.DisplayName, "Размер точки");
                configUI.SetPropertyControlValue(PropertyNames.ALine, ControlInfoPropertyNames.DisplayName, "Прозрачность линии");
                configUI.SetPropertyControlValue(PropertyNames.ASurface, ControlInfoPropertyNames.DisplayName, "Прозрачность поверхности");
                configUI.SetPropertyControlValue(PropertyNames.AShadow, ControlInfoPropertyNames.DisplayName, "Прозрачность тени");

                configUI.SetPropertyControlValue(PropertyNames.APalette, ControlInfoPropertyNames.Description, "Использовать палитру цветов");
                configUI.SetPropertyControlValue(PropertyNames.ASquare, ControlInfoPropertyNames.Description, "Квадратная точка");
                configUI.SetPropertyControlValue(PropertyNames.AQuality, ControlInfoPropertyNames.Description, "Сглаживание");
                configUI.SetPropertyControlValue(PropertyNames.ASwitch, ControlInfoPropertyNames.Description, "Перевернуть листья");
            }
            else
            {
                configUI.SetPropertyControlValue(PropertyNames.ACycles, ControlInfoPropertyNames.DisplayName, "Cycles     (high values take time)");
                configUI.SetPropertyControlValue(PropertyNames.ACurve, ControlInfoPropertyNames.DisplayName, "Curvature");
                configUI.SetPropertyControlValue(PropertyNames.APopulace, ControlInfoPropertyNames.DisplayName, "Population");

                configUI.SetPropertyControlValue(PropertyNames.ALeft, ControlInfoPropertyNames.DisplayName, "Left Leaflet");
                configUI.SetPropertyControlValue(PropertyNames.ARight, ControlInfoPropertyNames.DisplayName, "Right Leaflet");
                configUI.SetPropertyControlValue(PropertyNames.ALength, ControlInfoPropertyNames.DisplayName, "Length of the stem");
                configUI.SetPropertyControlValue(PropertyNames.AHeight, ControlInfoPropertyNames.DisplayName, "Adjust Height");
                configUI.SetPropertyControlValue(PropertyNames.ADispertion, ControlInfoPropertyNames.DisplayName, "Dispersion");

                configUI.SetPropertyControlValue(PropertyNames.ASize, ControlInfoPropertyNames.DisplayName, "Size of the dot");
                configUI.SetPropertyControlValue(PropertyNames.ALine, ControlInfoPropertyNames.DisplayName, "Transparency Line");
                configUI.SetPropertyControlValue(PropertyNames.ASurface, ControlInfoPropertyNames.DisplayName, "Transparency Surface");
                configUI.SetPropertyControlValue(PropertyNames.AShadow, ControlInfoPropertyNames.DisplayName, "Transparency Shadow");

                configUI.SetPropertyControlValue(PropertyNames.APalette, ControlInfoPropertyNames.Description, "Use palette of colors");
                configUI.SetPropertyControlValue(PropertyNames.ASquare, ControlInfoPropertyNames.Description, "Square dot");
                configUI.SetPropertyControlValue(PropertyNames.AQuality, ControlInfoPropertyNames.Description, "AntiAlias");
                configUI.SetPropertyControlValue(PropertyNames.ASwitch, ControlInfoPropertyNames.Description, "Switch left-right leaves");
            }

            return configUI;
        }

        protected override void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
            // Add help button to effect UI
            props[ControlInfoPropertyNames.WindowHelpContentType].Value = WindowHelpContentType.PlainText;

            // Add help text to the Effects menu's "Help" window
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            String helpMessage = " V" + version.Major + "." + version.Minor + "." + version.Build +
                "." + version.Revision + "\n\n" + StaticDescription + "\n";

            props[ControlInfoPropertyNames.WindowTitle].Value = StaticName;
            props[ControlInfoPropertyNames.WindowHelpContent].Value = StaticName + helpMessage + "\n" + StaticCopyright;

            base.OnCustomizeConfigUIWindowProperties(props);
        }

        /// <summary>
        /// The fields must be filled before PreRender, because PreRender reads them to build the
        /// maps and colors. All drawing happens here, not during OnRender.
        /// </summary>
        protected override void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            ACycles = newToken.GetProperty<Int32Property>(PropertyNames.ACycles).Value;
            ACurve = newToken.GetProperty<DoubleProperty>(PropertyNames.ACurve).Value;
            APopulace = newToken.GetProperty<Int32Property>(PropertyNames.APopulace).Value;

            ALeft = newToken.GetProperty<DoubleProperty>(PropertyNames.ALeft).Value;
            ARight = newToken.GetProperty<DoubleProperty>(PropertyNames.ARight).Value;
            ALength = newToken.GetProperty<DoubleProperty>(PropertyNames.ALength).Value;
            AHeight = newToken.GetProperty<DoubleProperty>(PropertyNames.AHeight).Value;
            ADispertion = newToken.GetProperty<DoubleProperty>(PropertyNames.ADispertion).Value;

            ASize = newToken.GetProperty<Int32Property>(PropertyNames.ASize).Value;
            ALine = newToken.GetProperty<Int32Property>(PropertyNames.ALine).Value;
            ASurface = newToken.GetProperty<Int32Property>(PropertyNames.ASurface).Value;
            AShadow = newToken.GetProperty<Int32Property>(PropertyNames.AShadow).Value;
            APalette = newToken.GetProperty<BooleanProperty>(PropertyNames.APalette).Value;

            ASquare = newToken.GetProperty<BooleanProperty>(PropertyNames.ASquare).Value;
            AQuality = newToken.GetProperty<BooleanProperty>(PropertyNames.AQuality).Value;

            ASwitch = newToken.GetProperty<BooleanProperty>(PropertyNames.ASwitch).Value;

            PreRender(dstArgs.Surface, srcArgs.Surface);

            base.OnSetRenderInfo(newToken, dstArgs, srcArgs);
        }

        /// <summary>
        /// Hands each rectangle in the slice from startIndex to startIndex + length to Render.
        /// </summary>
        protected override void OnRender(Rectangle[] rois, int startIndex, int length)
        {
            if (length == 0) return;
            for (int i = startIndex; i < startIndex + length; ++i)
            {
                Render(DstArgs.Surface, SrcArgs.Surface, rois[i]);
            }
        }

        /// <summary>
        /// Draws up to three layers for one point, each skipped when its transparency setting is 0.
        /// First comes a black shadow outline shifted 2 pixels down, then a filled shape, then an
        /// outline. ASquare picks a rectangle or an ellipse. mode true selects the leaf pen and
        /// brush, false the stem ones.
        /// </summary>
        private void DrawDot(Graphics gr, double dx, double dy, double dw, double dh, bool mode)
        {
            if (AShadow > 0)
            {
                p = new Pen(Color.Black);
                p.Color = Color.FromArgb(transpSdw, Color.Black);
                if (ASquare)
                    try { gr.DrawRectangle(p, (float)dx, (float)dy + 2, (float)dw, (float)dh); } catch { }
                else
                    try { gr.DrawEllipse(p, (float)dx, (float)dy + 2, (float)dw, (float)dh); } catch { }
                p.Dispose();
            }

            if (ASurface > 0)
            {
                // In palette mode, the fill step and the outline step each take the next palette
                // color. With both on, one dot uses two colors in a row. Example with nbcol 3:
                // indexes go 0, 1, 2 and then back to 0.
                if (APalette)
                {
                    if (mode)
                    {
                        cLeafInt = (ColorBgra)Color.FromArgb(transpInt, CurrentColors[palcolor++]);
                        bLeafInt.Color = cLeafInt;
                        if (palcolor > nbcol - 1) palcolor = 0;
                    }
                    else
                    {
                        cStemInt = (ColorBgra)Color.FromArgb(transpInt, CurrentColors[palcolor++]);
                        bStemInt.Color = cStemInt;
                        if (palcolor > nbcol - 1) palcolor = 0;
                    }
                }
                br = mode ? bLeafInt : bStemInt;
                if (ASquare)
                    try { gr.FillRectangle(br, (float)dx, (float)dy, (float)dw, (float)dh); } catch { }
                else
                    try { gr.FillEllipse(br, (float)dx, (float)dy, (float)dw, (float)dh); } catch { }
            }

            if (ALine > 0)
            {
                if (APalette)
                {
                    if (mode)
                    {
                        pLeafExt.Color = Color.FromArgb(transpExt, CurrentColors[palcolor++]);
                        if (palcolor > nbcol - 1) palcolor = 0;
                    }
                    else
                    {
                        pStemExt.Color = Color.FromArgb(transpExt, CurrentColors[palcolor++]);
                        if (palcolor > nbcol - 1) palcolor = 0;
                    }
                }
                p = mode ? pLeafExt : pStemExt;
                if (ASquare)
                    try { gr.DrawRectangle(p, (float)dx, (float)dy, (float)dw, (float)dh); } catch { }
                else
                    try { gr.DrawEllipse(p, (float)dx, (float)dy, (float)dw, (float)dh); } catch { }
            }
        }

        /// <summary>
        /// Builds the whole image in one pass. It copies the source to the destination and maps the
        /// fractal's x range -4 to 4 and y range 0 to 51 - AHeight onto the selection's bounding
        /// box. It then applies the four affine maps a, b, c and d to a moving point, drawing a dot
        /// for every map applied.
        /// </summary>
        private void PreRender(Surface dst, Surface src)
        {
            RenderArgs dest = new RenderArgs(dst);
            // Only the selection's bounding box sets the mapping: its width and height give the
            // scale, and its left and top the offset.
            Rectangle rect = this.EnvironmentParameters.GetSelection(src.Bounds).GetBoundsInt();

            // The copy comes first, so the dots are drawn over the original image.
            dst.CopySurface(src);

            int xmax = rect.Right - rect.Left;
            int ymax = rect.Bottom - rect.Top;

            // Created without a seed each run, so every render scatters its dots differently.
            Random rnd = new Random();

            double xmin = -4;
            double ymin = 0;

            double xmax1 = +4;
            // A larger AHeight shrinks the visible y range and so stretches the fern. At 50, ymax1
            // is 1 and a y of 1 reaches the top edge.
            double ymax1 = 51 - AHeight;

            // size2 is subtracted from each point so the dot is centered on it. A size of 0 gives
            // zero-sized shapes.
            double size = ASize;
            double size2 = size / 2;

            transpExt = (byte)ALine;
            transpInt = (byte)ASurface;
            transpSdw = (byte)AShadow;

            double X, Y;
            double x, y, xnew, ynew;

            // For a width of 800 and a left of 100, k1 = 100 and z1 = 500, so x = -4, 0 and 4 land
            // at X = 100, 500 and 900.
            double k1 = xmax / (xmax1 - xmin);
            double z1 = rect.Left - xmin * k1;

            // k2 is negative to flip y, because image rows grow downward. With AHeight 40 and a
            // height of 550 at a top of 0, ymax1 = 11, k2 = -50 and z2 = 550, so y = 0 lands on the
            // bottom row and y = 11 on the top.
            double k2 = ymax / (ymin - ymax1);
            double z2 = rect.Top - ymax1 * k2;

            // Each array is one affine map. Indexes 0 to 3 are the matrix: xnew = [0]*x + [1]*y +
            // [4] and ynew = [2]*x + [3]*y + [5]. Index 6 is the threshold a random draw must fall
            // below for the map to apply.
            double[] a = new double[7];
            double[] b = new double[7];
            double[] c = new double[7];
            double[] d = new double[7];

            double k;

            k = ALength;

            // ASwitch swaps which slider drives map c and which drives map d. Halving turns the -1
            // to 1 slider range into -0.5 to 0.5.
            double R1 = (ASwitch ? ARight : ALeft) / 2;
            double R2 = (ASwitch ? ALeft : ARight) / 2;

            // Map a always sets x to 0 and scales y by 0.16 + ALength, pulling the point onto the
            // stem. Example: y = 10 with ALength 0 gives the point (0, 1.6).
            a[0] = 0.000;
            a[1] = 0.000;
            a[2] = 0.000;
            a[3] = 0.160 + k;
            a[4] = 0.000;
            a[5] = 0.000;
            // With ALength from -1 to 1 the threshold is -0.084 to 0.116. A negative threshold is
            // never above a draw, so map a never applies.
            a[6] = 0.016 + k / 10;

            // Map b carries most of the shape: APopulace 850 gives 0.85, ACurve 30 gives ±0.03,
            // and the 1.6 shift lifts each point up the frond. It applies on about half the draws.
            b[0] = APopulace / 1000.0;
            b[1] = ACurve / 1000.0;
            b[2] = -b[1];
            b[3] = 0.85 + ADispertion / 100;
            b[4] = 0.0;
            b[5] = 1.6;
            b[6] = 0.5;

            // Maps c and d add the side leaflets. R1 and R2 shift their coefficients, and their
            // thresholds 0.07 ± R/10 range from 0.02 to 0.12.
            c[0] = 0.200 + R1;
            c[1] = -(0.260 + R1);
            c[2] = 0.230 + R1;
            c[3] = 0.220 + R1;
            c[4] = 0.000;
            c[5] = 1.600 + R1;
            c[6] = 0.070 + R1 / 10;

            d[0] = -(0.150 + R2);
            d[1] = 0.280 + R2;
            d[2] = 0.260 + R2;
            d[3] = 0.240 + R2;
            d[4] = 0.0;
            d[5] = 0.440 + R2;
            d[6] = 0.070 + R2 / 10;

            // Negating the x-row of maps c and d mirrors their output across x = 0, so the
            // leaflets swap sides.
            if (ASwitch)
            {
                c[0] = -(0.200 + R1);
                c[1] = 0.260 + R1;
                d[0] = 0.150 + R2;
                d[1] = -(0.280 + R2);
            }

            // Only the first 96 palette entries are read, matching this array's size.
            CurrentColors = new ColorBgra[96];

            IReadOnlyList<ColorBgra> srcColors = Services.GetService<PaintDotNet.AppModel.IPalettesService>().CurrentPalette;

            if (APalette)
            {
                bool flagw = false;
                nbcol = 0;
                for (int cpt = 0; cpt < 96; cpt++)
                {
                    // An entry is copied unless it is opaque white and an opaque white has already
                    // been kept. Example: red, white, blue, white keeps red, white and blue, so
                    // nbcol = 3.
                    if (srcColors[cpt].A != 255 || srcColors[cpt].R != 255 || srcColors[cpt].G != 255 || srcColors[cpt].B != 255 || !flagw)
                    {
                        CurrentColors[nbcol] = srcColors[cpt];
                        nbcol++;
                    }
                    if (srcColors[cpt].A == 255 && srcColors[cpt].R == 255 && srcColors[cpt].G == 255 && srcColors[cpt].B == 255)
                        flagw = true;
                }
            }

            // Palette colors start from the first entry on every run.
            palcolor = 0;

            // Graphics over the destination surface, so the dots land on the copied image.
            Graphics gr = dest.Graphics;
            if (AQuality) gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Restores the base colors that DrawDot changed during the last palette-mode run. The
            // alpha bytes are then set from the current sliders before the pens and brushes are
            // made.
            cLeafExt = (ColorBgra)Color.FromArgb(255, 0, 70, 0);
            cLeafInt = (ColorBgra)Color.FromArgb(255, 0, 110, 0);
            cStemExt = (ColorBgra)Color.FromArgb(255, 80, 20, 10);
            cStemInt = (ColorBgra)Color.FromArgb(255, 100, 40, 20);

            cLeafExt.A = transpExt;
            pLeafExt = new Pen(cLeafExt);
            cStemExt.A = transpExt;
            pStemExt = new Pen(cStemExt);

            cLeafInt.A = transpInt;
            bLeafInt = new SolidBrush(cLeafInt);
            cStemInt.A = transpInt;
            bStemInt = new SolidBrush(cStemInt);

            // The point starts at the origin, which maps to the bottom center of the selection.
            x = 0;
            y = 0;

            // Every cycle tests all four maps in turn, each with its own draw, so zero to four
            // maps can move the point. Each applied map feeds the next one. With default settings
            // the thresholds add to 0.656, so 50000 cycles draw about 32800 dots.
            for (int i = 0; i < ACycles; i++)
            {
                // Checked each cycle so a large cycle count can be stopped; dots drawn so far stay
                // on the image.
                if (IsCancelRequested) break;

                // Map a draws with the stem pen and brush (mode false). Maps b, c and d draw with
                // the leaf ones.
                if (a[6] > rnd.NextDouble())
                {
                    xnew = a[0] * x + a[1] * y + a[4];
                    ynew = a[2] * x + a[3] * y + a[5];

                    X = k1 * xnew + z1;
                    Y = k2 * ynew + z2;
                    DrawDot(gr, X - size2, Y - size2, size, size, false);
                    x = xnew;
                    y = ynew;
                }

                if (b[6] > rnd.NextDouble())
                {
                    xnew = b[0] * x + b[1] * y + b[4];
                    ynew = b[2] * x + b[3] * y + b[5];

                    X = k1 * xnew + z1;
                    Y = k2 * ynew + z2;
                    DrawDot(gr, X - size2, Y - size2, size, size, true);
                    x = xnew;
                    y = ynew;
                }

                if (c[6] > rnd.NextDouble())
                {
                    xnew = c[0] * x + c[1] * y + c[4];
                    ynew = c[2] * x + c[3] * y + c[5];

                    X = k1 * xnew + z1;
                    Y = k2 * ynew + z2;
                    DrawDot(gr, X - size2, Y - size2, size, size, true);
                    x = xnew;
                    y = ynew;
                }

                if (d[6] > rnd.NextDouble())
                {
                    xnew = d[0] * x + d[1] * y + d[4];
                    ynew = d[2] * x + d[3] * y + d[5];

                    X = k1 * xnew + z1;
                    Y = k2 * ynew + z2;
                    DrawDot(gr, X - size2, Y - size2, size, size, true);
                    x = xnew;
                    y = ynew;
                }
            }

            // Frees the Graphics wrapper and the pens and brushes made above. New ones are created
            // on the next run.
            dest.Dispose();
            pLeafExt.Dispose();
            pStemExt.Dispose();
            bLeafInt.Dispose();
            bStemInt.Dispose();
        }

        /// <summary>
        /// Called for each rectangle from OnRender. Its body does no drawing, so the pixels
        /// PreRender left in the destination are the output.
        /// </summary>
        private void Render(Surface dst, Surface src, Rectangle rect)
        {
        }
    }
}
