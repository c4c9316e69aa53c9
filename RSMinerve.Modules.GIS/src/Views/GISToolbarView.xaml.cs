using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;
using Microsoft.Practices.Prism.Regions;
using System;
using RSMinerve.Modules.GIS.ViewModels;
using RSMinerve.Infrastructure;

namespace RSMinerve.Modules.GIS.Views
{
    [Export]
    [ViewSortHint("03")]
    public partial class GISToolbarView : RibbonTab, IPartImportsSatisfiedNotification
    {

        /// <summary>
        /// Service de routage de l'application.
        /// </summary>
        [Import]
        public IRegionManager RegionManager { get; set; }


        /// <summary>
        /// Must match the "GISView" export name on the map view, or navigation and the tab's
        /// selected state stop lining up.
        /// </summary>
        private static readonly Uri ViewUri = new Uri("GISView", UriKind.Relative);

        public GISToolbarView()
        {
            InitializeComponent();
        }

        [Import]
        public GISViewModel ViewModel
        {
            get { return this.DataContext as GISViewModel; }
            set { this.DataContext = value; }
        }
        
        /// <summary>
        /// Runs once MEF has set RegionManager; reading it in the constructor would find it still
        /// null.
        /// </summary>
        private void IPartImportsSatisfiedNotification_OnImportsSatisfied()
        {
            IRegion region = this.RegionManager.Regions[RegionNames.WorkspaceRegion];
            // The workspace region may not exist yet, and in that case the tab silently never
            // follows navigation.
            if (region != null && region.NavigationService != null)
            {
                region.NavigationService.Navigated += this.WorkspaceRegionNavigated;
            }
        }

        public void OnImportsSatisfied()
        {
            IPartImportsSatisfiedNotification_OnImportsSatisfied();
        }

        #region Surcharges de méthodes
        /// <summary>
        /// Met à jour l'état sélectionné du bouton de navigation <see cref="RibbonTab"/> associé à la vue
        /// lorsqu"une requête de navigation a été complétée.
        /// </summary>
        /// <param name="sender">Service d'obtention d'informations relatives à la navigation vers
        /// l'élément sélectionné <see cref="IRegionNavigationService"/>.</param>
        /// <param name="e"><see cref="RegionNavigationEventArgs"/>, l'URI associé à la requête de navigation
        /// est <see cref="RegionNavigationEventArgs.Uri"/>.</param>

        public void WorkspaceRegionNavigated(object sender, RegionNavigationEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }
            // Met à jour l’état sélectionné du bouton de navigation.
            this.UpdateNavigationButtonState(e.Uri);
        }

        /// <summary>
        /// Met à jour l'état sélectionné du bouton de navigation dans l'interface.
        /// </summary>
        /// <param name="uri">URI de requête de navigation.</param>
        private void UpdateNavigationButtonState(Uri uri)
        {
            // Compares the whole relative URI, so a navigation to "GISView" with a query string
            // leaves the tab unselected.
            var gisView = uri == ViewUri;
            // Setting IsSelected to true can raise OnSelected, which asks for navigation to the
            // same view again.
            this.IsSelected = gisView;
        }
        #endregion


        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);

            // Selecting the tab opens the map view; coming back through WorkspaceRegionNavigated
            // keeps the tab and view in step.
            RegionManager.RequestNavigate(RegionNames.WorkspaceRegion, ViewUri);
        }
    }
}
