// Stand-in for the host's plug-in API (Paint.NET), which does not run here: the dialog's
// description, which keeps every control value that an effect sets so that a host can show it.
using System;
using System.Collections.Generic;

namespace PaintDotNet.IndirectUI
{
    public enum ControlInfoPropertyNames
    {
        DisplayName,
        Description,
        UpDownIncrement,
        SliderSmallChange,
        SliderLargeChange,
        DecimalPlaces,
        BooleanAlternateText,
        WindowTitle,
        WindowHelpContentType,
        WindowHelpContent
    }

    public enum WindowHelpContentType
    {
        None,
        PlainText
    }

    public class ControlInfo
    {
        private readonly Dictionary<Tuple<string, ControlInfoPropertyNames>, object> values =
            new Dictionary<Tuple<string, ControlInfoPropertyNames>, object>();

        public void SetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlValueName, object value)
        {
            this.values[Tuple.Create(propertyName.ToString(), controlValueName)] = value;
        }

        /// <summary>
        /// The value set for a setting's control, or null when none was set.
        /// </summary>
        public object GetPropertyControlValue(object propertyName, ControlInfoPropertyNames controlValueName)
        {
            object value;
            this.values.TryGetValue(Tuple.Create(propertyName.ToString(), controlValueName), out value);
            return value;
        }
    }
}
