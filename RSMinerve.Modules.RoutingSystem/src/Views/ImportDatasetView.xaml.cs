/*
 * Code-behind for a dataset import control that binds itself to a new ImportDatasetViewModel once
 * its XAML is loaded.
 */
namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    public partial class ImportDatasetView : UserControl {

        /// <summary>
        /// ImportDatasetView
        /// </summary>
        public ImportDatasetView() {
            this.InitializeComponent();
            // A fresh view model per instance keeps each import control's state separate.
            this.DataContext = new ImportDatasetViewModel();
        }
    }
}
