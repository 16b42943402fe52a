// Stand-in for the application's interfaces assembly (namespace
// Rendario.Applications.Perseus.Interfaces): what the host application hands to the services, its
// managers' interfaces, their event data, settings interfaces and the project history entry. Each
// interface declares only the members that the services or the stand-ins call; the stand-in host in
// Host/ implements them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using ILayer = Rendario.Applications.Perseus.Project.ILayer;
using PluginTileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplication
    {
        IServiceFactory ServiceContainer { get; }

        IConfigurationManager ConfigurationManager { get; }

        IProjectWatcher ProjectWatcher { get; }

        IProjectManager ProjectManager { get; }

        PerseusApplicationInfo PerseusApplicationInfo { get; }

        IJobDirector JobDirector { get; }

        IPluginContainer PluginContainer { get; }

        IImagePyramidManager ImagePyramidManager { get; }

        IStitchManager StitchManager { get; }

        ITileLayerManager TileLayerManager { get; }

        event EventHandler Closing;
    }

    public class PerseusApplicationInfo
    {
        public PerseusApplicationInfo(Version version)
        {
            Version = version;
        }

        public Version Version { get; private set; }
    }

    public interface IServiceFactory
    {
        T GetService<T>();
    }

    public interface IConfigurationManager
    {
        T GetSettings<T>();
    }

    public interface IJobDirector
    {
        JobState State { get; }

        void Stop();
    }

    public interface IPluginContainer
    {
        T GetCurrentService<T>();

        IEnumerable<T> GetServices<T>();

        PluginTileLayerManager GetTileLayerManager(ITileLayer tileLayer);
    }

    public interface IDispatcherContainer { }

    public interface IDiskSpaceMonitor { }

    public interface IMenuPluginContainer { }

    public interface IUIPluginContainer
    {
        IList<T> GetControlInterfaces<T>();

        IList<System.Windows.Controls.Control> GetControls<T>();

        System.Windows.Controls.Control GetTileLayerEditControl(ITileLayer layer);
    }

    public interface ILicenseManager
    {
        bool IsLicensed(LicensingOption option);
    }

    public enum LicensingOption
    {
        LiveStitchingOption
    }

    #region Settings

    public interface INavigationSettings
    {
        IList<TransformData> NavigationImageAlignment { get; set; }
    }

    public interface IUserInterfaceSettings
    {
        bool TilesXYLocked { get; set; }

        bool TileHFWLocked { get; set; }

        bool TotalHFWLocked { get; set; }
    }

    public interface IStitchingSettings
    {
        bool Autostitch { get; }
    }

    #endregion

    #region Projects

    public interface IProjectManager
    {
        PerseusProject CurrentProject { get; }

        event EventHandler<CurrentProjectChangedEventArgs> CurrentProjectChanged;

        event EventHandler<CurrentProjectWillBeSavedEventArgs> CurrentProjectWillBeSaved;

        event EventHandler<CurrentProjectHasBeenSavedEventArgs> CurrentProjectHasBeenSaved;
    }

    public class ProjectInfo
    {
        public string Description { get; set; }

        public string DisplayName { get; set; }

        public Guid Guid { get; set; }

        public string FileSystemLocation { get; set; }
    }

    public interface IProjectHistory
    {
        ObservableCollection<ProjectInfo> Projects { get; }
    }

    public class CurrentProjectChangedEventArgs : EventArgs
    {
        public CurrentProjectChangedEventArgs(PerseusProject previousProject)
        {
            PreviousProject = previousProject;
        }

        public PerseusProject PreviousProject { get; private set; }
    }

    public class CurrentProjectWillBeSavedEventArgs : EventArgs { }

    public class CurrentProjectHasBeenSavedEventArgs : EventArgs { }

    #endregion

    #region Project watcher

    public interface IProjectWatcher
    {
        event EventHandler<ProjectChangeEventArgs> ProjectChanging;

        event EventHandler<ProjectChangeEventArgs> ProjectChanged;

        event EventHandler<LayerAddedEventArgs> LayerAdded;

        event EventHandler<LayerRemovedEventArgs> LayerBeingRemoved;

        event EventHandler<LayerRemovedEventArgs> LayerRemoved;

        event EventHandler<GroupRemovedEventArgs> GroupRemoved;

        event EventHandler<LayerMovedEventArgs> LayerMoved;

        event EventHandler<SelectedItemChangedEventArgs> LayerTreeSelectedItemChanged;

        event EventHandler CurrentLayerChanged;

        event EventHandler<TileChangedEventArgs> TileChanged;

        event EventHandler<HolderChangedEventArgs> HolderChanged;

        event EventHandler<TileLayerResetEventArgs> TileLayerReset;

        event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

        void SuspendEventsForLayer(ILayer layer);

        void ReleaseEventsForLayer(ILayer layer);

        void SignalLayerMoved(ILayer layer);
    }

    public class ProjectChangeEventArgs : EventArgs
    {
        public ProjectChangeEventArgs(PerseusProject newProject)
        {
            NewProject = newProject;
        }

        public PerseusProject NewProject { get; private set; }
    }

    public class LayerAddedEventArgs : EventArgs
    {
        public LayerAddedEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; private set; }
    }

    public class LayerRemovedEventArgs : EventArgs
    {
        public LayerRemovedEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; private set; }
    }

    public class LayerMovedEventArgs : EventArgs
    {
        public LayerMovedEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; private set; }
    }

    public class GroupRemovedEventArgs : EventArgs
    {
        public GroupRemovedEventArgs(LayerGroup layerGroup)
        {
            LayerGroup = layerGroup;
        }

        public LayerGroup LayerGroup { get; private set; }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem, bool selected)
        {
            SelectedItem = selectedItem;
            Selected = selected;
        }

        public object SelectedItem { get; private set; }

        public bool Selected { get; private set; }
    }

    public class TileChangedEventArgs : EventArgs
    {
        public TileChangedEventArgs(string propertyName, TileData tileData)
        {
            PropertyName = propertyName;
            TileData = tileData;
        }

        public string PropertyName { get; private set; }

        public TileData TileData { get; private set; }
    }

    public class HolderChangedEventArgs : EventArgs { }

    public class TileLayerResetEventArgs : EventArgs
    {
        public TileLayerResetEventArgs(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public TileLayer TileLayer { get; private set; }
    }

    public class TileLayerResizedEventArgs : TileLayerResetEventArgs
    {
        public TileLayerResizedEventArgs(TileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows)
            : base(tileLayer)
        {
            Left = left;
            Up = up;
            OldColumns = oldColumns;
            OldRows = oldRows;
        }

        public bool Left { get; private set; }

        public bool Up { get; private set; }

        public uint OldColumns { get; private set; }

        public uint OldRows { get; private set; }
    }

    #endregion

    #region Image pyramids and stitching

    public interface IImagePyramidManager
    {
        IImagePyramidCreator CreatePyramidFromImage(string imagePath, ImagePyramidLayer layer);

        IImagePyramidCreator CreatePyramidFromLargeImage(LargeImageLayer layer);

        IImagePyramid Get(Guid layerGuid);

        void ClearPyramid(Guid layerGuid, bool deleteFiles);

        void StopQueuedPyramidUpdates(TileLayer layer);

        IImagePyramidSpaceCalculator EstimatePyramidDataSize(TileLayer layer);
    }

    public interface IStitchManager
    {
        StitchingDataStore GetStitchingDataStore(TileLayer layer, string projectPath, bool create);

        void ClearStitchingDataStore(TileLayer layer, string projectPath);

        void StopRegistration(TileLayer layer);
    }

    public class StitchingDataStore
    {
        public StitchingDataStore(StitchTile[,] tiles)
        {
            SyncObject = new object();
            TileSet = new StitchTileSet { Tiles = tiles };
        }

        public object SyncObject { get; private set; }

        public StitchTileSet TileSet { get; private set; }
    }

    public class StitchTileSet
    {
        /// <summary>
        /// Indexed [row, column].
        /// </summary>
        public StitchTile[,] Tiles { get; set; }
    }

    public class StitchTile
    {
        public PointF Position { get; set; }
    }

    #endregion

    #region Tile layers and templates

    public interface ITileLayerManager
    {
        TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength origin, double angle, uint rows, uint columns, double tileFieldWidth, TileSetTemplate template);

        TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength origin, SizeLength size, TileSetTemplate template, double? angle, bool select);

        TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength origin, TileSetTemplate template, double? angle, bool select);

        TileLayer CopyGrid(TileLayer source, LayerGroup group, string name, bool select);

        AnnotationLayer CreateNewAnnotationLayer(IAnnotationManager manager, LayerGroup group, string name, PointLength origin, SizeLength size, double angle);

        IEnumerable<TileSetTemplate> Templates { get; }

        void AddTemplate(TileSetTemplate template);

        void RemoveTemplate(TileSetTemplate template);

        TileSetTemplate CreateTemplateFromTileLayer(TileLayer layer);

        TileSetTemplate CreateTemplateFromTileLayer(string name, TileLayer layer);

        void CopyTileLayerToTemplate(TileLayer layer, TileSetTemplate template);

        IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer layer);

        event EventHandler TemplatesChanged;

        event EventHandler<EventArgs<TileSetTemplate>> TemplateAdded;

        event EventHandler<EventArgs<TileSetTemplate>> TemplateRemoved;
    }

    #endregion
}
