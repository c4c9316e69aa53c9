/*
 * Code-behind for the report view. MEF creates a new view for each import and injects the shared
 * SolverViewModel, which the ViewModel property stores as the DataContext the XAML binds to.
 */
using System.ComponentModel.Composition;
using System.Windows.Controls;
using RSMinerve.Modules.Solver.ViewModels;

namespace RSMinerve.Modules.Solver.Views
{

    /// <summary>
    /// Interaction logic for ReportView.xaml
    /// </summary>
    [Export]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class ReportView : UserControl
    {
        public ReportView()
        {
            InitializeComponent();
        }

        [Import]
        public SolverViewModel ViewModel
        {
            get { return DataContext as SolverViewModel; }
            set { DataContext = value; }
        }

    }
}
