/*
 * Code-behind for the rule editor view: besides loading its XAML, it closes an open DateTimePicker
 * when a double click lands on a Path shape inside it.
 */
using RSMinerve.Infrastructure.ViewModels;
using RSMinerve.RS.HydroObjects.Base;
using System.Windows.Controls;
using System.Windows.Input;
using Xceed.Wpf.Toolkit;

namespace RSMinerve.Infrastructure.Views
{
    public partial class RuleView : UserControl
    {
        public RuleView()
        {
            InitializeComponent();
        }

        private void DTP_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var dtp = sender as DateTimePicker;
            // Senders that are not a DateTimePicker, and pickers that are closed, are ignored.
            if (dtp != null && dtp.IsOpen)
            {
                if (e.OriginalSource is System.Windows.Shapes.Path)
                {
                    dtp.IsOpen = false;
                }
            };
        }
    }
}
