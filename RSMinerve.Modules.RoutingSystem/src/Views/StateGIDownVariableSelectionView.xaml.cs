/*
 * Code-behind that binds a selection control to a new GIVariableSelectionViewModel, the type the
 * other GI selection views also use.
 */
namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    public partial class StateGIDownVariableSelectionView : UserControl {

        /// <summary>
        /// StateGIDownVariableSelectionView
        /// </summary>
        public StateGIDownVariableSelectionView() {
            this.InitializeComponent();
            // Unlike those views, it sets no initial focus after binding.
            this.DataContext = new GIVariableSelectionViewModel();
        }
    }
}
