/*
 * Hosts a ListBox in a Popup under the text box. Each new ItemsSource is shown in the list and
 * opens the popup when the box has keyboard focus and there is at least one item. The Down key
 * moves focus into the list. There, Enter or a left click writes the list's selection to
 * SelectedItem and closes the popup, while Escape closes it without choosing.
 */
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace RSMinerve.ACTB
{
    /// <summary>
    /// A text box that lists the matches of its text (ItemsSource, refreshed by the bound view model as the text
    /// changes) in a drop-down; choosing one (click, or arrows and Enter) sets SelectedItem.
    /// </summary>
    public class AutoCompleteTextBox : TextBox
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            "ItemsSource", typeof(IEnumerable), typeof(AutoCompleteTextBox), new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Binds two-way by default, so a chosen item reaches the view model without Mode=TwoWay in
        /// XAML.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            "SelectedItem", typeof(object), typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(
            "DisplayMemberPath", typeof(string), typeof(AutoCompleteTextBox), new PropertyMetadata(null, OnDisplayMemberPathChanged));

        private readonly ListBox list = new ListBox { MaxHeight = 200, MinWidth = 150 };
        private readonly Popup popup;

        public AutoCompleteTextBox()
        {
            // StaysOpen false closes the popup when the user clicks outside it.
            popup = new Popup { Child = list, PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
            // Button-up comes after the ListBox has selected the clicked item on button-down, so
            // Choose sees the new selection.
            list.PreviewMouseLeftButtonUp += (s, e) => Choose();
            list.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) Choose();
                if (e.Key == Key.Escape) popup.IsOpen = false;
            };
        }

        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }

        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (AutoCompleteTextBox)d;
            box.list.ItemsSource = box.ItemsSource;
            // An empty or null source closes the popup instead of showing an empty list.
            box.popup.IsOpen = box.IsKeyboardFocusWithin && box.ItemsSource != null && box.ItemsSource.Cast<object>().Any();
        }

        private static void OnDisplayMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((AutoCompleteTextBox)d).list.DisplayMemberPath = (string)e.NewValue;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Down && popup.IsOpen && list.Items.Count > 0)
            {
                // Selecting the first item and focusing its container hands the keys to the list's
                // KeyDown handler; marking the key handled stops the text box from acting on Down
                // itself.
                list.SelectedIndex = 0;
                ((UIElement)list.ItemContainerGenerator.ContainerFromIndex(0))?.Focus();
                e.Handled = true;
            }
        }

        private void Choose()
        {
            if (list.SelectedItem == null) return;
            // Choosing the same item again still reaches the bound view model (it may have moved away from it).
            if (Equals(SelectedItem, list.SelectedItem)) SetCurrentValue(SelectedItemProperty, null);
            // SetCurrentValue changes the value while leaving a binding on SelectedItem in place.
            SetCurrentValue(SelectedItemProperty, list.SelectedItem);
            popup.IsOpen = false;
        }
    }
}
