/*
 * Plugs the calibrator into the shell as a Prism module exported through MEF: once MEF has set the
 * region manager, Initialize attaches the two entry views to the two expert navigation regions.
 */
using Microsoft.Practices.Prism.MefExtensions.Modularity;
using Microsoft.Practices.Prism.Modularity;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.Regions.Behaviors;
using RSMinerve.Modules.Expert.Calibrator.ViewModels;
using RSMinerve.Modules.Expert.Calibrator.Views;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls.Ribbon;

namespace RSMinerve.Modules.Expert.Calibrator
{
    [ModuleExport(typeof(CalibratorModule))]
    public class CalibratorModule : IModule
    {
        [Import]
        public IRegionManager RegionManager { get; set; }

        public void Initialize()
        {
            // The region resolves each registered view type from the container itself, so no view
            // instance is created here.
            RegionManager.RegisterViewWithRegion("ExpertNavigationRegion", typeof(CalibratorNavigationView));
            RegionManager.RegisterViewWithRegion("RSExpertNavigationRegion", typeof(CalibratorMenuView));
        }
    }
}
