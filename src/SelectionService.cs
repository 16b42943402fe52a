/*
 * Mirrors the selection held by the selection service handler into plugin-side adapter objects and
 * raises its own change events when the mirrored state changes. Initialize must run after
 * construction: it fetches the handler from the service container, starts tracking the current
 * project, and subscribes to the handler's four change events. Each handler event triggers a
 * refresh that reconciles a local list against the handler's list, dropping destroyed or
 * no-longer-selected adapters and adding adapters for new items. The public select methods convert
 * plugin objects back through Adapters and forward them to the handler, and they throw while no
 * project is set. The local lists and current layer are updated only from the handler events,
 * never by the select calls themselves.
 */
#region Using Directives

using System;
using System.Collections.Generic;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using ILayer = Rendario.Applications.Perseus.Plugin.Interfaces.ILayer;
using ITile = Rendario.Applications.Perseus.Plugin.Interfaces.ITile;
using ILayerGroup  = Rendario.Applications.Perseus.Plugin.Interfaces.ILayerGroup;
using Rendario.Applications.Perseus.Plugin.Interfaces;

#endregion

namespace Rendario.Applications.Perseus.Plugin.Services
{
	public class SelectionService : ISelectionService
    {
        #region Private Members

        private readonly IPerseusApplication application;
        /// <summary>
        /// Holds adapters for the handler's selected layers; callers only ever see copies through
        /// SelectedLayers.
        /// </summary>
        private readonly IList<ILayer> selectedLayers;
        private readonly IList<ITile> selectedTiles;

        /// <summary>
        /// Stays null until the handler first reports a current layer change.
        /// </summary>
        private ILayer currentLayer;
        private IList<ITile> currentTiles;

        /// <summary>
        /// Backing delegates for the explicit event accessors; the On... methods raise them with
        /// this as sender.
        /// </summary>
        private EventHandler _CurrentLayerChanged;
        private EventHandler _CurrentTilesChanged;
        private EventHandler _SelectedLayersChanged;
        private EventHandler _SelectedTilesChanged;
        #endregion

        #region Construction

        public SelectionService(IPerseusApplication application)
        {
            this.application = application;
            // The layer list is an ObservableCollection while the tile lists are plain Lists; both
            // are used only through IList here.
            this.selectedLayers = new System.Collections.ObjectModel.ObservableCollection<ILayer>();
            this.selectedTiles = new List<ITile>();

            this.currentLayer = null;
            this.currentTiles = new List<ITile>();
        }

        #endregion

        #region Private Properties

        private ISelectionServiceHandler SelectionHandler { get; set; }

        private PerseusProject CurrentProject
        {
          get;
          set;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Must be called before any select method or handler event, since SelectionHandler is null
        /// until this runs and CheckAvailability depends on CurrentProject being set here or by the
        /// watcher.
        /// </summary>
        public void Initialize()
        {
            this.SelectionHandler = application.ServiceContainer.GetService<ISelectionServiceHandler>();
            
            application.ProjectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            
            this.CurrentProject = application.ProjectManager.CurrentProject;
            this.SelectionHandler.CurrentLayerChanged += SelectionHandler_CurrentLayerChanged;
            this.SelectionHandler.CurrentTilesChanged += SelectionHandler_CurrentTilesChanged;
            this.SelectionHandler.SelectedLayersChanged += SelectionHandler_SelectedLayersChanged;
            this.SelectionHandler.SelectedTilesChanged += SelectionHandler_SelectedTilesChanged;
        }

        void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
          // A null NewProject makes later select calls throw through CheckAvailability.
          this.CurrentProject = e.NewProject;
        }

        void SelectionHandler_CurrentLayerChanged(object sender, EventArgs e)
        {
            // Goes through the private setter, so CurrentLayerChanged fires only when the new
            // adapter is a different reference from the stored one.
            this.CurrentLayer = Adapters.CreateAdapter(this.SelectionHandler.CurrentLayer);
        }

        void SelectionHandler_CurrentTilesChanged(object sender, EventArgs e)
        {
            RefreshCurrentTiles();
        }

        void SelectionHandler_SelectedLayersChanged(object sender, EventArgs e)
        {
            RefreshSelectedLayers();
        }

        void SelectionHandler_SelectedTilesChanged(object sender, EventArgs e)
        {
            RefreshSelectedTiles();
        }

        /// <summary>
        /// Reconciles selectedLayers with the handler's list in two passes and raises
        /// SelectedLayersChanged at most once. Example: handler holds [A, B] and the local list
        /// holds adapters for A and C; C's adapter is removed, A's new adapter matches through
        /// Contains and is skipped, B's adapter is added, and one event fires.
        /// </summary>
        private void RefreshSelectedLayers()
        {
            bool changed = false;

            IList<Rendario.Applications.Perseus.Project.ILayer> layers = this.SelectionHandler.SelectedLayers;

            // Removals are collected first because removing from selectedLayers inside its own
            // foreach would throw InvalidOperationException.
            List<ILayer> removeRange = new List<ILayer>();
            foreach (ILayer layer in this.selectedLayers)
            {
                // The cast requires every stored entry to be a LayerAdapter; a destroyed layer is
                // dropped before its wrapped layer is looked up.
                if (layer.IsDestroyed)
                    removeRange.Add(layer);
                else if (!layers.Contains(((LayerAdapter)layer).Layer))
                    removeRange.Add(layer);
            }
            foreach (ILayer layer in removeRange)
            {
                selectedLayers.Remove(layer);
                changed = true;
            }


            ILayer wrappedLayer;
            foreach (Rendario.Applications.Perseus.Project.ILayer layer in layers)
            {
                wrappedLayer = Adapters.CreateAdapter(layer);
                // Whether a freshly created adapter counts as already present depends on how
                // Contains compares it to the stored adapters.
                if (!this.selectedLayers.Contains(wrappedLayer))
                {
                    this.selectedLayers.Add(wrappedLayer);
                    changed = true;
                }
            }
            if (changed)
            {
                this.OnSelectedLayersChanged();
            }
        }

        /// <summary>
        /// Reconciles selectedTiles against the handler's selected tiles in the same two-pass way
        /// as the layer refresh, raising SelectedTilesChanged once if anything was removed or
        /// added.
        /// </summary>
        private void RefreshSelectedTiles()
        {
            bool changed = false;

            IList<Rendario.Applications.Perseus.Project.TileData> tiles = this.SelectionHandler.SelectedTiles;

            List<ITile> removeRange = new List<ITile>();
            foreach (ITile tile in this.selectedTiles)
            {
                // Entries must be TileAdapter instances for the cast to succeed.
                if (tile.IsDestroyed)
                    removeRange.Add(tile);
                else if (!tiles.Contains(((TileAdapter)tile).TileData))
                    removeRange.Add(tile);
            }
            foreach (ITile tile in removeRange)
            {
                selectedTiles.Remove(tile);
                changed = true;
            }

            ITile wrappedTile ;
            foreach (Rendario.Applications.Perseus.Project.TileData tile in tiles)
            {
                wrappedTile = Adapters.CreateAdapter(tile);
                if (!this.selectedTiles.Contains(wrappedTile))
                {
                    this.selectedTiles.Add(wrappedTile);
                    changed = true;
                }
            }
            if (changed)
            {
                this.OnSelectedTilesChanged();
            }
        }

        /// <summary>
        /// Reconciles currentTiles against the handler's current tiles using the same
        /// remove-then-add pattern, raising CurrentTilesChanged only when the list changed.
        /// </summary>
        private void RefreshCurrentTiles()
        {
            bool changed = false;

            IList<Rendario.Applications.Perseus.Project.TileData> tiles = this.SelectionHandler.CurrentTiles;

            List<ITile> removeRange = new List<ITile>();
            foreach (ITile tile in this.currentTiles)
            {
                if (tile.IsDestroyed)
                    removeRange.Add(tile);
                else if (!tiles.Contains(((TileAdapter)tile).TileData))
                    removeRange.Add(tile);
            }
            foreach (ITile tile in removeRange)
            {
                currentTiles.Remove(tile);
                changed = true;
            }

            ITile wrappedTile;
            foreach (Rendario.Applications.Perseus.Project.TileData tile in tiles)
            {
                wrappedTile = Adapters.CreateAdapter(tile);
                if (!this.currentTiles.Contains(wrappedTile))
                {
                    this.currentTiles.Add(wrappedTile);
                    changed = true;
                }
            }

            if (changed)
            {
                this.OnCurrentTilesChanged();
            }
        }

        /// <summary>
        /// Guards every public select method; it fails before Initialize or after the watcher
        /// reports a null project.
        /// </summary>
        private void CheckAvailability()
        {
          if (CurrentProject == null)
            throw new Exception("Service not available. No project loaded.");
        }

        #endregion

        #region Events

        /// <summary>
        /// Each raiser passes its backing delegate to InvokeWithExceptionLogging with this as
        /// sender.
        /// </summary>
        private void OnCurrentLayerChanged()
        {
            EventHandlerExt.InvokeWithExceptionLogging(_CurrentLayerChanged, this);
        }

        private void OnCurrentTilesChanged()
        {
            EventHandlerExt.InvokeWithExceptionLogging(_CurrentTilesChanged, this);
        }

        private void OnSelectedLayersChanged()
        {
            EventHandlerExt.InvokeWithExceptionLogging(_SelectedLayersChanged, this);
        }

        private void OnSelectedTilesChanged()
        {
            EventHandlerExt.InvokeWithExceptionLogging(_SelectedTilesChanged, this);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Only forwards the request; selectedLayers changes later, when the handler raises
        /// SelectedLayersChanged.
        /// </summary>
        public void SelectLayer(ILayer layer)
        {
            CheckAvailability();

            SelectionHandler.Select(Adapters.CreateAdapter(layer));
        }

        /// <summary>
        /// Returns the handler's parent group wrapped as a plugin ILayerGroup.
        /// </summary>
        public ILayerGroup SelectParentLayer(ILayer layer)
        {
          CheckAvailability();

          Rendario.Applications.Perseus.Project.ILayerGroup parentGroup = SelectionHandler.SelectParent(Adapters.CreateAdapter(layer));

          return Adapters.CreateAdapter(parentGroup);
        }


        /// <summary>
        /// The append flag is passed to the handler unchanged; this class does not interpret it.
        /// </summary>
        public void SelectTile(ITile tile, bool append)
        {
            CheckAvailability();

            SelectionHandler.Select(Adapters.CreateAdapter(tile), append);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns a new list each call, so callers get a snapshot and cannot change the internal
        /// collection.
        /// </summary>
        public IList<ILayer> SelectedLayers
        {
            get
            {
                return new List<ILayer>(selectedLayers);
            }
        }

        public IList<ITile> SelectedTiles
        {
            get
            {
                return new List<ITile>(selectedTiles);
            }
        }

        public ILayer CurrentLayer
        {
            get
            { 
                return currentLayer;
            }
            private set
            {
                // This is a reference comparison on the interface, so an equal but distinct
                // adapter still counts as a change.
                if (currentLayer != value)
                {
                    currentLayer = value;
                    this.OnCurrentLayerChanged();
                }
            }
        }

        /// <summary>
        /// Same snapshot behaviour as the other list properties.
        /// </summary>
        public IList<ITile> CurrentTiles
        {
            get
            {
                return new List<ITile>(currentTiles);
            }
        }

        #endregion

        #region ISelectionService Members

        /// <summary>
        /// The explicit accessors store subscribers in the private delegate fields so the On...
        /// methods can raise them.
        /// </summary>
        public event EventHandler CurrentLayerChanged
        {
            add { _CurrentLayerChanged += value; }
            remove { _CurrentLayerChanged -= value; }
        }

        public event EventHandler CurrentTilesChanged
        {
            add { _CurrentTilesChanged += value; }
            remove { _CurrentTilesChanged -= value; }
        }

        public event EventHandler SelectedLayersChanged
        {
            add { _SelectedLayersChanged += value; }
            remove { _SelectedLayersChanged -= value; }
        }

        public event EventHandler SelectedTilesChanged
        {
            add { _SelectedTilesChanged += value; }
            remove { _SelectedTilesChanged -= value; }
        }

        #endregion
    }
}
