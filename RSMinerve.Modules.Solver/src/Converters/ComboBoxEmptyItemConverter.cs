/*
 * Prepends a placeholder item to any bound sequence so a combo box lists an empty choice first,
 * and passes values that are not sequences through unchanged. The placeholder answers every
 * dynamic member lookup with null, so member paths bound on it resolve to null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace RSMinerve.Modules.Solver.Converters
{
    public class ComboBoxEmptyItemConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A string is also IEnumerable, so it comes back as its characters after the
            // placeholder.
            if (value is IEnumerable items)
            {
                // OfType drops null entries from the source.
                var listObjects = items.OfType<object>();
                var ds = new object[] { new EmptyItem() };
                // The result is lazy and re-reads the source each time it is enumerated.
                return ds.Concat(listObjects);
            }
            else return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        private class EmptyItem : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                // Returning true with null means a lookup of any member name succeeds and yields
                // null.
                result = null;
                return true;
            }
        }
    }
}
