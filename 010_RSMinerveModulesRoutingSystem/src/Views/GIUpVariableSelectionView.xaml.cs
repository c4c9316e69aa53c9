namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    public class GIUpVariableSelectionView : UserControl, IComponentConnector {

        internal System.Windows.Controls.Button OkButton;
        private bool _contentLoaded;

        /// <summary>
        /// GIUpVariableSelectionView
        /// </summary>
        public GIUpVariableSelectionView() {
            this.InitializeComponent();
            this.DataContext = new GIVariableSelectionViewModel();
            OkButton.Focus();
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RSMinerve.Modules.RoutingSystem;component/views/giupvariableselectionview.xaml" +
                    "", System.UriKind.Relative);

#line 1 "..\..\..\Views\GIUpVariableSelectionView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
            #line hidden
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            if (connectionId == 1) {

#line 9 "..\..\..\Views\GIUpVariableSelectionView.xaml"
                this.OkButton = ((System.Windows.Controls.Button)(target));

#line default
                #line hidden
                return;
            }
            this._contentLoaded = true;
        }
    }
}
