namespace RSMinerve.Modules.RoutingSystem.Views {
    using System.ComponentModel.Composition;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Markup;
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Diagram;
    
    /// <summary>
    /// Routing System view with Tools building operation on the edditing environement.
    /// </summary>
    [Export("RoutingSystemView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class RoutingSystemView : UserControl, IPartImportsSatisfiedNotification, IComponentConnector {

        private const double leftMinimizedWidth = 25;

        private const double rightMinimizedWidth = 25;

        internal RoutingSystemView RoutingSystemControl;

        internal Grid MainGrid;

        internal Expander LeftExpander;

        internal ItemsControl HydrologyItemsControl;

        internal ItemsControl RiverItemsControl;

        internal ItemsControl StandardItemsControl;

        internal ItemsControl InfrastructureItemsControl;

        internal ContentControl SolverControl;

        internal GridSplitter GridSplitterLeft;

        internal RSMinerve.Controls.RSScrollViewer ScrollViewer;

        internal DiagramCanvas DiagramCanvas;

        internal RSMinerve.Modules.EditingTool.Views.EditingToolView RSBottom;

        internal GridSplitter GridSplitterRight;

        internal Expander RightExpander;

        internal Grid RightGrid;

        internal RSMinerve.ACTB.AutoCompleteTextBox SearchBox;

        internal ContentControl ModelPanel;

        internal ContentControl ReportControl;

        internal ContentControl ConnectionPanel;

        internal RSMinerve.Infrastructure.HydroObjectView ObjectPanel;

        private bool _contentLoaded;

        private double leftExpandedWidth = 300;

        private double rightExpandedWidth = 300;

        /// <summary>
        /// Initializes a new instance of the <see cref="RoutingSystemView"/> class.
        /// </summary>
        public RoutingSystemView() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets or sets Region manager obj.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Gets or sets Region view model.
        /// </summary>
        [Import]
        public ViewModels.RoutingSystemViewModel ViewModel
        {
            get
            {
                return this.DataContext as ViewModels.RoutingSystemViewModel;
            }

            set
            {
                this.DataContext = value;
            }
        }

        /// <summary>
        /// Left Expander Collapsed event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event argument.</param>
        private void LeftExpander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, this.LeftExpander))
            {
                return;
            }

            this.leftExpandedWidth = this.MainGrid.ColumnDefinitions[0].Width.Value;
            this.MainGrid.ColumnDefinitions[0].Width = new GridLength(leftMinimizedWidth);
            return;
        }

        /// <summary>
        /// Left Expander Expanded event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event argument.</param>
        private void LeftExpander_OnExpanded(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, this.LeftExpander))
            {
                return;
            }

            this.MainGrid.ColumnDefinitions[0].Width = new GridLength(this.leftExpandedWidth);
        }

        /// <summary>
        /// Right Expander Collapse event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event argument.</param>
        private void RightExpander_OnCollapsed(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, this.RightExpander))
            {
                return;
            }

            this.rightExpandedWidth = this.MainGrid.ColumnDefinitions[4].Width.Value;
            this.MainGrid.ColumnDefinitions[4].Width = new GridLength(rightMinimizedWidth);
            return;
        }

        /// <summary>
        /// Right Expander Expanded event handler.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event argument.</param>
        private void RightExpander_OnExpanded(object sender, RoutedEventArgs e)
        {
            if (!ReferenceEquals(e.Source, this.RightExpander))
            {
                return;
            }

            this.MainGrid.ColumnDefinitions[4].Width = new GridLength(this.rightExpandedWidth);
        }

        /// <summary>
        /// Called when part's imports have been satisfied and it is safe to use.
        /// </summary>
        public void OnImportsSatisfied()
        {
            this.RegionManager.RegisterViewWithRegion("RSSolverRegion", typeof(RSMinerve.Modules.Solver.Views.SolverView));
            this.RegionManager.RegisterViewWithRegion("RSReportRegion", typeof(RSMinerve.Modules.Solver.Views.ReportView));
        }

        /// <summary>
        /// Action when mouse get clicked inside the diagram view.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Mouse arguments.</param>
        private void DiagramCanvasOnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Source is DiagramCanvas)
            {
                Keyboard.Focus(this);
            }

            this.Focus();
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RSMinerve.Modules.RoutingSystem;component/views/routingsystemview.xaml" +
                    "", System.UriKind.Relative);

#line 1 "..\..\..\Views\RoutingSystemView.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);

#line default
        }

        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.RoutingSystemControl = ((RoutingSystemView)(target));
            return;
            case 2:
            this.MainGrid = ((Grid)(target));
            return;
            case 3:
            this.LeftExpander = ((Expander)(target));
            this.LeftExpander.Collapsed += this.LeftExpander_OnCollapsed;
            this.LeftExpander.Expanded += this.LeftExpander_OnExpanded;
            return;
            case 4:
            this.HydrologyItemsControl = ((ItemsControl)(target));
            return;
            case 5:
            this.RiverItemsControl = ((ItemsControl)(target));
            return;
            case 6:
            this.StandardItemsControl = ((ItemsControl)(target));
            return;
            case 7:
            this.InfrastructureItemsControl = ((ItemsControl)(target));
            return;
            case 8:
            this.SolverControl = ((ContentControl)(target));
            return;
            case 9:
            this.GridSplitterLeft = ((GridSplitter)(target));
            return;
            case 10:
            this.ScrollViewer = ((RSMinerve.Controls.RSScrollViewer)(target));
            return;
            case 11:
            this.DiagramCanvas = ((DiagramCanvas)(target));
            this.DiagramCanvas.PreviewMouseLeftButtonDown += this.DiagramCanvasOnMouseLeftButtonDown;
            return;
            case 12:
            this.RSBottom = ((RSMinerve.Modules.EditingTool.Views.EditingToolView)(target));
            return;
            case 13:
            this.GridSplitterRight = ((GridSplitter)(target));
            return;
            case 14:
            this.RightExpander = ((Expander)(target));
            this.RightExpander.Collapsed += this.RightExpander_OnCollapsed;
            this.RightExpander.Expanded += this.RightExpander_OnExpanded;
            return;
            case 15:
            this.RightGrid = ((Grid)(target));
            return;
            case 16:
            this.SearchBox = ((RSMinerve.ACTB.AutoCompleteTextBox)(target));
            return;
            case 17:
            this.ModelPanel = ((ContentControl)(target));
            return;
            case 18:
            this.ReportControl = ((ContentControl)(target));
            return;
            case 19:
            this.ConnectionPanel = ((ContentControl)(target));
            return;
            case 20:
            this.ObjectPanel = ((RSMinerve.Infrastructure.HydroObjectView)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
