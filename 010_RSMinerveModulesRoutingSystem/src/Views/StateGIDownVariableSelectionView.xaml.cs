namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    public class StateGIDownVariableSelectionView : UserControl, IComponentConnector {

        private bool _contentLoaded;

        /// <summary>
        /// StateGIDownVariableSelectionView
        /// </summary>
        public StateGIDownVariableSelectionView() {
            this.InitializeComponent();
            this.DataContext = new GIVariableSelectionViewModel();
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RSMinerve.Modules.RoutingSystem;component/views/stategidownvariableselectionview.xa" +
                    "ml", System.UriKind.Relative);

#line 1 "..\..\..\Views\StateGIDownVariableSelectionView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
            #line hidden
        }
        
        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            this._contentLoaded = true;
        }
    }
}
