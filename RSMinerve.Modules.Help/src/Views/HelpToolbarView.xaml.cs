/*
 * A shared ribbon tab for the help. It hides itself when its close button is pressed and returns
 * the workspace to the help view whenever it is selected. The shared view model becomes its
 * DataContext when imported.
 */
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Modules.Help.ViewModels;
using System;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Help.Views
{
    /// <summary>
    /// Interaction logic for HelpToolbarView.xaml
    /// </summary>
    [Export("HelpToolbarView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    [ViewSortHint("09")]
    public partial class HelpToolbarView : RibbonTab
    {
        private static readonly Uri ViewUri = new Uri("/HelpView", UriKind.Relative);

        public HelpToolbarView()
        {
            InitializeComponent();
        }

        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public HelpViewModel ViewModel
        {
            get { return DataContext as HelpViewModel; }
            set { DataContext = value; }
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);
            // Reselecting the tab undoes an earlier close and brings the help page back, even if
            // another view has taken the workspace.
            Visibility = Visibility.Visible;
            RegionManager.RequestNavigate("WorkspaceRegion", ViewUri);
        }

        private void CloseButton_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the tab's layout space.
            Visibility = Visibility.Hidden;
            IsSelected = false;
        }
    }
}
