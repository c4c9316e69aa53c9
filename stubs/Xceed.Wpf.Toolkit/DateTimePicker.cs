// Stands in for Xceed's WPF toolkit: its DateTimePicker, a date-and-time editor whose look is the
// plain template in Themes/Generic.xaml (a text box for the date and time, a drop-down calendar).
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Xceed.Wpf.Toolkit
{
    public class DateTimePicker : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(DateTime?), typeof(DateTimePicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, null, CoerceValue));

        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(DateTime?), typeof(DateTimePicker), new PropertyMetadata(null, OnLimitChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            "Maximum", typeof(DateTime?), typeof(DateTimePicker), new PropertyMetadata(null, OnLimitChanged));

        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
            "IsOpen", typeof(bool), typeof(DateTimePicker), new PropertyMetadata(false));

        static DateTimePicker()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DateTimePicker), new FrameworkPropertyMetadata(typeof(DateTimePicker)));
        }

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public DateTime? Minimum
        {
            get { return (DateTime?)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public DateTime? Maximum
        {
            get { return (DateTime?)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>Whether the drop-down calendar is shown.</summary>
        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        /// <summary>A date picked in the calendar keeps the time of day of the value.</summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_Calendar") is Calendar calendar)
            {
                calendar.SelectedDatesChanged += (sender, e) =>
                {
                    if (calendar.SelectedDate is DateTime date && date != Value?.Date)
                    {
                        Value = date + (Value?.TimeOfDay ?? TimeSpan.Zero);
                    }
                };
            }
        }

        private static object CoerceValue(DependencyObject d, object baseValue)
        {
            var picker = (DateTimePicker)d;
            var value = (DateTime?)baseValue;
            if (value < picker.Minimum) return picker.Minimum;
            if (value > picker.Maximum) return picker.Maximum;
            return value;
        }

        private static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(ValueProperty);
        }
    }
}
