/*
 * Code-behind for a links control bound to a new LinksViewModel, opening with focus on its OK
 * button.
 */
namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;

    public partial class LinksView : UserControl {

        /// <summary>
        /// LinksView
        /// </summary>
        public LinksView() {
            this.InitializeComponent();
            this.DataContext = new LinksViewModel();
            // Must follow InitializeComponent, which creates OkButton.
            OkButton.Focus();
        }
    }
}
