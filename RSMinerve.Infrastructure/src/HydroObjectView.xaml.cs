/*
 * Makes text boxes in this view select all their text on focus. A mouse press on a text box that
 * lacks keyboard focus is swallowed and focus is set directly, so the click does not place a caret
 * over the selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RSMinerve.Infrastructure
{
    /// <summary>
    /// Interaction logic for HydroObjectView.xaml
    /// </summary>
    public partial class HydroObjectView
    {
        #region Constructors

        public HydroObjectView()
        {
            InitializeComponent();
        }

        #endregion

        #region Private Methods

        private void SelectAddress(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox) textBox.SelectAll();
        }

        private void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            var textbox = sender as TextBox;

            // Only an unfocused text box gets through this check. Once it holds focus, clicks
            // behave normally and can place the caret inside the selected text.
            if (textbox is not {IsKeyboardFocusWithin: false}) return;
            e.Handled = true;
            textbox.Focus();
        }

        #endregion
    }
}
