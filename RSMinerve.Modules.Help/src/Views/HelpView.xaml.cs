/*
 * Hosts the help pages in a frame. Whenever the shared view model signals a new chapter, the frame
 * is first cleared and then loads HelpUri.
 */
using Microsoft.Practices.Prism.Regions;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.Modules.Help.ViewModels;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RSMinerve.Modules.Help.Views
{
    [Export("HelpView")]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public partial class HelpView : UserControl
    {
        /// <summary>
        /// Set only between the clearing navigation and its completion, so the load of HelpUri
        /// itself does not start another navigation, which would repeat forever.
        /// </summary>
        bool loading;
        public HelpView()
        {
            InitializeComponent();
        }

        [Import]
        public HelpViewModel ViewModel
        {
            get { return this.DataContext as HelpViewModel; }
            set
            {
                // Each assignment subscribes to SourceChanged again.
                this.DataContext = value;
                ((HelpViewModel)this.DataContext).SourceChanged += MainFrame_SourceUpdated;
            }
        }
        private void MainFrame_SourceUpdated(object sender, NotifyCollectionChangedEventArgs e)
        {
            loading = true;
            MainFrame.Navigate(null);
        }
        private void MainFrame_LoadCompleted(object sender, NavigationEventArgs e)
        {
            if (loading)
            {
                loading = false;
                MainFrame.Navigate(((HelpViewModel)this.DataContext).HelpUri);
            }
        }
        
    }
}
