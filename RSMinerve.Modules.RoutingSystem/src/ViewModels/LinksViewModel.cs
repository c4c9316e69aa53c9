/*
 * Backs a dialog for choosing data links in two directions, up-down and down-up. When a
 * LinkSelectionNotification arrives, its possible links are wrapped in DataLinkViewModel rows, and
 * a greedy pass preselects a first set. Each row's PropertyChanged then re-evaluates the confirm
 * command. That command stays disabled while nothing is selected or while selected links clash
 * through shared source or target names. Both commands write the selected links back to the
 * notification and call FinishInteraction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Microsoft.Practices.Prism;
using Microsoft.Practices.Prism.Commands;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;
using Microsoft.Practices.Prism.Mvvm;
using RSMinerve.Base;
using RSMinerve.Modules.RoutingSystem.Notifications;

namespace RSMinerve.Modules.RoutingSystem.ViewModels
{
    public class LinksViewModel : BindableBase, IInteractionRequestAware
    {
        /// <summary>
        /// The constructor replaces these initial instances so that it can attach the handlers that
        /// raise HasUpDownLinks and HasDownUpLinks.
        /// </summary>
        public ObservableCollection<DataLinkViewModel> UpDownLinks { get; private set; } = new ObservableCollection<DataLinkViewModel>();

        public ObservableCollection<DataLinkViewModel> DownUpLinks { get; private set; } = new ObservableCollection<DataLinkViewModel>();


        public LinksViewModel()
        {
            this.UpDownLinks = new ObservableCollection<DataLinkViewModel>();
            this.UpDownLinks.CollectionChanged += UpDownLinksCollectionChanged;
            this.DownUpLinks = new ObservableCollection<DataLinkViewModel>();
            this.DownUpLinks.CollectionChanged += DownUpLinksCollectionChanged;

            // Command initialisieren
            this.SelectDataLinksCommand = new DelegateCommand(SelectDataLinks, CanSelectDataLinks);
            this.CancelDataLinksCommand = new DelegateCommand(CancelDataLinks);
        }


        public bool HasUpDownLinks
        {
            get
            {
                return this.UpDownLinks.Any();
            }
        }

        public bool HasDownUpLinks
        {
            get
            {
                return this.DownUpLinks.Any();
            }
        }

        public Action FinishInteraction { get; set; }

        LinkSelectionNotification notification;

        public INotification Notification
        {
            get
            {
                return this.notification;
            }
            set
            {
                if (value is LinkSelectionNotification)
                {
                    this.notification = value as LinkSelectionNotification;
                    OnPropertyChanged(() => this.Notification);

                    List<CategoryEnum> types = new List<CategoryEnum>();
                    List<string> sourceNames = new List<string>();
                    List<string> targetNames = new List<string>();

                    // update up-down links
                    this.UpDownLinks.Clear();
                    this.UpDownLinks.AddRange(this.notification.PossibleUpDownLinks.Select(dataLink => new DataLinkViewModel(dataLink)));


                    // update down-up links
                    this.DownUpLinks.Clear();
                    this.DownUpLinks.AddRange(this.notification.PossibleDownUpLinks.Select(dataLink => new DataLinkViewModel(dataLink)));

                    // Up-down rows come first, so they win the preselection over down-up rows.
                    var links = new List<DataLinkViewModel>(this.UpDownLinks);
                    links.AddRange(this.DownUpLinks);

                    foreach (var dl in links)
                    {
                        // A row is preselected only if its type, source name and target name are
                        // all unused by earlier picks. For example, once A→B of type X is picked,
                        // a later C→D of type X is skipped.
                        if (!types.Contains(dl.DataLink.Type) &&
                            !sourceNames.Contains(dl.DataLink.SourceName) &&
                            !targetNames.Contains(dl.DataLink.TargetName))
                        {
                            types.Add(dl.DataLink.Type);
                            sourceNames.Add(dl.DataLink.SourceName);
                            targetNames.Add(dl.DataLink.TargetName);
                            dl.IsSelected = true;
                        }

                        // Every row is subscribed, selected or not, so toggling any row re-queries
                        // CanSelectDataLinks.
                        dl.PropertyChanged += OnSelectionChanged;
                    }


                    // IsSelected was set before each row's handler was attached, so the
                    // preselection is reported here.
                    this.SelectDataLinksCommand.RaiseCanExecuteChanged();

                }
            }
        }

        public DelegateCommand SelectDataLinksCommand { get; private set; }

        private bool CanSelectDataLinks()
        {
            if (!this.UpDownLinks.Any(x => x.IsSelected) && !this.DownUpLinks.Any(x => x.IsSelected))
            {
                return false;
            }

            var selectedUpDownLinks = this.UpDownLinks.Where(x => x.IsSelected).ToList();
            var selectedDownUpLinks = this.DownUpLinks.Where(x => x.IsSelected).ToList();

            foreach (var dl in selectedUpDownLinks)
            {
                // Two selected up-down links may share neither a target nor a source; A→B together
                // with C→B disables confirm.
                if (selectedUpDownLinks.Where(dl2 => dl2 != dl).Any(dl2 => dl2.DataLink.TargetName == dl.DataLink.TargetName || dl2.DataLink.SourceName == dl.DataLink.SourceName))
                {
                    return false;
                }

                // A down-up link may not start where an up-down link ends, or end where one
                // starts. With A→B up-down, selecting B→C or C→A down-up disables confirm.
                if (selectedDownUpLinks.Where(dl2 => dl2 != dl).Any(dl2 => dl2.DataLink.SourceName == dl.DataLink.TargetName || dl2.DataLink.TargetName == dl.DataLink.SourceName))
                {
                    return false;
                }
            }

            // Among down-up links, one link's source may not equal another's target, so B→A with
            // A→C is rejected. A shared source alone, such as B→A with B→C, passes.
            return !selectedDownUpLinks.Where(dl => selectedDownUpLinks.Where(dl2 => dl2 != dl).Any(dl2 => (dl2.DataLink.SourceName == dl.DataLink.TargetName) || dl2.DataLink.TargetName == dl.DataLink.SourceName)).Select(dl => dl).Any();
        }


        private void SelectDataLinks()
        {
            if (this.notification != null)
            {
                this.notification.SelectedUpDownLinks.Clear();
                // The lists receive the underlying DataLink objects rather than the rows.
                this.notification.SelectedUpDownLinks.AddRange(this.UpDownLinks.Where(x => x.IsSelected).Select(x => x.DataLink));
                this.notification.SelectedDownUpLinks.Clear();
                this.notification.SelectedDownUpLinks.AddRange(this.DownUpLinks.Where(x => x.IsSelected).Select(x => x.DataLink));
                this.notification.Confirmed = true;
            }

            this.FinishInteraction();
        }

        public DelegateCommand CancelDataLinksCommand { get; private set; }

        private void CancelDataLinks()
        {
            if (this.notification != null)
            {
                // Cancel still copies the current selection, so the host tells the two outcomes
                // apart only by Confirmed.
                this.notification.SelectedUpDownLinks.Clear();
                this.notification.SelectedUpDownLinks.AddRange(this.UpDownLinks.Where(x => x.IsSelected).Select(x => x.DataLink));
                this.notification.SelectedDownUpLinks.Clear();
                this.notification.SelectedDownUpLinks.AddRange(this.DownUpLinks.Where(x => x.IsSelected).Select(x => x.DataLink));
                this.notification.Confirmed = false;
            }

            this.FinishInteraction();
        }



        /// <summary>
        /// Any property change on a row, not only IsSelected, re-queries the confirm command.
        /// </summary>
        private void OnSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            this.SelectDataLinksCommand.RaiseCanExecuteChanged();
        }

        private void UpDownLinksCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged(() => this.HasUpDownLinks);
        }

        private void DownUpLinksCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.OnPropertyChanged(() => this.HasDownUpLinks);
        }

    }
}
