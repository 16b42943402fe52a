// Stand-in for the application's project manager and project watcher: making a project current,
// saving it, and reporting every change of the current project's model, whoever makes it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    public class ProjectManager : IProjectManager
    {
        private readonly ProjectWatcher watcher;
        private PerseusProject currentProject;

        public ProjectManager(ProjectWatcher watcher)
        {
            this.watcher = watcher;
        }

        /// <summary>
        /// Setting it raises the watcher's ProjectChanging, then ProjectChanged, then
        /// CurrentProjectChanged; null closes the project.
        /// </summary>
        public PerseusProject CurrentProject
        {
            get { return currentProject; }
            set
            {
                if (currentProject == value)
                    return;
                PerseusProject previous = currentProject;
                watcher.OnProjectChanging(value);
                watcher.Unwatch(previous);
                currentProject = value;
                watcher.Watch(value);
                watcher.OnProjectChanged(value);
                Raise(CurrentProjectChanged, new CurrentProjectChangedEventArgs(previous));
            }
        }

        public void Save()
        {
            Raise(CurrentProjectWillBeSaved, new CurrentProjectWillBeSavedEventArgs());
            Raise(CurrentProjectHasBeenSaved, new CurrentProjectHasBeenSavedEventArgs());
        }

        public event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        public event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;

        public event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
                handler(this, args);
        }
    }

    /// <summary>
    /// Listens to the current project's model and reports its changes. Layers whose events are
    /// suspended enter and leave groups without LayerAdded or LayerRemoved.
    /// </summary>
    public class ProjectWatcher : IProjectWatcher
    {
        private readonly HashSet<ILayer> suspended = new HashSet<ILayer>();

        internal void OnProjectChanging(PerseusProject newProject)
        {
            Raise(ProjectChanging, new ProjectChangeEventArgs(newProject));
        }

        internal void OnProjectChanged(PerseusProject newProject)
        {
            Raise(ProjectChanged, new ProjectChangeEventArgs(newProject));
        }

        internal void Watch(PerseusProject project)
        {
            if (project == null)
                return;
            project.PropertyChanged += Project_PropertyChanged;
            project.LayerGroups.CollectionChanged += Layers_CollectionChanged;
            project.LayerGroups.LayerRemoving += Layers_LayerRemoving;
            foreach (LayerGroup group in project.LayerGroups)
                Hook(group);
        }

        internal void Unwatch(PerseusProject project)
        {
            if (project == null)
                return;
            project.PropertyChanged -= Project_PropertyChanged;
            project.LayerGroups.CollectionChanged -= Layers_CollectionChanged;
            project.LayerGroups.LayerRemoving -= Layers_LayerRemoving;
            foreach (LayerGroup group in project.LayerGroups)
                Unhook(group);
        }

        private void Hook(ILayer layer)
        {
            ((INotifyPropertyChanged)layer).PropertyChanged += Layer_PropertyChanged;
            LayerGroup group = layer as LayerGroup;
            if (group != null)
            {
                group.Layers.CollectionChanged += Layers_CollectionChanged;
                group.Layers.LayerRemoving += Layers_LayerRemoving;
                foreach (ILayer child in group.Layers)
                    Hook(child);
            }
            TileLayer tileLayer = layer as TileLayer;
            if (tileLayer != null)
            {
                tileLayer.TileChanged += TileLayer_TileChanged;
                tileLayer.LayerReset += TileLayer_LayerReset;
                tileLayer.LayerResized += TileLayer_LayerResized;
            }
        }

        private void Unhook(ILayer layer)
        {
            ((INotifyPropertyChanged)layer).PropertyChanged -= Layer_PropertyChanged;
            LayerGroup group = layer as LayerGroup;
            if (group != null)
            {
                group.Layers.CollectionChanged -= Layers_CollectionChanged;
                group.Layers.LayerRemoving -= Layers_LayerRemoving;
                foreach (ILayer child in group.Layers)
                    Unhook(child);
            }
            TileLayer tileLayer = layer as TileLayer;
            if (tileLayer != null)
            {
                tileLayer.TileChanged -= TileLayer_TileChanged;
                tileLayer.LayerReset -= TileLayer_LayerReset;
                tileLayer.LayerResized -= TileLayer_LayerResized;
            }
        }

        private void Layers_LayerRemoving(object sender, LayerRemovedEventArgs e)
        {
            if (!suspended.Contains(e.Layer))
                Raise(LayerBeingRemoved, e);
        }

        private void Layers_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Move)
                return;
            if (e.OldItems != null)
            {
                foreach (ILayer layer in e.OldItems)
                {
                    Unhook(layer);
                    if (!suspended.Contains(layer))
                    {
                        Raise(LayerRemoved, new LayerRemovedEventArgs(layer));
                        if (layer is LayerGroup)
                            Raise(GroupRemoved, new GroupRemovedEventArgs((LayerGroup)layer));
                    }
                }
            }
            if (e.NewItems != null)
            {
                foreach (ILayer layer in e.NewItems)
                {
                    Hook(layer);
                    if (!suspended.Contains(layer))
                        Raise(LayerAdded, new LayerAddedEventArgs(layer));
                }
            }
        }

        private void Layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "IsSelected")
                Raise(LayerTreeSelectedItemChanged, new SelectedItemChangedEventArgs(sender, ((ILayer)sender).IsSelected));
        }

        private void Project_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CurrentLayer")
                Raise(CurrentLayerChanged, EventArgs.Empty);
            else if (e.PropertyName == "Holder")
                Raise(HolderChanged, new HolderChangedEventArgs());
        }

        private void TileLayer_TileChanged(object sender, TileChangedEventArgs e)
        {
            Raise(TileChanged, e);
        }

        private void TileLayer_LayerReset(object sender, TileLayerResetEventArgs e)
        {
            Raise(TileLayerReset, e);
        }

        private void TileLayer_LayerResized(object sender, TileLayerResizedEventArgs e)
        {
            Raise(TileLayerResized, e);
        }

        public void SuspendEventsForLayer(ILayer layer)
        {
            suspended.Add(layer);
        }

        public void ReleaseEventsForLayer(ILayer layer)
        {
            suspended.Remove(layer);
        }

        public void SignalLayerMoved(ILayer layer)
        {
            Raise(LayerMoved, new LayerMovedEventArgs(layer));
        }

        private void Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler != null)
                handler(this, args);
        }

        private void Raise(EventHandler handler, EventArgs args)
        {
            if (handler != null)
                handler(this, args);
        }

        public event EventHandler<ProjectChangeEventArgs> ProjectChanging;

        public event EventHandler<ProjectChangeEventArgs> ProjectChanged;

        public event EventHandler<LayerAddedEventArgs> LayerAdded;

        public event EventHandler<LayerRemovedEventArgs> LayerBeingRemoved;

        public event EventHandler<LayerRemovedEventArgs> LayerRemoved;

        public event EventHandler<GroupRemovedEventArgs> GroupRemoved;

        public event EventHandler<LayerMovedEventArgs> LayerMoved;

        public event EventHandler<SelectedItemChangedEventArgs> LayerTreeSelectedItemChanged;

        public event EventHandler CurrentLayerChanged;

        public event EventHandler<TileChangedEventArgs> TileChanged;

        public event EventHandler<HolderChangedEventArgs> HolderChanged;

        public event EventHandler<TileLayerResetEventArgs> TileLayerReset;

        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
    }
}
