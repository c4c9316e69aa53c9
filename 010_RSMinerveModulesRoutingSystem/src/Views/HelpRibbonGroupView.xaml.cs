namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Ribbon;
    using System.Windows.Markup;
    using Microsoft.Practices.Prism.Regions;
    
    /// <summary>
    /// Interaction logic for HelpRibbonGroupView.xaml
    /// </summary>
    [Export]
    [ViewSortHint("08")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class HelpRibbonGroupView : RibbonGroup, IComponentConnector {

        internal HelpRibbonGroupView Help;

        internal RibbonButton HelpButton;

        private bool _contentLoaded;

        [Import]    
        public IRegionManager RegionManager { get; set; }

        public HelpRibbonGroupView() {
            this.InitializeComponent();
        }

        [DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RSMinerve.Modules.RoutingSystem;component/views/helpribbongroupview.xaml", System.UriKind.Relative);

#line 1 "..\..\..\Views\HelpRibbonGroupView.xaml"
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
            this.Help = ((HelpRibbonGroupView)(target));
            return;
            case 2:
            
            #line 9 "..\..\..\Views\HelpRibbonGroupView.xaml"
            this.HelpButton = ((System.Windows.Controls.Ribbon.RibbonButton)(target));
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
