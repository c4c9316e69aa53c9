/*
 * Edits one TimeSeriesData as a list of date and value rows. The grid's ItemsSource is bound to
 * its own Collection of EditablePoint wrappers. OnTimeSeriesChanged rebuilds that collection from
 * TimeSeries, while OnCollectionChanged and OnItemChanged write each add, remove, replace, reset
 * and cell edit back into TimeSeries. Handlers are detached before a rebuild so the rebuild is not
 * written back. Copy writes tab-separated lines; Paste reads lines of date and value split by a
 * tab or a semicolon and adds them to TimeSeries. Keyboard shortcuts and the Clear, Cut, Copy and
 * Paste menu items call the same methods.
 */
using RSMinerve.Base;
using RSMinerve.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace RSMinerve.Modules.Database.Controls
{
    /// <summary>
    /// Collection holds the rows the grid shows, and TimeSeries is the store those rows are
    /// mirrored into.
    /// </summary>
    public class TimeSeriesDataGrid : DataGrid
    {

        #region Constructors
        public TimeSeriesDataGrid()
        {
            // Starts with an empty collection so the grid has a source before TimeSeries is set.
            // OnTimeSeriesChanged later replaces this instance.
            Collection = new ObservableCollection<EditablePoint>();

            // Collection is a plain property with no change notification. When it is replaced, the
            // binding does not follow by itself, so OnTimeSeriesChanged calls UpdateTarget on this
            // binding.
            Binding bind = new Binding("Collection")
            {
                RelativeSource = RelativeSource.Self,
                Mode= BindingMode.OneWay,
            };
            SetBinding(DataGrid.ItemsSourceProperty, bind);
            Collection.CollectionChanged += OnCollectionChanged;

            MenuItem clearmenu = new MenuItem() { Header = "Clear" };
            clearmenu.Click += ClearMenuItem_Click;

            MenuItem cutmenu = new MenuItem() { Header = "Cut" };
            cutmenu.Click += CutMenuItem_Click;

            MenuItem copymenu = new MenuItem() { Header = "Copy" };
            copymenu.Click += CopyMenuItem_Click;

            MenuItem pastemenu = new MenuItem() { Header = "Paste" };
            pastemenu.Click += PasteMenuItem_Click;

            // Each menu item calls the same private method as its keyboard shortcut.
            ContextMenu = new ContextMenu();
            ContextMenu.Items.Add(clearmenu);
            ContextMenu.Items.Add(cutmenu);
            ContextMenu.Items.Add(copymenu);
            ContextMenu.Items.Add(pastemenu);



        }
        #endregion

        #region Properties
        /// <summary>
        /// The setter is private; only OnTimeSeriesChanged assigns a new collection after
        /// construction.
        /// </summary>
        public ObservableCollection<EditablePoint> Collection { get; private set; }
        #endregion

        #region Dependency properties

        /// <summary>
        /// Any new value, null included, rebuilds Collection through OnTimeSeriesChanged.
        /// </summary>
        public static readonly DependencyProperty TimeSeriesProperty = DependencyProperty.Register(
            "TimeSeries", typeof(TimeSeriesData), typeof(TimeSeriesDataGrid), new FrameworkPropertyMetadata(OnTimeSeriesChanged));

        public TimeSeriesData TimeSeries
        {
            get { return (TimeSeriesData)GetValue(TimeSeriesProperty); }
            set { SetValue(TimeSeriesProperty, value); }
        }

        #endregion

        #region Private methods

        private static void OnTimeSeriesChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            if (obj is TimeSeriesDataGrid grid)
            {
                grid.OnTimeSeriesChanged();
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Gives a new row a date continuing the existing spacing. The code reads Collection[count
        /// - 2] as the last existing point and Collection[count - 3] as the one before it. For
        /// example, with 00:00 and 06:00 followed by the new row, count is 3 and the new date is
        /// 06:00 + 6 h = 12:00. With one earlier point it adds one hour; otherwise it uses the
        /// current UTC date at midnight.
        /// </summary>
        protected override void OnInitializingNewItem(InitializingNewItemEventArgs e)
        {
            if (e is null) {
                throw new ArgumentNullException("e");
            }

            int count = Collection.Count;
            if (count > 2)
            {
                ((EditablePoint)e.NewItem).Date = Collection[count - 2].Date.Add(Collection[count - 2].Date - Collection[count - 3].Date);
            }
            else if (count == 2)
            {
                ((EditablePoint)e.NewItem).Date = Collection[count - 2].Date.AddHours(1);
            }
            else
            {
                ((EditablePoint)e.NewItem).Date = DateTime.UtcNow.Date;
            }
            // The date is set before the base call, so the row starts with the computed date.
            base.OnInitializingNewItem(e);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {

            if (e is null) {
                throw new ArgumentNullException("e");
            }

            // Ctrl+X, Ctrl+C and Ctrl+V call this class's clipboard methods and are marked handled
            // before the base call.
            if (e.Key == Key.X && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Cut();
                e.Handled = true;
            }
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Copy();
                e.Handled = true;
            }
            if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                Paste();
                e.Handled = true;
            }
            

            base.OnKeyDown(e);
        }
        /// <summary>
        /// Replaces the DataGrid's built-in copy output with the two-column format made by Copy.
        /// </summary>
        protected override void OnExecutedCopy(ExecutedRoutedEventArgs args)
        {
            Copy();
        }
        /// <summary>
        /// When every row is selected, the collection is cleared with one Reset instead of a Remove
        /// for each row.
        /// </summary>
        protected override void OnExecutedDelete(ExecutedRoutedEventArgs e)
        {
            if (SelectedItems.Count == Items.Count)
            {
                Clear();
                return;
            }
            base.OnExecutedDelete(e);
        }
        /// <summary>
        /// Clear raises Reset. If the handler is attached, OnCollectionChanged then empties
        /// TimeSeries and refills it from the now empty collection.
        /// </summary>
        private void Clear()
        {
            Collection.Clear();
        }
        private void Cut()
        {
            // The selection is copied first, so removing rows does not change what goes to the
            // clipboard.
            Copy();
            if (SelectedItems.Count != Collection.Count)
            {
                // The selection is copied into a list because each Remove can change SelectedItems
                // while it is being read.
                List<EditablePoint> points = SelectedItems.OfType<EditablePoint>().ToList();
                foreach (EditablePoint point in points)
                {
                    Collection.Remove(point);
                }
            }
            else
            {
                Clear();
            }
        }
        /// <summary>
        /// Writes the selected points sorted by date, one "date&lt;TAB&gt;value" line each, with
        /// both parts formatted by ToInvariantString.
        /// </summary>
        private void Copy()
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (EditablePoint point in SelectedItems.OfType<EditablePoint>().OrderBy(p => p.Date))
            {
                stringBuilder.Append(point.Date.ToInvariantString());
                stringBuilder.Append("\t");
                stringBuilder.AppendLine(point.Value.ToInvariantString());
            }
            Clipboard.Clear();
            Clipboard.SetText(stringBuilder.ToString());
            
        }
        /// <summary>
        /// The inner try rebuilds the rows even when a line fails, so lines added before the
        /// failure still show; it then wraps the error. The outer try shows any error in a message
        /// box and rethrows it to the caller.
        /// </summary>
        private void Paste()
        {
            try
            {
                // An empty clipboard raises an error that reaches the outer catch and its message
                // box.
                if (!Clipboard.ContainsText()) throw new InvalidOperationException("Clipboard is empty");

                try
                {
                    //split the text into rows on the carriage return character and then each row on the tab or ; characters
                    char[] delimiters = { '\t', Convert.ToChar(";") };
                    // Line feeds are removed and the text is split on carriage returns. For
                    // example, "d1\tv1\r\nd2;v2\r\n" gives "d1\tv1", "d2;v2" and a trailing empty
                    // string. The empty string yields one field and is skipped. Fields after the
                    // second are ignored.
                    string[] arrDelta = Clipboard.GetText().Replace("\n", "").Split('\r');

                    // go through each row (a pair of date and value)

                    foreach (string sattr in arrDelta)
                    {
                        //split the row on the delimiters
                        string[] arrAttr = sattr.Split(delimiters);
                        //make sure the array has at least 2 values in it

                        if (arrAttr.Length > 1)
                        {
                            //sAttr[0] = Date
                            //sAttr[1] = value
                            TimeSeries.Add(arrAttr[0].DateFromInvariantString(), arrAttr[1].SingleFromInvariantString());
                        }
                    }

                    // Pasted points go straight into TimeSeries and bypass Collection, so the rows
                    // are rebuilt from TimeSeries.
                    OnTimeSeriesChanged();
                }
                catch (Exception ex)
                {
                    OnTimeSeriesChanged();

                    throw new InvalidOperationException("Paste failed. All values are not pasted.\n" + ex.Message, ex);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RS MINERVE", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK, MessageBoxOptions.ServiceNotification);
                throw;
            }

        }

        private void OnTimeSeriesChanged()
        {
            // Detaches from the current collection and its points first, so dropping or clearing
            // them writes nothing into TimeSeries.
            Collection.CollectionChanged -= OnCollectionChanged;
            foreach (EditablePoint editablepoint in Collection)
            {
                editablepoint.EditablePointChanged -= OnItemChanged;
            }


            // With the handlers already detached, Clear here only empties the rows and leaves the
            // store alone.
            if (TimeSeries == null)
            {
                Clear();
                return;
            }
            List<EditablePoint> points = new List<EditablePoint>();
            // Creates one wrapper for each entry in TimeSeries, in the order TimeSeries yields
            // them, and attaches each wrapper's change handler.
            foreach (EditablePoint editablepoint in TimeSeries.Select(point => new EditablePoint
            {
                Date = point.Key,
                Value = point.Value
            }))
            {
                editablepoint.EditablePointChanged += OnItemChanged;
                points.Add(editablepoint);
            }

            // The new collection is subscribed only after it is filled, so the initial items raise
            // no Add and are not written back into TimeSeries.
            Collection = new ObservableCollection<EditablePoint>(points);
            Collection.CollectionChanged += OnCollectionChanged;

            var bindingExpression = BindingOperations.GetBindingExpression(this, ItemsSourceProperty);
            bindingExpression?.UpdateTarget();
        }

        /// <summary>
        /// Mirrors each change of Collection into TimeSeries, keyed by date. Actions without a
        /// case, such as Move, change nothing in TimeSeries.
        /// </summary>
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {

                case NotifyCollectionChangedAction.Add:
                    {
                        foreach (EditablePoint editablepoint in e.NewItems.OfType<EditablePoint>())
                        {
                            editablepoint.EditablePointChanged += OnItemChanged;
                            TimeSeries.Add(new KeyValuePair<DateTime, float>(editablepoint.Date, editablepoint.Value));

                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Remove:
                    {
                        foreach (EditablePoint editablepoint in e.OldItems.OfType<EditablePoint>())
                        {
                            editablepoint.EditablePointChanged -= OnItemChanged;
                            TimeSeries.Remove(editablepoint.Date);
                        }
                        break;
                    }
                case NotifyCollectionChangedAction.Replace:

                    {
                        // For Replace, new items are attached and added before old items are
                        // detached and removed.
                        foreach (EditablePoint editablepoint in e.NewItems.OfType<EditablePoint>())
                        {
                            editablepoint.EditablePointChanged += OnItemChanged;
                            TimeSeries.Add(new KeyValuePair<DateTime, float>(editablepoint.Date, editablepoint.Value));

                        }

                        foreach (EditablePoint editablepoint in e.OldItems.OfType<EditablePoint>())
                        {
                            editablepoint.EditablePointChanged -= OnItemChanged;
                            TimeSeries.Remove(editablepoint.Date);
                        }
                        break;
                    }
                // TimeSeries is emptied and rebuilt from the current rows. If two distinct points
                // share a date, ToDictionary throws an ArgumentException.
                case NotifyCollectionChangedAction.Reset:
                    {
                        foreach (EditablePoint editablepoint in Collection)
                        {
                            // After Clear the collection is empty, so this loop attaches nothing.
                            editablepoint.EditablePointChanged += OnItemChanged;
                        }

                        TimeSeries.Clear();
                        SortedList<DateTime, float> points = new SortedList<DateTime, float>(Collection
                            .Distinct()
                            .OrderBy(x => x.Date)
                            .ToDictionary(p => p.Date, p => p.Value));

                        TimeSeries.Add(points);

                        break;
                    }
            }

        }

        /// <summary>
        /// A non-null OldDate means the date changed: the entry is removed under the old key and
        /// added under the new one. For example, a point with value 5 moved from 01:00 to 02:00
        /// becomes remove 01:00, then add 02:00 = 5. A null OldDate means only the value changed,
        /// and the indexer overwrites it at the same date.
        /// </summary>
        private void OnItemChanged(object sender, EditablePointChangedEventArgs e)
        {
            if (e.OldDate != null)
            {
                TimeSeries.Remove(e.OldDate.Value);
                EditablePoint point = (EditablePoint)sender;
                TimeSeries.Add(point.Date, point.Value);
            }
            else
            {
                EditablePoint point = (EditablePoint)sender;
                TimeSeries[point.Date] = point.Value;
            }
        }
        #endregion

        #region Eventhandlers

        /// <summary>
        /// The menu handlers call the same methods as the keyboard shortcuts.
        /// </summary>
        private void ClearMenuItem_Click(object sender, EventArgs e)
        {
            Clear();
        }
        private void CutMenuItem_Click(object sender, EventArgs e)
        {
            Cut();
        }
        private void CopyMenuItem_Click(object sender, EventArgs e)
        {
            Copy();
        }
        private void PasteMenuItem_Click(object sender, EventArgs e)
        {
            Paste();
        }
        #endregion

    }

    /// <summary>
    /// Holds event arguments for the EditablePointChanged event.
    /// </summary>
    public class EditablePointChangedEventArgs : EventArgs
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="oldDate"> The date as it was before
        /// it was changed in case the date was the property that was changed.
        /// Keep in mind that the property that was changed is not allways the Date
        /// so oldDate can be null.
        /// </param>
        public EditablePointChangedEventArgs(DateTime? oldDate)
        {
            OldDate = oldDate;
        }
        #endregion

        #region Properties

        /// <summary>
        /// The date as it was before it was changed in case the
        /// date was the property that was changed.
        /// Keep in mind that the property that was changed is not  
        /// allways the Date so oldDate can be null.
        /// </summary>
        public DateTime? OldDate { get; private set; }
        #endregion
    }
    /// <summary>
    /// Wraps one date and value pair. It raises EditablePointChanged only when a value actually
    /// changes; a Date change passes the previous date, and a Value change passes null.
    /// </summary>
    public class EditablePoint
    {

        #region Fields

        private DateTime date;
        private float pointValue;
        #endregion

        /// <summary>
        /// Contructor.
        /// </summary>
        public EditablePoint()
        {
            // The fields are set directly, so building a point raises no change event.
            date = default(DateTime);
            pointValue = 0;
        }

        #region Events

        #region EditablePointChanged event

        /// <summary>
        /// Delegate to handle the EditablePointChanged event.
        /// </summary>
        public delegate void EditablePointChangedEventHandler(object sender,
            EditablePointChangedEventArgs e);

        /// <summary>
        /// Occurs when either Date or Value is changed.
        /// </summary>
        public event EditablePointChangedEventHandler EditablePointChanged;
        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets Date.
        /// </summary>
        public DateTime Date
        {

            get { return date; }

            set
            {
                // Setting the same date raises nothing, so OnItemChanged does not remove and
                // re-add an unchanged key.
                if (date != value)
                {
                    DateTime? oldDate = date;
                    date = value;

                    // The event is raised after the field is updated, so a handler reading
                    // sender.Date sees the new date while OldDate holds the previous one.
                    EditablePointChanged?.Invoke(this, new EditablePointChangedEventArgs(oldDate));
                }
            }
        }


        /// <summary>
        /// Gets or sets Value.
        /// </summary>
        public float Value
        {

            get { return pointValue; }

            set
            {
                // With float comparison, assigning NaN always counts as a change, because NaN !=
                // NaN is true.
                if (pointValue != value)
                {
                    pointValue = value;

                    EditablePointChanged?.Invoke(this, new EditablePointChangedEventArgs(null));
                }
            }
        }

        #endregion
    }
}
