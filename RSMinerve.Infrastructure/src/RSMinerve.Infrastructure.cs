using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Practices.Prism.Interactivity;

//////////////////////////////////////////////////
namespace RSMinerve.Infrastructure
{
    using Microsoft.Practices.Prism.PubSubEvents;
    using RSMinerve.Infrastructure;
    using System.ComponentModel.Composition;

    /// <summary>
    /// This class allows the "hosting" project to declare what the name of the view is 
    /// and in what region it should be placed.
    /// 
    /// In your module:
    /// 
    /// [ViewExport("ModuleAView", RegionName = RegionNames.ContentRegion)]
    /// partial class ModuleAView : UserControl, IModuleAView
    /// {
    /// }
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    [MetadataAttribute]
    public sealed class ViewExportAttribute : ExportAttribute, IViewRegionRegistration
    {
        #region Fields

    

        /// <summary>
        /// MetadataAttribute turns the public properties into export metadata, and
        /// IViewRegionRegistration is the view through which importers read RegionName. If
        /// RegionName is never set, it is null.
        /// </summary>
        string regionName;

        #endregion

        #region Constructors

        /// <summary>
        /// Constructs the attribute instance.
        /// </summary>
        public ViewExportAttribute()
            : base(typeof(object))
        {
        }

        /// <summary>
        /// Constructs the attribute instance using the supplied view name.
        /// </summary>
        /// <param name="viewName">The name of the view.</param>
        public ViewExportAttribute(string viewName)
            : base(viewName, typeof(object))
        {
        }


        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the name of the view.
        /// </summary>
        /// <value>The name of the view.</value>
        public string ViewName { get { return this.ContractName; } }

        /// <summary>
        /// Gets or sets the name of the region that where the view should be injected into.
        /// </summary>
        /// <value>The name of the region.</value>
        public string RegionName { get => this.regionName; set => this.regionName = value; }

        #endregion

    }

}
//////////////////////////////////////////////////////////////
namespace RSMinerve.Infrastructure.Controls
{
    using System.Windows;
    using RSMinerve.RS.HydroObjects.Base;

    /// <summary>
    /// Interaction logic for ParametersGrid.xaml
    /// </summary>
    public partial class ParametersGrid
    {
        /// <summary>
        /// Parameters
        /// </summary>
        public static readonly DependencyProperty ParametersProperty =
            DependencyProperty.Register("Parameters", typeof(Parameters), typeof(ParametersGrid),
                new PropertyMetadata(OnParametersPropertyChanged));

        /// <summary>
        /// Initializes a new instance of the <see cref="ParametersGrid"/> class.
        /// </summary>
        public ParametersGrid()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets or sets the parameters.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public Parameters Parameters
        {
            get
            {
                // This returns null until Parameters is set.
                return (Parameters)GetValue(ParametersProperty);
            }
            set
            {
                SetValue(ParametersProperty, value);
            }
        }

        /// <summary>
        /// Called when [parameters property changed].
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnParametersPropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var grid = obj as ParametersGrid;

            // The callback is registered only for ParametersGrid, so the check guards only against
            // being invoked for another type.
            if (grid != null)
                grid.OnParametersPropertyChanged();
        }

        /// <summary>
        /// Called when [parameters property changed].
        /// </summary>
        private void OnParametersPropertyChanged()
        {
            // Assigning ItemsSource directly makes Parameters the grid's only item source. A null
            // Parameters leaves the grid empty.
            ParametersDataGrid.ItemsSource = Parameters;
        }

        /// <summary>
        /// Handles the OnLoaded event of the ParametersDataGrid control.
        /// Ensures that datagrid updates its items source consistently with its internal state
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ParametersDataGrid_OnLoaded(object sender, RoutedEventArgs e)
        {
            // This acts only when ItemsSource carries a binding. OnParametersPropertyChanged sets
            // ItemsSource as a local value, which replaces any such binding, so afterwards this
            // finds none.
            BindingExpression expression = this.ParametersDataGrid.GetBindingExpression(ItemsControl.ItemsSourceProperty);
            if (expression != null)
            {
                expression.UpdateTarget();
            }
        }
    }
}
////////////////////////////////////////////////////////////////////
namespace RSMinerve.Infrastructure.Helpers
{
    using System.Windows;

    /// <summary>
    /// This class is custom PopupWindowAction, which sets ResizeMode property of window to NoResize.
    /// Window will have fixed size depending of it's content
    /// </summary>
    /// <seealso cref="Microsoft.Practices.Prism.Interactivity.PopupWindowAction" />
    public class CustomPopupWindowAction : PopupWindowAction
    {
        /// <summary>
        /// Returns a reference to the window to use.
        /// </summary>
        /// <param name="notification">The notification.</param>
        /// <returns></returns>
        protected override Window GetWindow(Microsoft.Practices.Prism.Interactivity.InteractionRequest.INotification notification)
        {
            // The base action creates and configures the window first, and the size settings are
            // applied on top of that.
            Window window = base.GetWindow(notification);
            window.ResizeMode = ResizeMode.NoResize;
            // Combined with NoResize, the window takes its size from its content, and the user
            // cannot change it.
            window.SizeToContent = SizeToContent.WidthAndHeight;

            return window;
        }
    }
}
/////////////////////////////////////////////////
namespace RSMinerve.Infrastructure
{
    using Microsoft.Practices.Prism.PubSubEvents;

    /// <summary>
    /// StatusNotificationEventArgs class
    /// </summary>
    /// <seealso cref="PubSubEvent{RSMinerve.Infrastructure.StatusNotification}" />
    /// <seealso cref="RSMinerve.Infrastructure.StatusNotification" />
    public class StatusNotificationEventArgs : PubSubEvent<StatusNotification>
    {
    }
}
///////////////////////////////////////////////////
namespace RSMinerve.Infrastructure
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// DataGridContextHelper
    /// </summary>
    public class DataGridContextHelper
    {
        static DataGridContextHelper()
        {
            // DataGridColumn is not part of the visual tree and inherits no DataContext. Adding it
            // as an owner of DataContextProperty lets a column hold one of its own.
            DependencyProperty dataContextProperty =
                FrameworkElement.DataContextProperty.AddOwner(typeof(DataGridColumn));

            // Overriding DataContext metadata for DataGrid keeps the Inherits option and adds
            // OnDataContextChanged. This static constructor runs only when DataGridContextHelper
            // is first touched, so grids are covered only after something references this class.
            FrameworkElement.DataContextProperty.OverrideMetadata(
                typeof(DataGrid),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.Inherits,
                    OnDataContextChanged));
        }

        /// <summary>
        /// Handles changing DataContext of DataGrid
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        public static void OnDataContextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dataGrid = d as DataGrid;
            if (dataGrid != null)
            {
                foreach (DataGridColumn column in dataGrid.Columns)
                {
                    // Only columns present at the moment of the change get the new DataContext. A
                    // column added later gets none until the grid's DataContext changes again.
                    column.SetValue(FrameworkElement.DataContextProperty, e.NewValue);
                }
            }
        }
    }
}
/////////////////////////////////////////////////
namespace RSMinerve.Infrastructure
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// SelectedItemsHelper
    /// </summary>
    public sealed class SelectedItemsHelper
    {
        #region static

        /// <summary>
        /// SelectedItems
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty =
          DependencyProperty.RegisterAttached("SelectedItems", typeof(System.Collections.IList), typeof(SelectedItemsHelper),
          new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSelectedItemsChanged)));
        #endregion

        /// <summary>
        /// Prevents a default instance of the <see cref="SelectedItemsHelper"/> class from being created.
        /// </summary>
        private SelectedItemsHelper()
        {
        }

        #region SelectedItemsProperty

        /// <summary>
        /// Gets the selected items.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <returns>IList.</returns>
        public static IList GetSelectedItems(DependencyObject d)
        {
            return (IList)d.GetValue(SelectedItemsProperty);
        }

        /// <summary>
        /// Sets the selected items.
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="value">The value.</param>
        public static void SetSelectedItems(DependencyObject d, IList value)
        {
            d.SetValue(SelectedItemsProperty, value);
        }

        /// <summary>
        /// Called when [selected items changed].
        /// </summary>
        /// <param name="d">The d.</param>
        /// <param name="e">The <see cref="DependencyPropertyChangedEventArgs"/> instance containing the event data.</param>
        private static void OnSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // This is a hard cast, so attaching SelectedItems to anything that is not a ListBox
            // throws InvalidCastException. ListView derives from ListBox and is accepted.
            ListBox listbox = (ListBox)d;

            ReSetSelectedItems(listbox); // initialize SelectedItems

            // Every change of the attached value adds another SelectionChanged handler, and none
            // is ever removed. Setting it twice on one ListBox makes each selection change resync
            // twice.
            listbox.SelectionChanged += ReSetSelectedItems; // respond to changes in the listbox's SelectedItems
        }

        /// <summary>
        /// Re sets the selected items.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private static void ReSetSelectedItems(object sender, EventArgs e)
        {
            ListBox listbox = (ListBox)sender;
            // This adapts the SelectionChanged signature to the ListBox overload, so every change
            // rebuilds the bound collection in full.
            ReSetSelectedItems(listbox);
        }

        /// <summary>
        /// Bind the SelectedItems member of a ListBox to a collection on the view model, and keep them synchronised.
        /// Currently there can only be one such collection bound in this manner to a ListBox at a given time.
        /// 
        /// <ListView ...
        ///   helpers:SelectedItemsHelper.SelectedItems="{Binding Path=TragetVariableType, Mode=OneWayToSource}">
        /// </summary>
        /// <param name="listbox"></param>
        private static void ReSetSelectedItems(ListBox listbox)
        {
            // Nothing is bound when this is null, and the ListBox selection is then left
            // unmirrored.
            IList items = GetSelectedItems(listbox);
            if (items != null)
            {
                // The bound collection is emptied and refilled in place rather than replaced. It
                // must therefore accept Clear and Add, since a read-only or fixed-size IList
                // throws NotSupportedException. Observers see one reset followed by one add per
                // selected item.
                items.Clear();

                if (listbox.SelectedItems != null)
                {
                    foreach (object item in listbox.SelectedItems)
                        items.Add(item);
                }
            }
        }
        #endregion
    }
}
////////////////////////////////////
namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// IRegionRegistration interface
    /// </summary>
    public interface IViewRegionRegistration
    {
        /// <summary>
        /// Gets the name of the region.
        /// </summary>
        /// <value>The name of the region.</value>
        string RegionName { get; }
    }
}
