/*
 * Event data holding the project that was active before a switch and the one active after it, both
 * fixed at construction.
 */
using System;

namespace RSMinerve.RS.Events
{
    public class ActiveProjectChangedEventArgs : EventArgs
    {

        public Project OldProject { get; private set; }

        public Project NewProject { get; private set; }

        public ActiveProjectChangedEventArgs(Project oldProject, Project newProject)
        {
            OldProject = oldProject;
            NewProject = newProject;
        }

    }
}
