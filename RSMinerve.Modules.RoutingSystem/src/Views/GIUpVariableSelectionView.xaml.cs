/*
 * Code-behind that binds this selection control to a new GIVariableSelectionViewModel, the same
 * type the down variant uses, and focuses its OK button.
 */
namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    public partial class GIUpVariableSelectionView : UserControl {

        /// <summary>
        /// GIUpVariableSelectionView
        /// </summary>
        public GIUpVariableSelectionView() {
            this.InitializeComponent();
            this.DataContext = new GIVariableSelectionViewModel();
            // OkButton is created by InitializeComponent, so this focus call has to stay after it.
            OkButton.Focus();
        }
    }
}
