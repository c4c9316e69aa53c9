using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RSMinerve.RS.HydroObjects.Base;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Provides a view for a HydroObject.
    /// </summary>
    public partial class HydroObjectControl : UserControl
    {
        /// <summary>
        /// The registered name must match the CLR property name, or XAML bindings will not resolve
        /// it.
        /// </summary>
        public static readonly DependencyProperty HydroObjectProperty = DependencyProperty.Register(
            "HydroObject", typeof(HydroObject), typeof(HydroObjectControl), new PropertyMetadata(OnHydroObjectPropertyChanged));

        public static readonly DependencyProperty TimeProperty = DependencyProperty.Register(
            "Time", typeof(DateTimes), typeof(HydroObjectControl), new PropertyMetadata(OnTimesChanged));

        /// <summary>
        /// No default metadata is given, so Sensors and the two commands stay null until set or
        /// bound.
        /// </summary>
        public static readonly DependencyProperty SensorsProperty = DependencyProperty.Register(
            "Sensors", typeof(ICollectionView), typeof(HydroObjectControl));
        
        public static readonly DependencyProperty ClearDatabaseIdentifierCommandProperty = DependencyProperty.Register(
            "ClearDatabaseIdentifierCommand", typeof(ICommand), typeof(HydroObjectControl));

        public static readonly DependencyProperty ResetVariableCommandProperty = DependencyProperty.Register(
            "ResetVariableCommand", typeof(ICommand), typeof(HydroObjectControl));

        /// <summary>
        /// Initializes a new instance of the <see cref="HydroObjectControl" /> class.
        /// </summary>
        public HydroObjectControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Gets a value indicating whether this instance has results.
        /// </summary>
        /// <value><c>true</c> if this instance has results; otherwise, <c>false</c>.</value>
        public bool HasResults
        {
            get
            {
                // Computed on each read. A null Time, or one with no values, counts as having no
                // results.
                return Time != null && Time.Values.Any();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has series.
        /// </summary>
        /// <value><c>true</c> if this instance has series; otherwise, <c>false</c>.</value>
        public bool HasSeries
        {
            get
            {
                // A null HydroObject yields false.
                return HydroObject != null && HydroObject.Series.Any();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has indicators.
        /// </summary>
        /// <value><c>true</c> if this instance has indicators; otherwise, <c>false</c>.</value>
        public bool HasIndicators
        {
            get
            {
                return HydroObject is IHydroObjectWithIndicators;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has variable.
        /// </summary>
        /// <value><c>true</c> if this instance has variable; otherwise, <c>false</c>.</value>
        public bool HasVariable
        {
            get
            {
                return HydroObject is IHydroObjectWithVariable;
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether this instance has a sensor.
        /// </summary>
        /// <value><c>true</c> if this instance has a sensor; otherwise, <c>false</c>.</value>
        public bool HasSensor
        {
            get
            {
                // Tested against a base type, so subclasses count as having a sensor. A null
                // HydroObject yields false.
                return HydroObject is HydroObjectWithSensor;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has a station.
        /// </summary>
        /// <value><c>true</c> if this instance has a station; otherwise, <c>false</c>.</value>
        public bool HasStation
        {
            get
            {
                return HydroObject is HydroObjectWithStation;
            }
        }

        /// <summary>
        /// Gets or sets the hydroobject.
        /// </summary>
        /// <value>The hydro object.</value>
        public HydroObject HydroObject
        {
            // WPF bindings and XAML set the value through SetValue and skip this wrapper. Keep the
            // getter and setter free of other logic, as with the other wrappers here.
            get { return (HydroObject)GetValue(HydroObjectProperty); }
            set { SetValue(HydroObjectProperty, value); }
        }

        /// <summary>
        /// Called when [hydroobject property changed].
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void OnHydroObjectPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // WPF passes the owning object to this static callback, and the instance method does
            // the per-control work.
            var sender = obj as HydroObjectControl;

            if (sender != null)
                sender.OnHydroObjectPropertyChanged();
        }

        private void OnHydroObjectPropertyChanged()
        {
        }

        /// <summary>
        /// Gets or sets the time.
        /// </summary>
        /// <value>The time.</value>
        public DateTimes Time
        {
            get { return (DateTimes)GetValue(TimeProperty); }
            set { SetValue(TimeProperty, value); }
        }

        /// <summary>
        /// Called when [time changed].
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
        private static void OnTimesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var sender = obj as HydroObjectControl;

            if (sender != null)
                sender.OnTimesChanged();
        }

        private void OnTimesChanged()
        {
        }

        /// <summary>
        /// Gets or sets the sensors.
        /// </summary>
        /// <value>The sensors.</value>
        public ICollectionView Sensors
        {
            get { return (ICollectionView)GetValue(SensorsProperty); }
            set { SetValue(SensorsProperty, value); }
        }

        public ICommand ClearDatabaseIdentifierCommand
        {
            get { return (ICommand)GetValue(ClearDatabaseIdentifierCommandProperty); }
            set { SetValue(ClearDatabaseIdentifierCommandProperty, value); }
        }

        public ICommand ResetVariableCommand
        {
            get { return (ICommand)GetValue(ResetVariableCommandProperty); }
            set { SetValue(ResetVariableCommandProperty, value); }
        }

        /// <summary>
        /// Wired by the TextBox style in the XAML to both MouseDoubleClick and GotKeyboardFocus, so
        /// tabbing in, clicking in or double-clicking selects the whole text.
        /// </summary>
        private void SelectAddress(object sender, RoutedEventArgs e)
        {
            TextBox tb = sender as TextBox;

            if (tb != null)
                tb.SelectAll();
        }

        /// <summary>
        /// Runs before the TextBox handles the press. If the box lacks focus, the click is consumed
        /// so the caret placement from the press cannot undo the selection that Focus() triggers
        /// through GotKeyboardFocus. Once the box has focus, clicks pass through and position the
        /// caret normally.
        /// </summary>
        private void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            TextBox tb = sender as TextBox;

            if (tb != null)
                if (!tb.IsKeyboardFocusWithin)
                {
                    e.Handled = true;
                    tb.Focus();
                }
        }
    }
}
