namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using RSMinerve.Modules.RoutingSystem.ViewModels;
    
    public class ExportDatasetView : UserControl, IComponentConnector {

        internal System.Windows.Controls.TextBox TbDatasetName;

        internal System.Windows.Controls.CheckBox ChbSelection;

        internal System.Windows.Controls.ComboBox CbSelection;

        internal System.Windows.Controls.RadioButton RbNewGroup;

        internal System.Windows.Controls.TextBox TbGroupName;

        internal System.Windows.Controls.RadioButton RbSelectGroup;

        internal System.Windows.Controls.ListBox CbGroup;

        private bool _contentLoaded;

        /// <summary>
        /// ExportDatasetView
        /// </summary>
        public ExportDatasetView() {
            this.InitializeComponent();
            this.DataContext = new ExportDatasetViewModel();
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RSMinerve.Modules.RoutingSystem;component/views/exportdatasetview.xaml", System.UriKind.Relative);

#line 1 "..\..\..\Views\ExportDatasetView.xaml"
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
            
            #line 8 "..\..\..\Views\ExportDatasetView.xaml"
            this.TbDatasetName = ((System.Windows.Controls.TextBox)(target));
            
            #line default
            #line hidden
            return;
            case 2:
            
            #line 9 "..\..\..\Views\ExportDatasetView.xaml"
            this.ChbSelection = ((System.Windows.Controls.CheckBox)(target));
            
            #line default
            #line hidden
            return;
            case 3:
            
            #line 10 "..\..\..\Views\ExportDatasetView.xaml"
            this.CbSelection = ((System.Windows.Controls.ComboBox)(target));
            
            #line default
            #line hidden
            return;
            case 4:
            
            #line 14 "..\..\..\Views\ExportDatasetView.xaml"
            this.RbNewGroup = ((System.Windows.Controls.RadioButton)(target));
            
            #line default
            #line hidden
            return;
            case 5:
            
            #line 17 "..\..\..\Views\ExportDatasetView.xaml"
            this.TbGroupName = ((System.Windows.Controls.TextBox)(target));
            
            #line default
            #line hidden
            return;
            case 6:
            
            #line 18 "..\..\..\Views\ExportDatasetView.xaml"
            this.RbSelectGroup = ((System.Windows.Controls.RadioButton)(target));
            
            #line default
            #line hidden
            return;
            case 7:
            
            #line 22 "..\..\..\Views\ExportDatasetView.xaml"
            this.CbGroup = ((System.Windows.Controls.ListBox)(target));
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
