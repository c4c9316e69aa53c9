/*
 * Hosts the calibrator workspace content as one shared MEF part. Its data context is the imported
 * CalibratorViewModel, and its contract name matches the /CalibratorView path used by the entry
 * views.
 */
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using RSMinerve.Modules.Expert.Calibrator.ViewModels;

namespace RSMinerve.Modules.Expert.Calibrator.Views
{
    /// <summary>
    /// Interaction logic for CalibratorView.xaml
    /// </summary>
    [Export("CalibratorView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class CalibratorView : UserControl
    {
        [Import]
        public CalibratorViewModel ViewModel
        {
            get { return DataContext as CalibratorViewModel; }
            set { DataContext = value; }
        }

        public CalibratorView()
        {
            InitializeComponent();
        }
    }
}
