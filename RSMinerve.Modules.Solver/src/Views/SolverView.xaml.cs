/*
 * Code-behind for the solver settings view. MEF creates a new view for each import and injects the
 * shared SolverViewModel as its DataContext, and one handler adjusts how date-time pickers close.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel.Composition;
using System.Windows.Controls.Primitives;
using Xceed.Wpf.Toolkit;
using RSMinerve.Modules.Solver.ViewModels;

namespace RSMinerve.Modules.Solver.Views
{

    /// <summary>
    /// Interaction logic for SolverView.xaml
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class SolverView : UserControl
    {
        public SolverView()
        {
            InitializeComponent();
        }

        [Import]
        public SolverViewModel ViewModel
        {
            get { return DataContext as SolverViewModel; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Closes an open DateTimePicker popup on a double-click only when the click's original
        /// source is a Path shape. Any other source, a closed picker, or a sender that is not a
        /// picker is ignored.
        /// </summary>
        private void DTP_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            DateTimePicker DateTimePicker = sender as DateTimePicker;
            if (DateTimePicker != null)
            {
                if (DateTimePicker.IsOpen == true)
                {
                    if (e.OriginalSource is System.Windows.Shapes.Path)
                    {
                        DateTimePicker.IsOpen = false;
                    }
                }
            }
        }
    }
}
