namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    public class ImportDatasetView : UserControl, IComponentConnector {

        internal System.Windows.Controls.ListBox CbGroup;

        internal System.Windows.Controls.ListBox CbDataset;

        private bool _contentLoaded;

        /// <summary>
        /// ImportDatasetView
        /// </summary>
        public ImportDatasetView() {
            this.InitializeComponent();
            this.DataContext = new ImportDatasetViewModel();
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RSMinerve.Modules.RoutingSystem;component/views/importdatasetview.xaml", System.UriKind.Relative);

#line 1 "..\..\..\Views\ImportDatasetView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
            #line hidden
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 8 "..\..\..\Views\ImportDatasetView.xaml"
            this.CbGroup = ((System.Windows.Controls.ListBox)(target));
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 6 "..\..\..\Views\ImportDatasetView.xaml"
            this.CbDataset = ((System.Windows.Controls.ListBox)(target));
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
