/*
 * Keeps a read-only mirror of a project history as IProjectInfo adapters, with at most one entry
 * per Guid. The constructor builds the initial copy and then subscribes to the history's
 * CollectionChanged. Each later add, remove or reset is replayed onto the private collection,
 * which Projects exposes, so consumers see the changes live.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Collections.ObjectModel;
using System.Collections.Specialized;

using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ProjectManagerService : IProjectManagerService
    {
        private ObservableCollection<IProjectInfo> projects;

        public ProjectManagerService(Rendario.Applications.Perseus.Interfaces.IProjectHistory projectHistory)
        {
            // This must run before subscribing, because the handler works on the projects field,
            // which stays null until SetProjects creates it.
            SetProjects(projectHistory);
            projectHistory.Projects.CollectionChanged += new NotifyCollectionChangedEventHandler(projects_CollectionChanged);
        }

        /// <summary>
        /// Old entries go first, so a moved or replaced entry comes back. New entries go to the
        /// front, matching a most-recent-first list; an entry whose Guid is already present is
        /// skipped. A cleared history clears the mirror.
        /// </summary>
        void projects_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // For a Reset, OldItems and NewItems are null, so the steps below do nothing and the
            // mirror simply ends up empty.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                projects.Clear();
            }

            if (e.OldItems != null)
            {
                foreach (var projectInfo in e.OldItems)
                {
                    // Items are matched by Guid rather than by reference, so the adapter is
                    // removed whatever object it wraps. An item that is not a ProjectInfo makes
                    // the cast throw.
                    IProjectInfo projInfo = projects.FirstOrDefault(p => p.Guid == ((Rendario.Applications.Perseus.Interfaces.ProjectInfo)projectInfo).Guid);
                    if (projInfo != null)
                    {
                        projects.Remove(projInfo);
                    }
                }
            }

            if (e.NewItems != null)
            {
                foreach (var projectInfo in e.NewItems)
                {
                    if (projects.FirstOrDefault(p => p.Guid == ((Rendario.Applications.Perseus.Interfaces.ProjectInfo)projectInfo).Guid) == null)
                    {
                        // Inserting each item at index 0 reverses a batch: adding A then B in one
                        // event leaves B, A at the front.
                        projects.Insert(0, new ProjectInfoAdapter((Rendario.Applications.Perseus.Interfaces.ProjectInfo)projectInfo));
                    }
                }
            }
        }

        private void SetProjects(Rendario.Applications.Perseus.Interfaces.IProjectHistory projectHistory)
        {
            projects = new ObservableCollection<IProjectInfo>();

            foreach (var projectInfo in projectHistory.Projects)
            {
                // When the history lists the same Guid more than once, the first occurrence is
                // kept and later ones are skipped.
                if (projects.FirstOrDefault(p => p.Guid == projectInfo.Guid) == null)
                {
                    projects.Add(new ProjectInfoAdapter(projectInfo));
                }
            }

            // The wrapper reads the same collection the handler edits, so Insert, Remove and Clear
            // there reach readers of Projects.
            Projects = new ReadOnlyObservableCollection<IProjectInfo>(projects);
        }
        
        /// <summary>
        /// Assigned once in SetProjects, and the private setter keeps it that way from outside the
        /// class.
        /// </summary>
        public ReadOnlyObservableCollection<IProjectInfo> Projects { get; private set; }
    }
}
