/*
 * Mirrors the project's selection state into four collections: the selected layers, the current
 * layer, the selected tiles of every selected tile layer, and the selected tiles of the current
 * layer alone. Initialize subscribes to the application's project watcher, and those events drive
 * UpdateSelectedLayers or the clear and rebuild methods. The clear and rebuild methods attach or
 * detach two handlers on each TileLayer's SelectedTilesChanged. One handler keeps the all-layers
 * tile list in step, and the other keeps the current-layer tile list in step. All four collections
 * share one lock, and each change event fires while that lock is held. The public Select methods
 * only set IsSelected or tile selection on layers, so the lists change only when those changes
 * come back as events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Nothing is tracked until Initialize runs, because the constructor only creates empty lists.
    /// </summary>
    public class SelectionServiceHandler : ISelectionServiceHandler
    {
        private readonly IPerseusApplication application;
        /// <summary>
        /// Guards selectedLayers, selectedTiles and currentTiles, and the currentLayer updates made
        /// inside the mutating methods.
        /// </summary>
        private object selectionLock = new object();
        /// <summary>
        /// Order matters here, because the last entry becomes the current layer whenever no other
        /// layer is current.
        /// </summary>
        private List<ILayer> selectedLayers;
        /// <summary>
        /// Holds the selected tiles of every selected tile layer, without duplicates by Contains,
        /// so tiles of several layers sit side by side.
        /// </summary>
        private List<TileData> selectedTiles;
        private ILayer currentLayer;
        /// <summary>
        /// Holds only the current layer's selected tiles, and RefreshCurrentTiles drops tiles of
        /// any other layer.
        /// </summary>
        private List<TileData> currentTiles;

        public SelectionServiceHandler(IPerseusApplication application)
        {
            this.application = application;

            selectedLayers = new List<ILayer>();
            selectedTiles = new List<TileData>();
            currentLayer = null;
            currentTiles = new List<TileData>();
        }

        /// <summary>
        /// Call this once after construction. The handlers are attached before the initial scan, so
        /// the scan runs with event tracking already in place.
        /// </summary>
        public void Initialize()
        {
            this.application.ProjectWatcher.ProjectChanging += ProjectWatcher_ProjectChanging;
            this.application.ProjectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            this.application.ProjectWatcher.LayerTreeSelectedItemChanged += ProjectWatcher_LayerTreeSelectedItemChanged;
            this.application.ProjectWatcher.CurrentLayerChanged += ProjectWatcher_CurrentLayerChanged;
            this.application.ProjectWatcher.LayerRemoved += this.ProjectWatcher_LayerRemoved;
            this.application.ProjectWatcher.GroupRemoved += this.ProjectWatcher_GroupRemoved;
            this.application.ProjectWatcher.TileLayerResized += this.ProjectWatcher_TileLayerResized;
            // Picks up whatever selection and current layer the already-loaded project has, so the
            // lists are correct from the start and not only after the first event.
            InitSelectedLayersFromProject();
        }

        private void ProjectWatcher_TileLayerResized(object sender, TileLayerResizedEventArgs e)
        {
            // Only a selected layer's tiles belong in SelectedTiles.
            if (this.SelectedLayers.Contains(e.TileLayer))
            {
                RefreshLayerTiles(e.TileLayer);
            }
        }

        private void ProjectWatcher_ProjectChanging(object sender, ProjectChangeEventArgs e)
        {
            // The old project's tile layers are unhooked and their tiles dropped before the
            // switch, so no handler stays attached to layers of a project that is going away.
            ClearSelectedLayersFromProject();
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            // Rebuilds the selection from the new project's IsSelected flags, or clears it when
            // there is now no project.
            InitSelectedLayersFromProject();
        }

        private PerseusProject CurrentProject
        {
            get
            {
                return this.application.ProjectManager.CurrentProject;
            }
        }

        /// <summary>
        /// Writes to the project, not to the field. The currentLayer field is only updated when the
        /// watcher raises CurrentLayerChanged and the handler below copies the value back.
        /// </summary>
        private void SetCurrentLayer(ILayer layer)
        {
            if (this.CurrentProject != null)
            {
                this.CurrentProject.CurrentLayer = layer;
            }
        }

        private void ProjectWatcher_CurrentLayerChanged(object sender, EventArgs e)
        {
            // Copies the project's current layer into the private setter, which raises this
            // class's CurrentLayerChanged only when the reference differs.
            this.CurrentLayer = this.CurrentProject.CurrentLayer;
        }

        #region ISelectionServiceHandler Members

        public ILayer CurrentLayer
        {
            get
            {
                return this.currentLayer;
            }

            private set
            {
                // ILayer is an interface, so this is a reference comparison, and assigning the
                // same layer again raises no event.
                if (this.currentLayer != value)
                {
                    this.currentLayer = value;
                    this.OnCurrentLayerChanged();
                }
            }
        }

        public event EventHandler CurrentLayerChanged;

        private void OnCurrentLayerChanged()
        {
            // Copying the delegate to a local first means a handler that unsubscribes between the
            // null check and the call cannot make the call hit null.
            EventHandler handler = this.CurrentLayerChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The event is raised even when the list was already empty.
        /// </summary>
        private void ClearCurrentTiles()
        {
            this.currentTiles.Clear();
            this.OnCurrentTilesChanged();
        }

        /// <summary>
        /// Syncs currentTiles to the given layer's selected tiles by diff, so the event fires only
        /// on a real change. For example, with currentTiles {A,B} and the layer selecting {B,C}, A
        /// is removed, C is added and one event is raised.
        /// </summary>
        private void RefreshCurrentTiles(TileLayer tileLayer)
        {
            lock (this.selectionLock)
            {
                List<TileData> tilesToRemove = new List<TileData>();
                List<TileData> selectedTilesInLayer = tileLayer.GetSelectedTiles();

                foreach (TileData tile in this.currentTiles)
                {
                    // A tile from another layer is also removed, which is how a switch of current
                    // layer empties out the old layer's tiles.
                    if (tile.TileLayer != tileLayer || !selectedTilesInLayer.Contains(tile))
                    {
                        tilesToRemove.Add(tile);
                    }
                }

                List<TileData> tilesToAdd = new List<TileData>();

                foreach (TileData tile in selectedTilesInLayer)
                {
                    if (!this.currentTiles.Contains(tile))
                    {
                        tilesToAdd.Add(tile);
                    }
                }

                // Removals and additions are collected first and applied afterwards, because
                // changing currentTiles while enumerating it would throw.
                foreach (TileData tile in tilesToRemove)
                {
                    this.currentTiles.Remove(tile);
                }

                this.currentTiles.AddRange(tilesToAdd);

                if (tilesToRemove.Count > 0 || tilesToAdd.Count > 0)
                {
                    this.OnCurrentTilesChanged();
                }
            }
        }

        private void CurrentLayer_SelectedTilesChanged(object sender, EventArgs e)
        {
            TileLayer tileLayer = sender as TileLayer;

            // Guards against stale calls: only the layer that is current right now may refresh
            // currentTiles.
            if (tileLayer != null && tileLayer == this.CurrentLayer)
            {
                RefreshCurrentTiles(tileLayer);
            }
        }

        /// <summary>
        /// Returns the live field itself, unlike SelectedTiles and SelectedLayers, so callers see
        /// later changes and read it outside the lock.
        /// </summary>
        public IList<TileData> CurrentTiles
        {
            get
            {
                return this.currentTiles;
            }
        }

        public event EventHandler CurrentTilesChanged;

        private void OnCurrentTilesChanged()
        {
            EventHandler handler = this.CurrentTilesChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void ProjectWatcher_LayerRemoved(object sender, LayerRemovedEventArgs e)
        {
            // Removing a deleted layer detaches its tile handlers and drops its tiles, and if it
            // was current, it also clears the project's current layer.
            this.RemoveSelectedLayer(e.Layer);
        }

        private void ProjectWatcher_GroupRemoved(object sender, GroupRemovedEventArgs e)
        {
            // A removed group goes through the same path as a layer, because LayerGroup is passed
            // as an ILayer.
            this.RemoveSelectedLayer(e.LayerGroup);
        }

        private void ProjectWatcher_LayerTreeSelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            // Tree selection events are ignored while no project is loaded.
            if (this.CurrentProject != null)
            {
                if (e.Selected)
                {
                    this.AddSelectedLayer(e.SelectedItem as ILayer);
                }
                else
                {
                    this.RemoveSelectedLayer(e.SelectedItem as ILayer);
                }
            }
        }

        /// <summary>
        /// Wraps one layer in a list so that single adds share UpdateSelectedLayers' handler and
        /// current-layer logic.
        /// </summary>
        private void AddSelectedLayer(ILayer layer)
        {
            List<ILayer> toAdd = new List<ILayer>(1);
            toAdd.Add(layer);
            this.UpdateSelectedLayers(toAdd, null);
        }

        private void AddSelectedLayers(IEnumerable<ILayer> layers)
        {
            this.UpdateSelectedLayers(layers, null);
        }

        /// <summary>
        /// Single removals likewise go through UpdateSelectedLayers with no additions.
        /// </summary>
        private void RemoveSelectedLayer(ILayer layer)
        {
            List<ILayer> toRemove = new List<ILayer>(1);
            toRemove.Add(layer);
            this.UpdateSelectedLayers(null, toRemove);
        }

        private void RemoveSelectedLayers(IEnumerable<ILayer> layers)
        {
            this.UpdateSelectedLayers(null, layers);
        }

        /// <summary>
        /// Fully unhooks and empties the selection, raising the change events. It returns early
        /// when nothing is selected and no layer is current, and then raises no events at all.
        /// </summary>
        private void ClearSelectedLayersFromProject()
        {
            lock (this.selectionLock)
            {
                if (this.selectedLayers.Count == 0 && this.CurrentLayer == null)
                {
                    return;
                }

                // Only a tile layer carries the current-layer handler, so only a tile layer has
                // one to detach.
                if (this.CurrentLayer != null && this.CurrentLayer is TileLayer)
                {
                    ((TileLayer)this.CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                }

                this.ClearCurrentTiles();

                // Every selected tile layer loses its all-layers handler and its tiles, so none of
                // them keeps calling back into this instance after the clear.
                foreach (ILayer layer in this.selectedLayers)
                {
                    if (layer is TileLayer)
                    {
                        ((TileLayer)layer).SelectedTilesChanged -= SelectedLayer_SelectedTilesChanged;
                        this.UnselectLayerTiles((TileLayer)layer);
                    }
                }

                // The private setter is used here, not SetCurrentLayer, so the project's own
                // current layer is left untouched and only this mirror is reset.
                this.CurrentLayer = null;
                this.selectedLayers.Clear();
                this.OnSelectedLayersChanged();
            }
        }

        /// <summary>
        /// Adds layers that are flagged IsSelected but not yet listed, so layers already present
        /// are neither added twice nor hooked twice.
        /// </summary>
        private void InitSelectedLayersFromProject()
        {
            if (this.CurrentProject != null)
            {
                lock (this.selectionLock)
                {
                    bool changed = false;
                    List<ILayer> addedLayers = new List<ILayer>();

                    foreach (ILayer layer in this.CurrentProject.AllLayers<ILayer>(false))
                    {
                        if (layer.IsSelected && !this.selectedLayers.Contains(layer))
                        {
                            this.selectedLayers.Add(layer);
                            addedLayers.Add(layer);
                            changed = true;
                        }
                    }

                    // SelectedLayersChanged fires once for the whole scan, before the tile lists
                    // are filled, so its handlers see layers whose tiles are not yet in
                    // SelectedTiles.
                    if (changed)
                    {
                        this.OnSelectedLayersChanged();
                    }

                    // Adopts the project's current layer first; the last selected layer is used
                    // only when the project has none.
                    this.CurrentLayer = this.CurrentProject.CurrentLayer;

                    foreach (ILayer layer in addedLayers)
                    {
                        if (layer is TileLayer)
                        {
                            ((TileLayer)layer).SelectedTilesChanged += SelectedLayer_SelectedTilesChanged;
                            this.SelectLayerTiles((TileLayer)layer);
                        }
                    }

                    // The current tile layer gets the second handler and an immediate refresh, so
                    // currentTiles matches it without waiting for a tile event.
                    if (this.CurrentLayer != null && this.CurrentLayer is TileLayer)
                    {
                        ((TileLayer)this.CurrentLayer).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                        this.RefreshCurrentTiles((TileLayer)this.CurrentLayer);
                    }

                    // Fallback for a project with selected layers but no current one. The last
                    // selected layer is set in the project, and it is hooked and refreshed here
                    // directly.
                    if (this.CurrentLayer == null && this.selectedLayers.Count > 0)
                    {
                        SetCurrentLayer(this.selectedLayers.Last());
                        if (this.selectedLayers.Last() is TileLayer)
                        {
                            ((TileLayer)this.selectedLayers.Last()).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                            this.RefreshCurrentTiles((TileLayer)this.selectedLayers.Last());
                        }
                    }
                }
            }
            else
            {
                ClearSelectedLayersFromProject();
            }
        }

        /// <summary>
        /// Removals run before additions, and either argument may be null. Passing a layer already
        /// listed, or one not listed, changes nothing for it, and SelectedLayersChanged fires once
        /// if any list entry changed.
        /// </summary>
        private void UpdateSelectedLayers(IEnumerable<ILayer> toAdd, IEnumerable<ILayer> toRemove)
        {
            lock (this.selectionLock)
            {
                bool changed = false;

                if (toRemove != null)
                {
                    foreach (ILayer layer in toRemove)
                    {
                        // When the current layer is removed, its current-tile handler is detached
                        // and currentTiles emptied first, so no tile event from it can refill the
                        // list.
                        if (layer == this.CurrentLayer)
                        {
                            if (this.CurrentLayer is TileLayer)
                            {
                                ((TileLayer)this.CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                            }
                            this.ClearCurrentTiles();
                        }

                        // Unhooks the all-layers handler and drops this layer's tiles from
                        // selectedTiles even if the layer was not in the list.
                        if (layer is TileLayer)
                        {
                            ((TileLayer)layer).SelectedTilesChanged -= SelectedLayer_SelectedTilesChanged;
                            this.UnselectLayerTiles((TileLayer)layer);
                        }

                        // The current layer is cleared in the project only after its tiles are
                        // gone, so listeners of the project's change see empty tile lists.
                        if (layer == this.CurrentLayer)
                        {
                            this.SetCurrentLayer(null);
                        }

                        // Remove returns false for a layer that was not listed, so only real
                        // removals count as a change.
                        if (this.selectedLayers.Remove(layer))
                        {
                            changed = true;
                        }
                    }
                }

                // Stays null when no additions were passed, which skips the whole current-layer
                // switch below.
                List<ILayer> addedLayers = null;
                if (toAdd != null)
                {
                    addedLayers = new List<ILayer>();
                    foreach (ILayer layer in toAdd)
                    {
                        if (!this.selectedLayers.Contains(layer))
                        {
                            this.selectedLayers.Add(layer);
                            addedLayers.Add(layer);
                            changed = true;
                        }
                    }
                }

                if (changed)
                {
                    this.OnSelectedLayersChanged();
                }

                if (addedLayers != null)
                {
                    // The last newly added layer becomes current. For example, adding [L1, L2]
                    // while L0 is current detaches L0, empties currentTiles and sets L2 as current
                    // in the project. If every layer passed was already listed, the current layer
                    // stays as it was.
                    if (addedLayers.Count > 0 && this.CurrentLayer != addedLayers.Last())
                    {
                        // currentTiles is only emptied when the old current layer was a tile
                        // layer, since only tile layers fill it.
                        if (this.CurrentLayer != null && this.CurrentLayer is TileLayer)
                        {
                            ((TileLayer)this.CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                            this.ClearCurrentTiles();
                        }
                        SetCurrentLayer(addedLayers.Last());
                    }

                    // Each added tile layer starts feeding SelectedTiles now, with its tiles
                    // already selected copied in at once.
                    foreach (ILayer layer in addedLayers)
                    {
                        if (layer is TileLayer)
                        {
                            ((TileLayer)layer).SelectedTilesChanged += SelectedLayer_SelectedTilesChanged;
                            this.SelectLayerTiles((TileLayer)layer);
                        }
                    }

                    if (addedLayers.Count > 0 && addedLayers.Last() is TileLayer)
                    {
                        // A layer that was already current is hooked once, not twice.
                        ((TileLayer)addedLayers.Last()).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                        ((TileLayer)addedLayers.Last()).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                        this.RefreshCurrentTiles((TileLayer)addedLayers.Last());
                    }
                }

                // After a removal leaves no current layer, the last remaining selected layer takes
                // over and is hooked and refreshed, so a non-empty selection gets a current layer
                // here.
                if (this.CurrentLayer == null && this.selectedLayers.Count > 0)
                {
                    SetCurrentLayer(this.selectedLayers.Last());
                    if (this.selectedLayers.Last() is TileLayer)
                    {
                        ((TileLayer)this.selectedLayers.Last()).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                        this.RefreshCurrentTiles((TileLayer)this.selectedLayers.Last());
                    }
                }
            }
        }

        private void SetSelectedLayers(IEnumerable<ILayer> layers)
        {
            lock (this.selectionLock)
            {
                bool changed = false;
                List<ILayer> toRemove = new List<ILayer>(this.selectedLayers);

                foreach (ILayer layer in toRemove)
                {
                    if (!layers.Contains(layer))
                    {
                        if (layer == this.CurrentLayer)
                        {
                            if (this.CurrentLayer is TileLayer)
                            {
                                ((TileLayer)this.CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                            }
                            this.ClearCurrentTiles();
                        }

                        if (layer is TileLayer)
                        {
                            ((TileLayer)layer).SelectedTilesChanged -= SelectedLayer_SelectedTilesChanged;
                            this.UnselectLayerTiles((TileLayer)layer);
                        }

                        if (layer == this.CurrentLayer)
                        {
                            this.SetCurrentLayer(null);
                        }

                        this.selectedLayers.Remove(layer);
                        changed = true;
                    }
                }

                List<ILayer> toAdd = new List<ILayer>();
                foreach (ILayer layer in layers)
                {
                    if (!this.selectedLayers.Contains(layer))
                    {
                        this.selectedLayers.Add(layer);
                        toAdd.Add(layer);
                        changed = true;
                    }
                }

                if (changed)
                {
                    this.OnSelectedLayersChanged();
                }

                if (toAdd != null)
                {
                    if (toAdd.Count > 0 && this.CurrentLayer != toAdd.Last())
                    {
                        if (this.CurrentLayer != null && this.CurrentLayer is TileLayer)
                        {
                            ((TileLayer)this.CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                            this.ClearCurrentTiles();
                        }
                        SetCurrentLayer(toAdd.Last());
                    }

                    foreach (ILayer layer in toAdd)
                    {
                        if (layer is TileLayer)
                        {
                            ((TileLayer)layer).SelectedTilesChanged += SelectedLayer_SelectedTilesChanged;
                            this.SelectLayerTiles((TileLayer)layer);
                        }
                    }

                    if (toAdd.Count > 0 && toAdd.Last() is TileLayer)
                    {
                        this.RefreshCurrentTiles((TileLayer)toAdd.Last());
                        ((TileLayer)toAdd.Last()).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                        ((TileLayer)toAdd.Last()).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Changes only IsSelected flags, and the selected-layers list follows through the
        /// watcher's events. A layer that the project cannot find by its Guid throws.
        /// </summary>
        public void Select(ILayer layer)
        {
            if (layer == null)
            {
                throw new ArgumentException("Layer cannot be null.");
            }

            ILayer foundLayer = this.CurrentProject.FindLayer(layer.Guid);
            if (foundLayer == null)
            {
                throw new Exception("Layer not found.");
            }

            // SelectedLayers returns a copy, so the loop stays valid even if setting IsSelected
            // leads back into this class and changes the list.
            IList<ILayer> unselectLayers = this.SelectedLayers;
            foreach (ILayer unselectLayer in unselectLayers)
            {
                if (unselectLayer != layer)
                {
                    unselectLayer.IsSelected = false;
                }
            }

            if (layer != null)
            {
                layer.IsSelected = true;
            }
        }

        /// <summary>
        /// Selects the group that owns the layer and returns it, or returns null and selects
        /// nothing when FindOwnerGroup finds no owner group.
        /// </summary>
        public ILayerGroup SelectParent(ILayer layer)
        {
            if (layer == null)
            {
                throw new ArgumentException("Layer cannot be null.");
            }

            ILayer foundLayer = this.CurrentProject.FindLayer(layer.Guid);
            if (foundLayer == null)
            {
                throw new Exception("Layer not found.");
            }

            // The owner is looked up for the project's own instance found by Guid, not for the
            // reference the caller passed.
            LayerGroup parent = this.CurrentProject.FindOwnerGroup(foundLayer);
            if (parent != null)
            {
                Select(parent);
                return parent;
            }

            return null;
        }

        /// <summary>
        /// Copies the list under the lock, so callers get a snapshot that later changes do not
        /// alter.
        /// </summary>
        public IList<ILayer> SelectedLayers
        {
            get
            {
                lock (this.selectionLock)
                {
                    return new List<ILayer>(this.selectedLayers);
                }
            }
        }

        public event EventHandler SelectedLayersChanged;

        private void OnSelectedLayersChanged()
        {
            EventHandler handler = this.SelectedLayersChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Attached to every selected tile layer, so a tile change in any of them updates
        /// SelectedTiles.
        /// </summary>
        private void SelectedLayer_SelectedTilesChanged(object sender, EventArgs e)
        {
            TileLayer tileLayer = sender as TileLayer;

            if (tileLayer != null)
            {
                RefreshLayerTiles(tileLayer);
            }
        }
        /// <summary>
        /// Like RefreshCurrentTiles, but it only touches this layer's tiles, so tiles of other
        /// selected layers stay put. For example, with {A1,B1} listed and layer A now selecting
        /// {A2}, A1 is dropped, A2 added, and B1 kept.
        /// </summary>
        private void RefreshLayerTiles(TileLayer tileLayer)
        {
            lock (this.selectionLock)
            {
                List<TileData> tilesToRemove = new List<TileData>();
                List<TileData> selectedTilesInLayer = tileLayer.GetSelectedTiles();

                foreach (TileData tile in this.selectedTiles)
                {
                    // A tile whose TileLayer is null no longer belongs to any layer, so it is
                    // dropped on any refresh, whichever layer triggered it.
                    if ((tile.TileLayer == tileLayer && !selectedTilesInLayer.Contains(tile)) ||
                        tile.TileLayer == null)
                    {
                        tilesToRemove.Add(tile);
                    }
                }

                List<TileData> tilesToAdd = new List<TileData>();

                foreach (TileData tile in selectedTilesInLayer)
                {
                    if (!this.selectedTiles.Contains(tile))
                    {
                        tilesToAdd.Add(tile);
                    }
                }

                foreach (TileData tile in tilesToRemove)
                {
                    this.selectedTiles.Remove(tile);
                }

                // New tiles are appended at the end, so existing entries keep their order.
                this.selectedTiles.AddRange(tilesToAdd);

                if (tilesToRemove.Count > 0 || tilesToAdd.Count > 0)
                {
                    this.OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Removes every tile that belongs to the layer, and raises an event only if at least one
        /// was listed.
        /// </summary>
        private void UnselectLayerTiles(TileLayer tileLayer)
        {
            lock (this.selectionLock)
            {
                List<TileData> tilesToRemove = new List<TileData>();

                foreach (TileData tile in this.selectedTiles)
                {
                    if (tile.TileLayer == tileLayer)
                    {
                        tilesToRemove.Add(tile);
                    }
                }

                foreach (TileData tile in tilesToRemove)
                {
                    this.selectedTiles.Remove(tile);
                }

                if (tilesToRemove.Count > 0)
                {
                    this.OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Copies the layer's selected tiles in, skipping ones already listed, so calling it twice
        /// for one layer adds nothing the second time.
        /// </summary>
        private void SelectLayerTiles(TileLayer tileLayer)
        {
            lock (this.selectionLock)
            {
                List<TileData> tilesToAdd = new List<TileData>();

                foreach (TileData tile in tileLayer.GetSelectedTiles())
                {
                    if (!this.selectedTiles.Contains(tile))
                    {
                        tilesToAdd.Add(tile);
                    }
                }

                foreach (TileData tile in tilesToAdd)
                {
                    this.selectedTiles.Add(tile);
                }

                if (tilesToAdd.Count > 0)
                {
                    this.OnSelectedTilesChanged();
                }
            }
        }

        private void UnselectUnselectedTiles()
        {
            lock (this.selectionLock)
            {
                List<TileData> tilesToRemove = new List<TileData>();

                foreach (TileData tile in this.selectedTiles)
                {
                    if (!tile.TileLayer.IsSelected)
                    {
                        tilesToRemove.Add(tile);
                    }
                }

                foreach (TileData tile in tilesToRemove)
                {
                    this.selectedTiles.Remove(tile);
                }

                if (tilesToRemove.Count > 0)
                {
                    this.OnSelectedTilesChanged();
                }
            }
        }

        private void SelectSelectedTiles()
        {
            lock (this.selectionLock)
            {
                List<TileData> tilesToAdd = new List<TileData>();

                foreach (ILayer layer in this.selectedLayers)
                {
                    TileLayer tileLayer = layer as TileLayer;
                    if (tileLayer != null)
                    {
                        foreach (TileData tile in tileLayer.GetSelectedTiles())
                        {
                            if (!this.selectedTiles.Contains(tile))
                            {
                                tilesToAdd.Add(tile);

                            }
                        }
                    }
                }

                foreach (TileData tile in tilesToAdd)
                {
                    this.selectedTiles.Add(tile);
                }

                if (tilesToAdd.Count > 0)
                {
                    this.OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Changes the tile's own layer, and SelectedTiles and CurrentTiles follow only through
        /// that layer's SelectedTilesChanged, so only if the layer is selected or current.
        /// </summary>
        public void Select(TileData tileToSelect, bool append)
        {
            if (tileToSelect == null)
            {
                throw new ArgumentNullException("Tile must not be null");
            }

            // append adds to the layer's existing tile selection; otherwise the layer ends up with
            // just this tile.
            if (append)
            {
                tileToSelect.TileLayer.SelectTile(tileToSelect);
            }
            else
            {
                tileToSelect.TileLayer.SetSingleSelectedTile(tileToSelect);
            }
        }

        /// <summary>
        /// Unlike the single-tile overload, a null sequence or a null tile in it is not checked
        /// here.
        /// </summary>
        public void Select(IEnumerable<TileData> tilesToSelect, bool append)
        {
            if (append)
            {
                foreach (TileData tileToSelect in tilesToSelect)
                {
                    tileToSelect.TileLayer.SelectTile(tileToSelect);
                }
            }
            else
            {
                // Only the first tile resets its layer's selection, and the rest are appended. For
                // example, tiles a1 and a2 of layer L1 plus b1 of L2 leave L1 with {a1,a2}, while
                // b1 is added to whatever L2 already had.
                bool first = true;
                foreach (TileData tileToSelect in tilesToSelect)
                {
                    if (first)
                    {
                        tileToSelect.TileLayer.SetSingleSelectedTile(tileToSelect);
                        first = false;
                    }
                    else
                    {
                        tileToSelect.TileLayer.SelectTile(tileToSelect);
                    }
                }
            }
        }

        /// <summary>
        /// Copied under the lock like SelectedLayers, so enumerating the result cannot collide with
        /// a refresh.
        /// </summary>
        public IList<TileData> SelectedTiles
        {
            get
            {
                lock (this.selectionLock)
                {
                    return new List<TileData>(this.selectedTiles);
                }
            }
        }

        public event EventHandler SelectedTilesChanged;

        private void OnSelectedTilesChanged()
        {
            EventHandler handler = this.SelectedTilesChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
