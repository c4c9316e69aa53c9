/*
 * Holds the address the help pages show, and lets other parts change it or open it outside the
 * application. A chapter arrives either as a HelpEvent payload or as a command parameter, and both
 * paths end in ChangeChapter. ChangeChapter rebuilds HelpUri from the local index page, announces
 * the property change, then raises SourceChanged so the help view reloads. One shared instance is
 * exported, so every importer sees the same HelpUri.
 */
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Mvvm;
using Microsoft.Practices.Prism.PubSubEvents;
using Microsoft.Practices.Prism.Regions;
using Microsoft.Win32;
using RSMinerve.Infrastructure;
using System;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace RSMinerve.Modules.Help.ViewModels
{
    [Export(typeof(HelpViewModel))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public class HelpViewModel : BindableBase
    {
        private readonly IEventAggregator eventAggregator;

        [Import]
        public IRegionManager RegionManager { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HelpViewModel"/> class.
        /// </summary>
        /// <param name="eventAggregator">The event aggregator.</param>
        [ImportingConstructor]
        public HelpViewModel(IEventAggregator eventAggregator)
        {
            // validate and store eventAggregator service
            this.eventAggregator = eventAggregator
                ?? throw new ArgumentNullException(nameof(eventAggregator));
            
            // The string overload of ChangeChapter is the handler here; the object overload serves
            // only the command.
            this.eventAggregator.GetEvent<HelpEvent>().Subscribe(ChangeChapter);

            ChangeChapterCommand = new DelegateCommand<object>(ChangeChapter, CanChangeChapter);
            OpenInExternalBrowserCommand = new DelegateCommand(OpenInExternalBrowser, CanOpenInExternalBrowser);

            HelpUri = HelpBaseUri;

        }
        public Uri HelpUri { get; set; }

        /// <summary>
        /// Points to Help\index.html in the executing assembly's folder as a file URI, rebuilt on
        /// every read; chapters are appended to its AbsoluteUri text.
        /// </summary>
        public static Uri HelpBaseUri { get => new Uri(Path.Combine(
                Path.GetDirectoryName(
                System.Reflection.Assembly.GetExecutingAssembly().Location),
                @"Help\index.html")); }

        public static Uri UserManualUri { get => new Uri(HelpBaseUri, @""); }
        /// <summary>
        /// Resolving a fragment-only reference against the base keeps index.html and replaces only
        /// the fragment, giving index.html#Technical%20Manual.
        /// </summary>
        public static Uri TechnicalManualUri { get => new Uri(HelpBaseUri, @"#Technical%20Manual"); }

        /// <summary>
        /// Matches the lower-cased Progid against chrome, firefox, safari and opera in that order;
        /// for example ChromeHTML gives chrome.exe. A missing key, a missing value or no match
        /// leaves iexplore.exe.
        /// </summary>
        public string DefaultWebBrowser
        {
            get
            {
                string WebBrowser = "iexplore.exe";
                using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
                {
                    object progIdValue = userChoiceKey?.GetValue("Progid");
                    if (progIdValue != null)
                    {
                        if (progIdValue.ToString().ToLower().Contains("chrome"))
                        {
                            WebBrowser = "chrome.exe";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("firefox"))
                        {
                            WebBrowser = "firefox.exe";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("safari"))
                        {
                            WebBrowser = "safari.exe";
                        }
                        else if (progIdValue.ToString().ToLower().Contains("opera"))
                        {
                            WebBrowser = "opera.exe";
                        }
                    }
                }
                return WebBrowser;
            }
        }
        /// <summary>
        /// The chapter is appended as raw text, so it must carry its own separator:
        /// "#Technical%20Manual" yields .../Help/index.html#Technical%20Manual. HelpUri does not
        /// notify by itself, and SourceChanged comes last because the help view reads HelpUri when
        /// it reloads.
        /// </summary>
        private void ChangeChapter(string chapter)
        {
            HelpUri = new Uri(HelpBaseUri.AbsoluteUri + chapter);
            OnPropertyChanged("HelpUri");
            SourceHasChanged(new EventArgs());
        }

        public DelegateCommand<object> ChangeChapterCommand { get; private set; }
        private static bool CanChangeChapter(object param) { return true; }
        /// <summary>
        /// A null parameter is ignored; a parameter that is not a string makes the cast throw.
        /// </summary>
        private void ChangeChapter(object param)
        {
            string chapter = (string)param;
            if (chapter != null)
                ChangeChapter(chapter);
        }

        public DelegateCommand OpenInExternalBrowserCommand { get; private set; }
        private static bool CanOpenInExternalBrowser() { return true; }
        private void OpenInExternalBrowser()
        {
            // The quotes keep the address as a single argument; the shell finds the browser's program.
            _ = Process.Start(new ProcessStartInfo(DefaultWebBrowser, "\"" + HelpUri.AbsoluteUri + "\"") { UseShellExecute = true });
            eventAggregator.GetEvent<StatusNotificationEvent>().Publish(new StatusNotification("Help opened in an external browser.", false, null));
        }

        /// <summary>
        /// Only a signal: the Add action and the wrapped EventArgs carry no data, and the help view
        /// ignores both.
        /// </summary>
        public event NotifyCollectionChangedEventHandler SourceChanged;
        private void SourceHasChanged(EventArgs e)
        {
            SourceChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, e));
        }
    }
}
