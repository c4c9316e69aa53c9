/*
 * Converts enum values to and from the texts in their Description attributes for TypeDescriptor
 * consumers such as property grids. The overrides delegate to three static helpers. Two of them
 * read the description of a value or of a member name, falling back to the name when no attribute
 * exists. The third scans the enum's public fields for the member whose description or name equals
 * a string. Every call uses reflection afresh, with no cache.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace RSMinerve.Base.Converters
{
    public class EnumDescriptionConverter : EnumConverter
    {
        public EnumDescriptionConverter(Type type) : base(type)
        {
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            // Strings are accepted so that the description lookup in ConvertFrom is reachable;
            // other source types defer to the converter registered for Enum.
            return (sourceType == typeof(string)) || TypeDescriptor.GetConverter(typeof(Enum)).CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            // A string is resolved to a member, while an Enum input yields its description string
            // rather than an enum value.
            if (value is string)
                return GetEnumValue(this.EnumType, (string)value);
            else if (value is Enum)
                return GetEnumDescription((Enum)value);
            else
                return base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            if (value is Enum && destinationType == typeof(string))
                return GetEnumDescription((Enum)value);
            else if (value is string && destinationType == typeof(string))
                return GetEnumDescription(EnumType, (string)value);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public static string GetEnumDescription(Enum value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            FieldInfo fi = GetEnumField(value);
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            // Without a Description attribute, the member name from ToString is returned instead.
            return attributes.Length > 0 ? attributes[0].Description : value.ToString();
        }

        private static FieldInfo GetEnumField(Enum value)
        {
            return value.GetType().GetField(value.ToString());
        }

        public static string GetEnumDescription(Type value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            FieldInfo fi = value.GetField(name);
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return attributes.Length > 0 ? attributes[0].Description : name;
        }

        public static object GetEnumValue(Type value, string description)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }
            FieldInfo[] fis = value.GetFields();
            foreach (FieldInfo fi in fis)
            {
                DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
                // Each field is checked in declaration order against both its description and its
                // name, and the first match wins; for CategoryEnum, both "Evapotranspiration" and
                // "ETP" return ETP.
                if (attributes.Length > 0 && attributes[0].Description == description)
                {
                    return fi.GetValue(fi.Name);
                }
                if (fi.Name == description)
                {
                    return fi.GetValue(fi.Name);
                }
            }
            // Text that matches no field gives null rather than an exception, so ConvertFrom can
            // return null for unknown strings.
            return null;
        }
    }
}
