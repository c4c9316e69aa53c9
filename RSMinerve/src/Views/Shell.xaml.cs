using log4net;
using Microsoft.Practices.Prism.PubSubEvents;
using RSMinerve.Infrastructure;
using RSMinerve.Modules.RoutingSystem.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;

namespace RSMinerve.Views
{
    /// <summary>
    /// The main window that the bootstrapper shows: the ribbon (ToolbarRegion) with the file commands and the Expert
    /// and Plugins navigation regions in its application menu, the workspace (WorkspaceRegion) and the status bar.
    /// </summary>
    [Export]
    public partial class Shell : Window
    {
        private readonly RoutingSystemViewModel routingSystem;

        /// <summary>
        /// Models opened or saved in this session, most recent first; kept in the application's properties.
        /// </summary>
        private readonly ObservableCollection<string> recentProjects = new ObservableCollection<string>();

        [ImportingConstructor]
        public Shell(RoutingSystemViewModel routingSystem, IEventAggregator eventAggregator)
        {
            InitializeComponent();
            this.routingSystem = routingSystem;
            ApplicationMenu.DataContext = routingSystem;
            ((TextBlock)Busy.FindName("Message")).Text = "Please wait...";

            Application.Current.Properties[ApplicationProperties.RecentProjectFilenames] = recentProjects;
            RecentProjects.ItemsSource = recentProjects;
            routingSystem.RSModel.ActiveProjectChanged += OnActiveProjectStored;
            routingSystem.RSModel.ActiveProjectSaved += OnActiveProjectStored;

            // Published from worker threads too, so it is shown on the UI thread.
            eventAggregator.GetEvent<StatusNotificationEvent>().Subscribe(OnStatusNotification, ThreadOption.UIThread);
            // The modules may cancel the closing (e.g. a simulation still running).
            Closing += (sender, e) => HostCommands.ShutdownCommand.Execute(e);
        }

        /// <summary>
        /// Raised when a model is opened (on the loading thread) or saved: its file goes to the top of the recent list.
        /// </summary>
        private void OnActiveProjectStored(object sender, EventArgs e)
        {
            string filename = routingSystem.RSModel.ActiveProject?.FileName;
            if (string.IsNullOrEmpty(filename))
                return;
            Dispatcher.InvokeAsync(() =>
            {
                recentProjects.Remove(filename);
                recentProjects.Insert(0, filename);
            });
        }

        /// <summary>
        /// Shows the last message, and logs its error; the busy indicator stays until a notification that does not start an action.
        /// </summary>
        private void OnStatusNotification(StatusNotification notification)
        {
            if (notification.Error != null) LogManager.GetLogger(typeof(Shell)).Error(notification.Message, notification.Error);
            StatusText.Text = notification.Message;
            Busy.Visibility = notification.IsStartingAction ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
