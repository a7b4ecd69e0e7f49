// Stand-in for the host's plug-in API (Paint.NET), which does not run here: settings that keep a
// default, a minimum and a maximum, and refuse a value outside them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PaintDotNet.PropertySystem
{
    public class Property
    {
        private object value;

        public Property(object name, object defaultValue)
        {
            Name = name.ToString();
            DefaultValue = defaultValue;
            this.value = defaultValue;
        }

        public string Name { get; private set; }

        public object DefaultValue { get; private set; }

        public object Value
        {
            get { return this.value; }
            // This stub's setter has no read-only check and raises no change event, unlike
            // Paint.NET, whose properties can be made read-only and announce each change of value.
            set
            {
                Validate(value);
                this.value = value;
            }
        }

        protected virtual void Validate(object newValue)
        {
        }
    }

    public class Property<T> : Property
    {
        public Property(object name, T defaultValue)
            : base(name, defaultValue)
        {
        }

        public new T Value
        {
            get { return (T)base.Value; }
            set { base.Value = value; }
        }
    }

    public class ScalarProperty<T> : Property<T>
        where T : IComparable<T>
    {
        public ScalarProperty(object name, T defaultValue, T minValue, T maxValue)
            : base(name, defaultValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; private set; }

        public T MaxValue { get; private set; }

        protected override void Validate(object newValue)
        {
            T candidate = (T)newValue;
            if (candidate.CompareTo(MinValue) < 0 || candidate.CompareTo(MaxValue) > 0)
            {
                throw new ArgumentOutOfRangeException(Name, newValue,
                    Name + " must be from " + MinValue + " to " + MaxValue);
            }
        }
    }

    public class Int32Property : ScalarProperty<int>
    {
        public Int32Property(object name, int defaultValue, int minValue, int maxValue)
            : base(name, defaultValue, minValue, maxValue)
        {
        }
    }

    public class DoubleProperty : ScalarProperty<double>
    {
        public DoubleProperty(object name, double defaultValue, double minValue, double maxValue)
            : base(name, defaultValue, minValue, maxValue)
        {
        }
    }

    public class BooleanProperty : Property<bool>
    {
        public BooleanProperty(object name, bool defaultValue)
            : base(name, defaultValue)
        {
        }
    }

    /// <summary>
    /// Settings in their given order, found by name; an unknown name is refused.
    /// </summary>
    public class PropertyCollection : IEnumerable<Property>
    {
        private readonly List<Property> properties;

        public PropertyCollection(IEnumerable<Property> properties)
        {
            this.properties = properties.ToList();
        }

        public Property this[object name]
        {
            get
            {
                Property property = this.properties.FirstOrDefault(p => p.Name == name.ToString());
                if (property == null)
                {
                    throw new KeyNotFoundException("There is no setting named " + name);
                }
                return property;
            }
        }

        public IEnumerator<Property> GetEnumerator()
        {
            return this.properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
