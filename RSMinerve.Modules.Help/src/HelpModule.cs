using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.Help.ViewModels;
using RSMinerve.Modules.Help.Views;
using System;
using System.ComponentModel.Composition;
namespace RSMinerve.Modules.Help
{
    [ModuleExport(typeof(HelpModule))]
    public class HelpModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }

        /// <summary>
        /// Imported so that the shared view model subscribes to HelpEvent from the start, before
        /// any help view exists.
        /// </summary>
        [Import]
        public HelpViewModel HelpViewModel { get; set; }

        /// <summary>
        /// Registers the two entry points (application menu and routing system menu), and opens the
        /// help when a HelpEvent names a chapter; the view model has already moved to it.
        /// </summary>
        public void Initialize()
        {
            RegionManager.RegisterViewWithRegion(RegionNames.ExpertNavigationRegion, typeof(HelpNavigationView));
            RegionManager.RegisterViewWithRegion(RegionNames.RSExpertNavigationRegion, typeof(HelpMenuView));
            EventAggregator.GetEvent<HelpEvent>().Subscribe(OpenHelp);
        }

        private void OpenHelp(string chapter)
        {
            RegionManager.RequestNavigate(RegionNames.WorkspaceRegion, new Uri("/HelpView", UriKind.Relative));
            RegionManager.RequestNavigate(RegionNames.ToolbarRegion, new Uri("/HelpToolbarView", UriKind.Relative));
        }
    }
}
