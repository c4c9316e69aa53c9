/*
 * Hosts the settings view, exported under the name the workspace region is navigated to, as one
 * shared instance whose DataContext is the imported shared settings view model.
 */
using System.ComponentModel.Composition;
using RSMinerve.Modules.Settings.ViewModels;

namespace RSMinerve.Modules.Settings.Views
{
    /// <summary>
    /// Represents the settings view.
    /// </summary>
    [Export("SettingsView"), PartCreationPolicy(CreationPolicy.Shared)]
    public partial class SettingsView
    {
        public SettingsView()
        {
            InitializeComponent();
        }

        [Import]
        public SettingsViewModel ViewModel
        {
            get { return DataContext as SettingsViewModel; }
            set { DataContext = value; }
        }

    }
}
