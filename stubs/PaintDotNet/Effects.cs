// Stand-in for the host's plug-in API (Paint.NET), which does not run here: the effect base class
// and what it hands an effect. It builds the dialog's parts, runs OnSetRenderInfo once for each new
// token and then OnRender over the selection's rectangles, and keeps the host's cancel request.
using System;
using System.Drawing;
using PaintDotNet.IndirectUI;
using PaintDotNet.PropertySystem;
using PaintDotNet.Rendering;

namespace PaintDotNet.Effects
{
    [Flags]
    public enum EffectFlags
    {
        None = 0,
        Configurable = 1
    }

    public static class SubmenuNames
    {
        public const string Render = "Render";
    }

    public class EffectEnvironmentParameters
    {
        private readonly Rectangle selection;

        /// <summary>
        /// An empty selection stands for none, so the whole image is selected.
        /// </summary>
        public EffectEnvironmentParameters(Rectangle selection)
        {
            this.selection = selection;
        }

        public PdnRegion GetSelection(Rectangle boundingRectangle)
        {
            return new PdnRegion(this.selection.IsEmpty ? boundingRectangle : this.selection);
        }
    }

    public class PropertyBasedEffectConfigToken
    {
        private readonly PropertyCollection properties;

        public PropertyBasedEffectConfigToken(PropertyCollection properties)
        {
            this.properties = properties;
        }

        public T GetProperty<T>(object propertyName)
            where T : Property
        {
            return (T)this.properties[propertyName];
        }
    }

    public abstract class PropertyBasedEffect
    {
        private volatile bool cancelRequested;
        private PropertyBasedEffectConfigToken lastToken;

        protected PropertyBasedEffect(string name, Image image, string subMenuName, EffectFlags effectFlags)
        {
            Name = name;
            Image = image;
            SubMenuName = subMenuName;
            EffectFlags = effectFlags;
            EnvironmentParameters = new EffectEnvironmentParameters(Rectangle.Empty);
        }

        public string Name { get; private set; }

        public Image Image { get; private set; }

        public string SubMenuName { get; private set; }

        public EffectFlags EffectFlags { get; private set; }

        public EffectEnvironmentParameters EnvironmentParameters { get; set; }

        public IServiceProvider Services { get; set; }

        public bool IsCancelRequested
        {
            get { return this.cancelRequested; }
        }

        protected RenderArgs DstArgs { get; private set; }

        protected RenderArgs SrcArgs { get; private set; }

        public static ControlInfo CreateDefaultConfigUI(PropertyCollection props)
        {
            ControlInfo configUI = new ControlInfo();
            foreach (Property property in props)
            {
                configUI.SetPropertyControlValue(property.Name, ControlInfoPropertyNames.DisplayName, property.Name);
            }
            return configUI;
        }

        public PropertyCollection CreatePropertyCollection()
        {
            return OnCreatePropertyCollection();
        }

        public ControlInfo CreateConfigUI(PropertyCollection props)
        {
            return OnCreateConfigUI(props);
        }

        public PropertyCollection CreateWindowProperties()
        {
            PropertyCollection props = new PropertyCollection(new[]
            {
                new Property(ControlInfoPropertyNames.WindowTitle, Name),
                new Property(ControlInfoPropertyNames.WindowHelpContentType, WindowHelpContentType.None),
                new Property(ControlInfoPropertyNames.WindowHelpContent, string.Empty)
            });
            OnCustomizeConfigUIWindowProperties(props);
            return props;
        }

        /// <summary>
        /// Asks the running render to stop; the effect sees it through IsCancelRequested.
        /// </summary>
        public void SignalCancelRequest()
        {
            this.cancelRequested = true;
        }

        public void Render(PropertyBasedEffectConfigToken token, RenderArgs dstArgs, RenderArgs srcArgs)
        {
            DstArgs = dstArgs;
            SrcArgs = srcArgs;
            if (token != this.lastToken)
            {
                this.lastToken = token;
                OnSetRenderInfo(token, dstArgs, srcArgs);
            }
            // This stub hands OnRender a single rectangle, the selection's bounding box, in one
            // call on the caller's thread. Paint.NET instead splits the selection into many
            // rectangles and renders them over several threads.
            Rectangle[] rois = { EnvironmentParameters.GetSelection(srcArgs.Surface.Bounds).GetBoundsInt() };
            OnRender(rois, 0, rois.Length);
        }

        protected abstract PropertyCollection OnCreatePropertyCollection();

        protected virtual ControlInfo OnCreateConfigUI(PropertyCollection props)
        {
            return CreateDefaultConfigUI(props);
        }

        protected virtual void OnCustomizeConfigUIWindowProperties(PropertyCollection props)
        {
        }

        protected virtual void OnSetRenderInfo(PropertyBasedEffectConfigToken newToken, RenderArgs dstArgs, RenderArgs srcArgs)
        {
        }

        protected abstract void OnRender(Rectangle[] rois, int startIndex, int length);
    }
}
