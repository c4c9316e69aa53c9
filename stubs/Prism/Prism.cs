// Stand-in for Prism 5 (Microsoft.Practices.Prism root namespace): CollectionExtensions and the Bootstrapper base.
using System.Collections.Generic;
using System.Windows;
using Microsoft.Practices.Prism.Logging;

namespace Microsoft.Practices.Prism
{
    public static class CollectionExtensions
    {
        /// <summary>Adds the items one by one, in order (one CollectionChanged per item on an observable collection).</summary>
        public static ICollection<T> AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items) collection.Add(item);
            return collection;
        }
    }

    public abstract class Bootstrapper
    {
        protected ILoggerFacade Logger { get; set; }

        protected DependencyObject Shell { get; set; }

        protected virtual ILoggerFacade CreateLogger() => new TextLogger();

        public void Run() => Run(true);

        public abstract void Run(bool runWithDefaultConfiguration);

        protected abstract DependencyObject CreateShell();

        protected virtual void InitializeShell() { }

        protected virtual void InitializeModules() { }
    }
}
