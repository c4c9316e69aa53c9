/*
 * Ribbon group exported through MEF, one new instance per import, whose help button publishes a
 * HelpEvent for the RoutingSystem chapter on the imported event aggregator.
 */
namespace RSMinerve.Modules.RoutingSystem.Views {
    using System;
    using System.ComponentModel.Composition;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Ribbon;
    using System.Windows.Markup;
    using Microsoft.Practices.Prism.Commands;
    using Microsoft.Practices.Prism.PubSubEvents;
    using Microsoft.Practices.Prism.Regions;
    using RSMinerve.Infrastructure;
    
    /// <summary>
    /// Interaction logic for HelpRibbonGroupView.xaml
    /// </summary>
    [Export]
    [ViewSortHint("08")]
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public partial class HelpRibbonGroupView : RibbonGroup {

        [Import]    
        public IRegionManager RegionManager { get; set; }

        [Import]
        public IEventAggregator EventAggregator { get; set; }

        public HelpRibbonGroupView() {
            // HelpButton is created here, before the command is attached; the lambda reads
            // EventAggregator only on each click, since MEF sets property imports after the
            // constructor returns and the property is still unset at this point.
            this.InitializeComponent();
            // The help module opens the help on the routing system's chapter.
            this.HelpButton.Command = new DelegateCommand(() => this.EventAggregator.GetEvent<HelpEvent>().Publish(HelpChapters.RoutingSystem));
        }
    }
}
