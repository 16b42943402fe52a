/*
 * Exposes the loaded project's layer tree to plugins through public adapter types: it resolves
 * public layers back to project layers by Guid, performs moves, deletions and creations, and
 * raises the project watcher's layer events again as its own. Initialize must run after
 * construction, because it subscribes to the watcher and captures the current project. Until it
 * runs, CurrentProject is null, so every public mutating call throws from CheckAvailability. Each
 * mutating public method checks availability on the caller's thread and then runs its Internal
 * counterpart through DispatchIfNecessary, which runs it synchronously on the WPF dispatcher
 * thread, so a captured result variable is filled before the method returns. CurrentProject is
 * shared by all members and is replaced whenever the watcher reports a project change.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using Rendario.Applications.Common;
using Rendario.Applications.Perseus.Base;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Position = Rendario.Applications.Perseus.Base.Types.Position;
using Angle = Rendario.Applications.Perseus.Base.Types.Angle;
using Length = Rendario.Applications.Perseus.Base.Types.Length;
using ILayer = Rendario.Applications.Perseus.Plugin.Interfaces.ILayer;
using ILayerGroup = Rendario.Applications.Perseus.Plugin.Interfaces.ILayerGroup;
using ITileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;
using TileLayerResizedEventArgs = Rendario.Applications.Perseus.Plugin.Interfaces.Services.TileLayerResizedEventArgs;
#endregion


namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class LayerManagerService : ILayersManagerService
    {
        /// <summary>
        /// Project that every Guid lookup runs against. It is null before Initialize and whenever
        /// ProjectChanged supplies a null new project, and CheckAvailability turns that into an
        /// exception.
        /// </summary>
        private PerseusProject CurrentProject { get; set; }

        /// <summary>
        /// Cached from application.ProjectWatcher in the constructor. MoveLayerInternal uses it to
        /// hold and release a layer's events and to signal the move.
        /// </summary>
        private readonly IProjectWatcher projectWatcher;
        private readonly IPerseusApplication application;
        private readonly ILayerLockService layerLockService;
        /// <summary>
        /// Instance created with the application and initialized in Initialize; the conversions
        /// themselves go through static Adapters members.
        /// </summary>
        private readonly Adapters adapters;

        /// <summary>
        /// Only stores dependencies. No events are subscribed and no project is captured until
        /// Initialize is called.
        /// </summary>
        public LayerManagerService(IPerseusApplication application, ILayerLockService layerLockService)
        {
            this.application = application;
            projectWatcher = this.application.ProjectWatcher;
            this.layerLockService = layerLockService;
            adapters = new Adapters(this.application);
        }

        /// <summary>
        /// Subscribing to ProjectChanged before reading CurrentProject means a project switch
        /// between the two steps is still picked up by the handler. Meant to be called once: a
        /// second call adds every handler again, so each forwarded event would be raised twice.
        /// </summary>
        public void Initialize()
        {
            adapters.Initialize();
            application.ProjectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            CurrentProject = application.ProjectManager.CurrentProject;
            application.ProjectWatcher.LayerRemoved += ProjectWatcher_LayerRemoved;
            application.ProjectWatcher.LayerAdded += ProjectWatcher_LayerAdded;
            application.ProjectWatcher.LayerMoved += ProjectWatcher_LayerMoved;
            application.ProjectWatcher.LayerBeingRemoved += ProjectWatcher_LayerBeingRemoved;
            application.ProjectWatcher.TileLayerReset += ProjectWatcher_TileLayerReset;
            application.ProjectWatcher.TileLayerResized += ProjectWatcher_TileLayerResized;
        }

        /// <summary>
        /// The watcher handlers below only unpack their event args and pass the internal layer to
        /// the matching On method, which wraps it in a public adapter before raising this service's
        /// event.
        /// </summary>
        private void ProjectWatcher_LayerBeingRemoved(object sender, LayerRemovedEventArgs e)
        {
            OnLayerBeingRemoved(e.Layer);
        }

        private void ProjectWatcher_LayerMoved(object sender, LayerMovedEventArgs e)
        {
            OnLayerMoved(e.Layer);
        }

        private void ProjectWatcher_LayerAdded(object sender, LayerAddedEventArgs e)
        {
            OnLayerAdded(e.Layer);
        }

        private void ProjectWatcher_LayerRemoved(object sender, LayerRemovedEventArgs e)
        {
            OnLayerRemoved(e.Layer);
        }

        private void ProjectWatcher_TileLayerReset(object sender, TileLayerResetEventArgs e)
        {
            OnTileLayerReset(e.TileLayer);
        }

        /// <summary>
        /// The watcher's own TileLayerResizedEventArgs is fully qualified because that name is
        /// aliased at the top of the file to the public plugin type raised by OnTileLayerResized.
        /// The left and up flags and the old column and row counts are passed through unchanged.
        /// </summary>
        private void ProjectWatcher_TileLayerResized(object sender, Rendario.Applications.Perseus.Interfaces.TileLayerResizedEventArgs e)
        {
            OnTileLayerResized(e.TileLayer, e.Left, e.Up, e.OldColumns, e.OldRows);
        }

        /// <summary>
        /// Replaces the project reference, so later calls resolve Guids against the new project.
        /// Adapters handed out earlier are not touched here.
        /// </summary>
        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            CurrentProject = e.NewProject;
        }

        /// <summary>
        /// Runs on the caller's thread before any dispatch, so a missing project fails without a
        /// trip to the UI thread. The public create, copy, move, delete and name-verification
        /// methods call it; the data size, lookup and enumeration methods do not.
        /// </summary>
        private void CheckAvailability()
        {
            if (CurrentProject == null)
            {
                throw new Exception("Service not available. No project loaded.");
            }
        }

        private void OnLayerBeingRemoved(Rendario.Applications.Perseus.Project.ILayer layer)
        {
            // Convert to public type and event out.
            LayerBeingRemoved.InvokeWithExceptionLogging(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
        }

        private void OnLayerRemoved(Rendario.Applications.Perseus.Project.ILayer layer)
        {
            // Convert to public type and event out.
            LayerRemoved.InvokeWithExceptionLogging(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
        }

        private void OnLayerAdded(Rendario.Applications.Perseus.Project.ILayer layer)
        {
            // Convert to public type and event out.
            LayerAdded.InvokeWithExceptionLogging(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
        }

        private void OnLayerMoved(Rendario.Applications.Perseus.Project.ILayer layer)
        {
            // Convert to public type and event out.
            LayerMoved.InvokeWithExceptionLogging(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
        }

        private void OnTileLayerReset(TileLayer tileLayer)
        {
            // Convert to public type and event out.
            TileLayerReset.InvokeWithExceptionLogging(this, new TileLayerEventArgs(Adapters.CreateAdapter(tileLayer)));
        }

        private void OnTileLayerResized(TileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows)
        {
            // Convert to public type and event out.
            TileLayerResized.InvokeWithExceptionLogging(this,
                new TileLayerResizedEventArgs(Adapters.CreateAdapter(tileLayer), left, up, oldColumns, oldRows));
        }

        /// <summary>
        /// If a WPF application exists and the calling thread is not its dispatcher thread, the
        /// action runs through Dispatcher.Invoke, which waits for it to finish. Otherwise,
        /// including when there is no WPF application at all, it runs inline. Both paths are
        /// synchronous, so callers can read variables the action assigned as soon as this returns.
        /// </summary>
        private void DispatchIfNecessary(Action action)
        {
            Dispatcher dispatcher = System.Windows.Application.Current == null
                ? null
                : System.Windows.Application.Current.Dispatcher;

            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(action);
                return;
            }
            action();
        }

        /// <summary>
        /// Resolves the target group and the layer by Guid, validates the index, then either
        /// reorders within the target group or detaches the layer from its owner and inserts it
        /// into the target. A null index means append at the end.
        /// </summary>
        private void MoveLayerInternal(ILayer layer, ILayerGroup targetLayerGroup, int? newLayerIndex = default(int?))
        {
            if (targetLayerGroup == null)
            {
                throw new ArgumentNullException("Target group must be specified.");
            }
            // The target must resolve to a LayerGroup; a Guid naming a non-group layer yields null
            // here and throws.
            LayerGroup group = CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;
            if (group == null)
            {
                throw new Exception("Target group not found");
            }

            Rendario.Applications.Perseus.Project.ILayer foundLayer = CurrentProject.FindLayer(layer.Guid);
            if (foundLayer == null)
            {
                throw new Exception("Layer not found.");
            }

            // Because && binds tighter than ||, a null index passes both tests, since lifted
            // comparisons with null are false. The accepted range is 0 to Count inclusive: for a
            // group holding 3 layers, 3 passes and 4 throws.
            if (newLayerIndex != null && newLayerIndex < 0 || newLayerIndex > group.Layers.Count)
            {
                throw new ArgumentOutOfRangeException("New layer index out of range");
            }

            LayerGroup currentOwningGroup = CurrentProject.FindOwnerGroup(foundLayer);
            // Position of the layer inside the target group, or -1 when it currently lives in
            // another group or at the root.
            int currentIndex = group.Layers.IndexOf(foundLayer);
            // Work is done only when an explicit index differs from the current position, or when
            // no index is given and the layer sits outside the target group. With a null index and
            // the layer already in the target, nothing moves and no event is signalled.
            if (( newLayerIndex != null && newLayerIndex != currentIndex ) || ( newLayerIndex == null && currentIndex == -1 ))
            {
                // Example: a target holding 4 layers with a null index gives 4, so the layer is
                // appended at the end.
                int newIndex = newLayerIndex ?? group.Layers.Count;

                if (currentIndex < 0)
                {
                    // The layer's watcher events are held while it is taken out and reinserted.
                    // They are released in finally, so an exception from Remove or Insert cannot
                    // leave them suspended, and the single SignalLayerMoved below reports the
                    // change.
                    projectWatcher.SuspendEventsForLayer(foundLayer);

                    try
                    {
                        // Find owning group and remove from it, if it's being removed from the project root then just remove it.
                        if (currentOwningGroup == foundLayer)
                        {
                            // FindOwnerGroup returning the layer itself is taken to mean a root
                            // group, which lives in the project's LayerGroups list rather than
                            // inside another group.
                            CurrentProject.LayerGroups.Remove(foundLayer as LayerGroup);
                        }
                        else
                        {
                            currentOwningGroup.Layers.Remove(foundLayer);
                        }
                        group.Layers.Insert(newIndex, foundLayer);
                    }
                    finally
                    {
                        projectWatcher.ReleaseEventsForLayer(foundLayer);
                    }
                }
                else
                {
                    // Same-group case: the layer already sits in the target, so it is reordered in
                    // place from currentIndex to newIndex without being detached.
                    group.Layers.Move(currentIndex, newIndex);
                }

                // Signal layer moved event.
                projectWatcher.SignalLayerMoved(foundLayer);
            }
        }

        /// <summary>
        /// Maps the public adapter to the project layer by Guid before the real deletion, and
        /// throws if the layer is not in the current project.
        /// </summary>
        private void DeleteLayerInternal(ILayer layer)
        {
            Rendario.Applications.Perseus.Project.ILayer foundLayer = CurrentProject.FindLayer(layer.Guid);
            if (foundLayer == null)
            {
                throw new Exception("Layer not found.");
            }

            DeleteLayerInternal(foundLayer);
        }

        /// <summary>
        /// A group goes through DeleteLayerGroupInternal. For any other layer, pyramid, stitching,
        /// registration and queued pyramid work are cleared or stopped before the project entry is
        /// removed, so nothing is still working on the layer when it leaves the project.
        /// </summary>
        private void DeleteLayerInternal(Rendario.Applications.Perseus.Project.ILayer layer)
        {
            if (layer is LayerGroup)
            {
                DeleteLayerGroupInternal(layer as LayerGroup);
                return;
            }

            // clear the pyramid
            application.ImagePyramidManager.ClearPyramid(layer.Guid, false);

            TileLayer l = layer as TileLayer;
            if (l != null)
            {
                application.StitchManager.ClearStitchingDataStore(l, application.ProjectManager.CurrentProject.FileSystemLocation);
                application.StitchManager.StopRegistration(l);
                application.ImagePyramidManager.StopQueuedPyramidUpdates(l);
            }
            // The project entry is removed while holding an exclusive lock on the layer's Guid,
            // waited for up to 5 seconds. Disposing the returned handle at the end of the using
            // releases it.
            using (layerLockService[layer.Guid].WaitForExclusiveLock(TimeSpan.FromSeconds(5)))
            {
                // remove the layer
                CurrentProject.DeleteLayer(layer);
            }
        }

        /// <summary>
        /// Holds the group's exclusive lock for the whole teardown, so every child is deleted and
        /// the group itself removed under it; each child deletion also takes that child's own lock.
        /// </summary>
        private void DeleteLayerGroupInternal(LayerGroup layerGroup)
        {
            // remove all the child layers
            using (layerLockService[layerGroup.Guid].WaitForExclusiveLock(TimeSpan.FromSeconds(5)))
            {
                // Each deletion removes the child from the group, so index 0 is always the next
                // remaining child. The loop ends when the group is empty. A nested group is
                // emptied the same way before it goes.
                while (layerGroup.Layers.Count > 0)
                {
                    DeleteLayerInternal(layerGroup.Layers[0]);
                }
                CurrentProject.DeleteLayer(layerGroup);
            }
        }

        /// <summary>
        /// Builds an unselected group and gives it a unique name against the resolved parent before
        /// attaching it. It then adds the group to that parent, or to the project root when no
        /// target is given or the target's Guid does not resolve to a group.
        /// </summary>
        public ILayerGroup CreateLayerGroupInternal(string name, ILayerGroup targetLayerGroup = null)
        {
            Rendario.Applications.Perseus.Project.LayerGroup newGroup = new LayerGroup
            {
                DisplayName = name,
                IsSelected = false
            };

            LayerGroup parentGroup = null;
            if ( targetLayerGroup != null)
            {
                parentGroup = CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;
            }
            CurrentProject.AssignUniqueLayerName(parentGroup, newGroup, true);

            if (parentGroup != null)
            {
                parentGroup.Layers.Add(newGroup);
            }
            else
            {
                CurrentProject.LayerGroups.Add(newGroup);
            }

            return Adapters.CreateAdapter(newGroup);
        }

        /// <summary>
        /// Group resolution shared by the creation and copy methods: a null target falls back to
        /// FindAppropriateGroup, otherwise the Guid must resolve to a LayerGroup or the call
        /// throws. This overload sizes the layer by rows, columns and tileHfw, converting the
        /// public Position, Angle and Length values before handing off to the application's tile
        /// layer manager.
        /// </summary>
        public ITileLayer CreateNewTileLayerInternal(string name, ILayerGroup targetLayerGroup, Position position,
            Angle angle, uint rows, uint columns, Length tileHfw, ITileSetTemplate template, ITileLayerManager tileLayerManager)
        {
            LayerGroup group;
            if (targetLayerGroup == null)
            {
                group = FindAppropriateGroup();
            }
            else
            {
                group = CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;
            }
            if (group == null)
            {
                throw new Exception("Target Layer not found");
            }

            var layer = application.TileLayerManager.CreateNewTileLayer(tileLayerManager, group, name,
                position.ToPointLength(),
                angle.ToRendarioType(), rows, columns, tileHfw.ToRendarioType(), Adapters.GetTemplateForAdapter(template));
            return Adapters.CreateAdapter(layer);
        }

        /// <summary>
        /// Same group resolution. This overload sizes the layer by width and height packed into a
        /// SizeLength instead of a tile grid, and passes false as the final argument.
        /// </summary>
        public ITileLayer CreateNewTileLayerInternal(string name, ILayerGroup targetLayerGroup, Position position,
            Angle angle, Length width, Length height, ITileSetTemplate template, ITileLayerManager tileLayerManager)
        {
            LayerGroup group;
            if (targetLayerGroup == null)
            {
                group = FindAppropriateGroup();
            }
            else
            {
                group = CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;
            }
            if (group == null)
            {
                throw new Exception("Target Layer not found");
            }
            var size = new Rendario.Types.SizeLength(width.ToRendarioType(), height.ToRendarioType());
            var layer = application.TileLayerManager.CreateNewTileLayer(tileLayerManager, group, name, position.ToPointLength(), size, Adapters.GetTemplateForAdapter(template), angle.ToRendarioType(), false);
            return Adapters.CreateAdapter(layer);
        }

        /// <summary>
        /// Copies the source layer with CopyGrid into the resolved group under the given name. It
        /// then overwrites the copy's Origin, so the copy always sits at the requested position
        /// whatever CopyGrid assigned.
        /// </summary>
        private ITileLayer CopyTileLayerInternal(string name, ILayerGroup targetLayerGroup, Position position,
            ITileLayer tileLayerToCopy)
        {
            LayerGroup group;
            if (targetLayerGroup == null)
            {
                group = FindAppropriateGroup();
            }
            else
            {
                group = CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;
            }
            if (group == null)
            {
                throw new Exception("Target Layer not found");
            }

            var toCopy = Adapters.GetTileLayerForAdapter(tileLayerToCopy);

            var newLayer = application.TileLayerManager.CopyGrid(toCopy, group, name, false);
            newLayer.Origin = position.ToSalPosition();

            return Adapters.CreateAdapter(newLayer);
        }

        /// <summary>
        /// Template-only overload: null is passed for both position and angle, leaving them to the
        /// application's tile layer manager.
        /// </summary>
        public ITileLayer CreateNewTileLayerInternal(string name, ILayerGroup targetLayerGroup,
            ITileSetTemplate template, ITileLayerManager tileLayerManager)
        {
            LayerGroup group;
            if (targetLayerGroup == null)
            {
                group = FindAppropriateGroup();
            }
            else
            {
                group = CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;
            }
            if (group == null)
            {
                throw new Exception("Target Layer not found");
            }

            var layer = application.TileLayerManager.CreateNewTileLayer(tileLayerManager, group, name, null, Adapters.GetTemplateForAdapter(template),
                null, false);
            return Adapters.CreateAdapter(layer);
        }

        /// <summary>
        /// Picks a destination when the caller names no group. It uses the owner group of the
        /// currently selected layer if that group permits adding, else the first group in AllLayers
        /// order that permits adding, else a new root group named "Layer".
        /// </summary>
        private LayerGroup FindAppropriateGroup()
        {
            var selectionService = application.ServiceContainer.GetService<ISelectionService>();
            LayerGroup targetGroup = null;

            if (selectionService.CurrentLayer != null)
            {
                var sel = CurrentProject.FindLayer(selectionService.CurrentLayer.Guid);
                targetGroup = CurrentProject.FindOwnerGroup(sel);
            }

            if (targetGroup == null || !targetGroup.Permissions.HasFlag(LayerPermission.Add))
            {
                foreach (LayerGroup group in CurrentProject.AllLayers<LayerGroup>())
                {
                    if (group.Permissions.HasFlag(LayerPermission.Add))
                    {
                        targetGroup = group;
                        break;
                    }
                }
            }

            if (targetGroup == null)
            {
                // Create a group
                var grp = CreateLayerGroup("Layer");
                targetGroup = Adapters.GetLayerForAdapter(grp);
            }
            return targetGroup;
        }

        /// <summary>
        /// Validates a proposed display name and returns it trimmed. It throws on a null layer, on
        /// a name FileNameHelper rejects, or on a clash with another layer's name.
        /// </summary>
        private string VerifyLayerDisplayNameInternal(ILayer layer, string displayName)
        {
            if (layer == null)
            {
                throw new ArgumentNullException("Layer must be specified.");
            }

            string reason = string.Empty;
            if (FileNameHelper.IsInvalid(displayName, "Display Name", out reason))
            {
                throw new ArgumentException(reason);
            }
            string trimmedName = displayName.Trim();
            string lowerName = trimmedName.ToLower();

            // Uniqueness is case-insensitive and skips the layer being renamed. Example: " Scan 1
            // " is compared as "scan 1", so another layer called "SCAN 1" throws, while this same
            // layer already called "scan 1" does not.
            foreach (Rendario.Applications.Perseus.Project.ILayer l in CurrentProject.AllLayers<Rendario.Applications.Perseus.Project.ILayer>())
            {
                if (l.Guid != layer.Guid && l.DisplayName.ToLower().Equals(lowerName))
                {
                    throw new ArgumentException("Display Name must be unique");
                }
            }
            return trimmedName;
        }

        /// <summary>
        /// Mutating public methods share this shape: check for a project on the caller's thread,
        /// then run the Internal version through DispatchIfNecessary. Exceptions thrown by the
        /// Internal code reach the caller.
        /// </summary>
        public void MoveLayer(ILayer layer, ILayerGroup targetLayerGroup, int? newLayerIndex = null)
        {
            CheckAvailability();
            DispatchIfNecessary(() => { MoveLayerInternal(layer, targetLayerGroup, newLayerIndex); });
        }

        public void DeleteLayer(ILayer layer)
        {
            CheckAvailability();
            DispatchIfNecessary(() => { DeleteLayerInternal(layer); });
        }

        /// <summary>
        /// createdGroup is assigned inside the lambda and read only after DispatchIfNecessary
        /// returns, which works because both of its paths run the action to completion first.
        /// </summary>
        public ILayerGroup CreateLayerGroup(string name, ILayerGroup targetLayerGroup = null)
        {
            CheckAvailability();

            ILayerGroup createdGroup = null;
            DispatchIfNecessary(() => { createdGroup = CreateLayerGroupInternal(name, targetLayerGroup); });

            return createdGroup;
        }

        /// <summary>
        /// The target parameter is typed ILayer rather than ILayerGroup;
        /// CreateAnnotationLayerInternal still requires its Guid to resolve to a LayerGroup.
        /// </summary>
        public IAnnotationLayer CreateAnnotationLayer(string name, ILayer targetLayerGroup, Position position,
            Angle angle, Length width, Length height, IAnnotationManager annotationManager)
        {
            CheckAvailability();
            IAnnotationLayer createdAnnotationLayer = null;
            DispatchIfNecessary(
                () =>
                {
                    createdAnnotationLayer = CreateAnnotationLayerInternal(name, targetLayerGroup, position, angle,
                        width, height, annotationManager);
                });
            return createdAnnotationLayer;
        }

        /// <summary>
        /// Uses the same group resolution as the tile layer creators. The annotation layer is
        /// created through the application's tile layer manager with a size built from width and
        /// height.
        /// </summary>
        private IAnnotationLayer CreateAnnotationLayerInternal(string name, ILayer targetLayerGroup, Position position,
            Angle angle, Length width, Length height, IAnnotationManager annotationManager)
        {
            LayerGroup group;
            if (targetLayerGroup == null)
            {
                group = FindAppropriateGroup();
            }
            else
            {
                group = CurrentProject.FindLayer(targetLayerGroup.Guid) as LayerGroup;
            }
            if (group == null)
            {
                throw new Exception("Target Layer not found");
            }
            var size = new Rendario.Types.SizeLength(width.ToRendarioType(), height.ToRendarioType());

            var layer = application.TileLayerManager.CreateNewAnnotationLayer(annotationManager, group, name, position.ToPointLength(), size, angle.ToRendarioType());

            return Adapters.CreateAdapter(layer);
        }

        /// <summary>
        /// Passes null as the template into the grid-sized internal overload.
        /// </summary>
        public ITileLayer CreateNewTileLayer(string name, ILayerGroup targetLayerGroup, Position position, Angle angle, uint rows, uint columns,
            Length tileHfw, ITileLayerManager tileLayerManager)
        {
            CheckAvailability();
            ITileLayer createdTileLayer = null;
            DispatchIfNecessary(
                () => { createdTileLayer = CreateNewTileLayerInternal(name, targetLayerGroup, position, angle, rows, columns, tileHfw, null, tileLayerManager); });
            return createdTileLayer;
        }

        public ITileLayer CreateNewTileLayer(string name, ILayerGroup targetLayerGroup, Position position, Angle angle, uint rows, uint columns, Length tileHfw, ITileSetTemplate template, ITileLayerManager tileLayerManager)
        {
            CheckAvailability();
            ITileLayer createdTileLayer = null;
            DispatchIfNecessary(
                () => { createdTileLayer = CreateNewTileLayerInternal(name, targetLayerGroup, position, angle, rows, columns, tileHfw, template, tileLayerManager); });
            return createdTileLayer;
        }

        public ITileLayer CreateNewTileLayer(string name, ILayerGroup targetLayerGroup, Position position, Angle angle, Length width, Length height, ITileSetTemplate template, ITileLayerManager tileLayerManager)
        {
            CheckAvailability();
            ITileLayer createdTileLayer = null;
            DispatchIfNecessary(
                () => { createdTileLayer = CreateNewTileLayerInternal(name, targetLayerGroup, position, angle, width, height, template, tileLayerManager); });
            return createdTileLayer;
        }
        public ITileLayer CopyTileLayer(string name, ILayerGroup targetLayerGroup, Position position, ITileLayer tileLayerToCopy)
        {
            CheckAvailability();
            ITileLayer createdTileLayer = null;
            DispatchIfNecessary(
                () => { createdTileLayer = CopyTileLayerInternal(name, targetLayerGroup, position, tileLayerToCopy); });
            return createdTileLayer;
        }

        public ITileLayer CreateNewTileLayer(string name, ILayerGroup targetLayerGroup, ITileSetTemplate template, ITileLayerManager tileLayerManager)
        {
            CheckAvailability();
            ITileLayer createdTileLayer = null;
            DispatchIfNecessary(
                () => { createdTileLayer = CreateNewTileLayerInternal(name, targetLayerGroup, template, tileLayerManager); });
            return createdTileLayer;
        }

        /// <summary>
        /// Returns the trimmed name on success. On failure the ArgumentException propagates and no
        /// value is returned.
        /// </summary>
        public string VerifyLayerDisplayName(ILayer layer, string displayName)
        {
            CheckAvailability();
            string resultName = null;
            DispatchIfNecessary(() => { resultName = VerifyLayerDisplayNameInternal(layer, displayName); });
            return resultName;
        }

        /// <summary>
        /// Full size: includes the plugin manager's estimate and, for a tile layer in the current
        /// project, the pyramid estimate.
        /// </summary>
        public void CalculateLayerDataSize(ITileLayer layer, AsyncValue<LayerDataSize> size)
        {
            CalculateDataSizeInternal(layer, null, true, true, size);
        }

        /// <summary>
        /// Skips the plugin manager's estimate, so the result covers only the pyramid when
        /// createPyramid is true and the layer is a tile layer, and is (0, 0) otherwise.
        /// </summary>
        public void EstimateLayerInternalDataSize(ITileLayer layer, uint? numberOfPlanes, bool createPyramid, AsyncValue<LayerDataSize> size)
        {
            CalculateDataSizeInternal(layer, numberOfPlanes, createPyramid, false, size);
        }

        public ITileLayerManager GetTileLayerManager(ITileLayer tileLayer)
        {
            return application.PluginContainer.GetTileLayerManager(tileLayer);
        }

        /// <summary>
        /// Reports through the AsyncValue instead of a return value because the pyramid estimate
        /// completes through an event. If no tile layer manager exists for the layer, the result is
        /// (0, 0) at once.
        /// </summary>
        private void CalculateDataSizeInternal(ITileLayer layer, uint? numberOfPlanes, bool createPyramid, bool includePluginEstimation, AsyncValue<LayerDataSize> size)
        {
            ITileLayerManager manager = application.PluginContainer.GetTileLayerManager(layer);
            if (manager != null)
            {
                long acquired = 0;
                long whole = 0;
                if (includePluginEstimation)
                {
                    // The plugin manager fills acquired and whole by reference; both stay 0 when
                    // plugin estimation is not requested.
                    manager.EstimateDataSize(layer, ref acquired, ref whole);
                }
                // If the Guid is not in the current project, or names a non-tile layer, the plugin
                // figures are reported as they are below.
                Rendario.Applications.Perseus.Project.ILayer foundLayer = CurrentProject.AllLayers<Rendario.Applications.Perseus.Project.ILayer>().FirstOrDefault(l => l.Guid == layer.Guid);
                if (foundLayer != null)
                {
                    Rendario.Applications.Perseus.Project.TileLayer tileLayer = foundLayer as TileLayer;
                    if (tileLayer != null)
                    {
                        if (createPyramid)
                        {
                            IImagePyramidSpaceCalculator pyramidCalc = application.ImagePyramidManager.EstimatePyramidDataSize(tileLayer);
                            // The handler is attached before Run, so a Finished raised during Run
                            // is not missed. It adds the pyramid figures to the plugin ones: for
                            // example, plugin 100 acquired and 400 whole plus pyramid 30 and 120
                            // gives (130, 520).
                            pyramidCalc.Finished += (o, e) =>
                            {
                                size.SetValue(new LayerDataSize(acquired + pyramidCalc.AcquiredSpace,
                                    whole + pyramidCalc.TotalSpace));
                            };
                            pyramidCalc.Run();
                            // Returning here leaves the result to the Finished handler, so the
                            // value is not also set with the plugin-only figures below.
                            return;
                        }
                    }
                }
                size.SetValue(new LayerDataSize(acquired, whole));
            }
            else
            {
                size.SetValue(new LayerDataSize(0, 0));
            }
        }

        /// <summary>
        /// Runs on the caller's thread without CheckAvailability. The internal lookup result, which
        /// may be null for an unknown Guid, goes straight to CreateAdapter.
        /// </summary>
        public ILayer FindLayer(Guid layerGuid)
        {
            return Adapters.CreateAdapter(CurrentProject.FindLayer(layerGuid));
        }

        /// <summary>
        /// Resolves the layer first, then its owner group, and adapts that group.
        /// </summary>
        public ILayerGroup FindParent(Guid layerGuid)
        {
            return Adapters.CreateAdapter(CurrentProject.FindOwnerGroup(CurrentProject.FindLayer(layerGuid)));
        }

        /// <summary>
        /// Iterator: CurrentProject is read when enumeration starts, not when this method is
        /// called, and each group is adapted only as it is yielded.
        /// </summary>
        public IEnumerable<ILayerGroup> GetRootLayerGroups()
        {
            foreach (LayerGroup group in CurrentProject.LayerGroups)
            {
                yield return Adapters.CreateAdapter(group);
            }
        }

        /// <summary>
        /// Also deferred. It yields one adapter per layer in the order AllLayers returns them.
        /// </summary>
        public IEnumerable<ILayer> GetAllLayers()
        {
            IEnumerable<Rendario.Applications.Perseus.Project.ILayer> projectLayers = CurrentProject.AllLayers<Rendario.Applications.Perseus.Project.ILayer>();
            foreach (Rendario.Applications.Perseus.Project.ILayer projectLayer in projectLayers)
            {
                yield return Adapters.CreateAdapter(projectLayer);
            }
        }

        /// <summary>
        /// Raised from the watcher handlers with adapter arguments. Subscribers receive them only
        /// after Initialize has hooked up the watcher.
        /// </summary>
        public event EventHandler<LayerEventArgs> LayerBeingRemoved;
        public event EventHandler<LayerEventArgs> LayerRemoved;
        public event EventHandler<LayerEventArgs> LayerAdded;
        public event EventHandler<LayerEventArgs> LayerMoved;
        public event EventHandler<TileLayerEventArgs> TileLayerReset;
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
    }
}
