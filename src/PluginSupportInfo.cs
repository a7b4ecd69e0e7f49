using System;
using System.Reflection;

using PaintDotNet;

namespace FractalFernEffect
{
    /// <summary>
    /// What the host shows of the plug-in's maker, taken from the plug-in's own texts and the
    /// assembly's version.
    /// </summary>
    public class PluginSupportInfo : IPluginSupportInfo
    {
        public string DisplayName
        {
            get { return FractalFernEffectPlugin.StaticName; }
        }

        public string Author
        {
            get { return "MelraRio"; }
        }

        public string Copyright
        {
            get { return FractalFernEffectPlugin.StaticCopyright; }
        }

        public Version Version
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }
    }
}
