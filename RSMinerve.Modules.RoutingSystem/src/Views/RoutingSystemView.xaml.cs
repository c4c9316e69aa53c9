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
    public partial class RoutingSystemView : UserControl, IPartImportsSatisfiedNotification {

        private const double leftMinimizedWidth = 25;

        private const double rightMinimizedWidth = 25;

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
    }
}
