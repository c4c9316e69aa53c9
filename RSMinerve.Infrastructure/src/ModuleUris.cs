/*
 * Relative URIs that name the toolbar and settings views. They are built once as static read-only
 * values, so every caller shares the same instances.
 */
using System;

namespace RSMinerve.Infrastructure
{
    public static class ModuleUris
    {
        public static readonly Uri RoutingSystemToolbarViewUri = new Uri("RoutingSystemToolbarView", UriKind.Relative);

        public static readonly Uri DatabaseToolbarViewUri = new Uri("DatabaseToolbarView", UriKind.Relative);

        public static readonly Uri GISToolbarViewUri = new Uri("GISToolbarView", UriKind.Relative);

        public static readonly Uri SelectionToolbarViewUri = new Uri("SelectionToolbarView", UriKind.Relative);

        /// <summary>
        /// The field name has no Toolbar part, but the URI text does.
        /// </summary>
        public static readonly Uri SettingsViewUri = new Uri("SettingsToolbarView", UriKind.Relative);
        public static readonly Uri HelpToolbarViewUri = new Uri("HelpToolbarView", UriKind.Relative);
    }
}
