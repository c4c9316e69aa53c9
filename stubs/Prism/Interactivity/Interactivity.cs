// Stand-in for Prism 5 (Microsoft.Practices.Prism.Interactivity and .Interactivity.InteractionRequest): interaction
// requests, the trigger that listens to them and the action that shows their content view in a window.
using System;
using System.Windows;
using System.Windows.Interactivity;
using Microsoft.Practices.Prism.Interactivity.InteractionRequest;

namespace Microsoft.Practices.Prism.Interactivity.InteractionRequest
{
    public interface INotification
    {
        string Title { get; set; }

        object Content { get; set; }
    }

    public class Notification : INotification
    {
        public string Title { get; set; }

        public object Content { get; set; }
    }

    public interface IConfirmation : INotification
    {
        bool Confirmed { get; set; }
    }

    public class Confirmation : Notification, IConfirmation
    {
        public bool Confirmed { get; set; }
    }

    public interface IInteractionRequestAware
    {
        INotification Notification { get; set; }

        Action FinishInteraction { get; set; }
    }

    public class InteractionRequestedEventArgs : EventArgs
    {
        public InteractionRequestedEventArgs(INotification context, Action callback)
        {
            Context = context;
            Callback = callback;
        }

        public INotification Context { get; private set; }

        /// <summary>Run by the handler when the interaction is over.</summary>
        public Action Callback { get; private set; }
    }

    public interface IInteractionRequest
    {
        event EventHandler<InteractionRequestedEventArgs> Raised;
    }

    public class InteractionRequest<T> : IInteractionRequest where T : INotification
    {
        public event EventHandler<InteractionRequestedEventArgs> Raised;

        /// <summary>Raises <see cref="Raised"/>; <paramref name="callback"/> gets the context when the interaction ends.</summary>
        public void Raise(T context, Action<T> callback)
        {
            Raised?.Invoke(this, new InteractionRequestedEventArgs(context, () => callback?.Invoke(context)));
        }
    }

    /// <summary>Invokes its actions (e.g. a PopupWindowAction) when the bound request is raised.</summary>
    public class InteractionRequestTrigger : System.Windows.Interactivity.EventTrigger
    {
        protected override string GetEventName() => "Raised";
    }
}

namespace Microsoft.Practices.Prism.Interactivity
{
    /// <summary>
    /// Shows the request's content view (WindowContent) in a window whose DataContext is the notification; an
    /// IInteractionRequestAware view or view model gets the notification and a FinishInteraction that closes the
    /// window. The request's callback runs when the window closes.
    /// </summary>
    public class PopupWindowAction : TriggerAction<FrameworkElement>
    {
        public static readonly DependencyProperty WindowContentProperty = DependencyProperty.Register(
            "WindowContent", typeof(FrameworkElement), typeof(PopupWindowAction), new PropertyMetadata(null));

        public static readonly DependencyProperty IsModalProperty = DependencyProperty.Register(
            "IsModal", typeof(bool), typeof(PopupWindowAction), new PropertyMetadata(false));

        public FrameworkElement WindowContent
        {
            get => (FrameworkElement)GetValue(WindowContentProperty);
            set => SetValue(WindowContentProperty, value);
        }

        public bool IsModal
        {
            get => (bool)GetValue(IsModalProperty);
            set => SetValue(IsModalProperty, value);
        }

        protected override void Invoke(object parameter)
        {
            var args = parameter as InteractionRequestedEventArgs;
            if (args == null) return;
            Window window = GetWindow(args.Context);
            EventHandler onClosed = null;
            onClosed = (s, e) =>
            {
                window.Closed -= onClosed;
                // Frees the content view so that the next request can show it again.
                window.Content = null;
                args.Callback?.Invoke();
            };
            window.Closed += onClosed;
            if (IsModal) window.ShowDialog();
            else window.Show();
        }

        protected virtual Window GetWindow(INotification notification)
        {
            var window = new Window
            {
                Title = notification.Title,
                DataContext = notification,
                Content = (object)WindowContent ?? notification.Content,
                Owner = AssociatedObject == null ? null : Window.GetWindow(AssociatedObject),
            };
            window.WindowStartupLocation = window.Owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
            if (WindowContent != null)
            {
                foreach (object aware in new object[] { WindowContent, WindowContent.DataContext })
                {
                    if (aware is IInteractionRequestAware requestAware)
                    {
                        requestAware.Notification = notification;
                        requestAware.FinishInteraction = () => window.Close();
                    }
                }
            }
            return window;
        }
    }
}
