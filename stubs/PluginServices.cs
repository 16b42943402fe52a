// Stand-in for the plug-in contract assembly, part 2 (namespace
// Rendario.Applications.Perseus.Plugin.Interfaces.Services): the service interfaces that the
// library implements, the layout and state interfaces that plug-ins implement, and the event,
// prompt and result types. Each interface declares only the members that the services, the
// stand-ins, or an explicit implementation call for.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    public interface IAcquisitionRequestService { }

    public interface IApplicationService { }

    public interface IConfigurationProvider { }

    public interface IDispatcherService { }

    public interface IHolderService { }

    public interface IHolderDefinitonManager { }

    public interface IImageDataService { }

    public interface IJobTaskService { }

    public interface ILayersManagerService { }

    public interface IMenuPopulationService { }

    public interface IProjectManagerService { }

    public interface IStitchingService { }

    public interface ISystemLockService { }

    public interface ITileLayerCreationService { }

    public interface ITileLayerCreationServiceHandler { }

    public interface ITileSetTemplatesService { }

    public interface IUIPopulationService { }

    public interface IViewerObjectsService { }

    public interface IViewerService { }

    public interface IViewerObject { }

    public interface IEllipseViewerObject : IViewerObject { }

    public interface ILabelViewerObject : IViewerObject { }

    public interface IProgressDialog { }

    public interface IWorkingDialog { }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
    }

    public interface IMessageService
    {
        ShowMessageResult ShowMessage(string msg, string caption);

        ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, ShowMessageImage image);
    }

    public interface IProjectInfo
    {
        Guid Guid { get; }
    }

    #region Locks

    public interface ILock
    {
        IDisposable WaitForExclusiveLock(TimeSpan timeout);

        event EventHandler<LockChangedEventArgs> IsLockedChanged;
    }

    public interface ILockCollection : IDictionary<Guid, ILock>
    {
    }

    public interface ILayerLockService
    {
        ILock this[Guid key] { get; }
    }

    public interface ILayerTileLockService
    {
        ILock this[Guid layerId, Point tileXY] { get; }
    }

    public class LockedException : Exception
    {
        public LockedException()
            : base("The object is locked.")
        {
        }
    }

    public class LockChangedEventArgs : EventArgs
    {
        public LockChangedEventArgs(Guid key, bool isLocked)
        {
            Key = key;
            IsLocked = isLocked;
        }

        public Guid Key { get; private set; }

        public bool IsLocked { get; private set; }
    }

    #endregion

    #region Layouts and application states

    public interface ILayoutPanelsSwitcher { }

    public interface ILayout
    {
        void Begin(ILayoutPanelsSwitcher switcher);

        void Finish(ILayoutPanelsSwitcher switcher);
    }

    public interface ILayoutService
    {
        ILayout DefaultLayout { get; }

        void SwitchToLayout(ILayout layout);

        void AddToPermittedLayouts(IList<ILayout> layouts);

        void RemoveFromPermittedLayouts(IList<ILayout> layouts);
    }

    public interface IApplicationData { }

    public interface IApplicationState
    {
        IList<ILayout> Layouts { get; }

        void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo);

        void OnFinish(bool isUndo);

        event EventHandler Next;

        event EventHandler Prev;

        event EventHandler Cancel;
    }

    public interface IApplicationStateSequence
    {
        IList<IApplicationState> States { get; }

        event EventHandler<ApplicationDataEventArgs> WantsToStart;
    }

    public class ApplicationDataEventArgs : EventArgs
    {
        public ApplicationDataEventArgs(IApplicationData data)
        {
            Data = data;
        }

        public IApplicationData Data { get; private set; }
    }

    #endregion

    #region Messages and prompts

    public enum ShowMessageButtons
    {
        OK,
        YesNo
    }

    public enum ShowMessageImage
    {
        Information,
        Error
    }

    public enum ShowMessageResult
    {
        OK,
        Yes,
        No
    }

    public enum PromptResult
    {
        OK,
        Cancel
    }

    public class ColorPromptResults
    {
        public ColorPromptResults(PromptResult result, System.Windows.Media.Color color)
        {
            Result = result;
            Color = color;
        }

        public PromptResult Result { get; private set; }

        public System.Windows.Media.Color Color { get; private set; }
    }

    public class DirectoryPromptResults
    {
        public DirectoryPromptResults(PromptResult result, string path)
        {
            Result = result;
            Path = path;
        }

        public PromptResult Result { get; private set; }

        public string Path { get; private set; }
    }

    public class FilePromptResults
    {
        public FilePromptResults(PromptResult result, string fileName, int filterIndex)
        {
            Result = result;
            FileName = fileName;
            FilterIndex = filterIndex;
        }

        public PromptResult Result { get; private set; }

        public string FileName { get; private set; }

        public int FilterIndex { get; private set; }
    }

    public class StringPromptResults
    {
        public StringPromptResults(PromptResult result, string value)
        {
            Result = result;
            Value = value;
        }

        public PromptResult Result { get; private set; }

        public string Value { get; private set; }
    }

    #endregion

    #region Layers, tiles and images

    public class LayerEventArgs : EventArgs
    {
        public LayerEventArgs(ILayer layer)
        {
            Layer = layer;
        }

        public ILayer Layer { get; private set; }
    }

    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(ITileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public ITileLayer TileLayer { get; private set; }
    }

    public class TileLayerResizedEventArgs : TileLayerEventArgs
    {
        public TileLayerResizedEventArgs(ITileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows)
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

    /// <summary>
    /// A value that is set later, possibly on another thread.
    /// </summary>
    public class AsyncValue<T>
    {
        public T Value { get; private set; }

        public void SetValue(T value)
        {
            Value = value;
        }
    }

    public class LayerDataSize
    {
        public LayerDataSize(long acquired, long whole)
        {
            Acquired = acquired;
            Whole = whole;
        }

        public long Acquired { get; private set; }

        public long Whole { get; private set; }
    }

    public class PreviewGroupDescriptor
    {
        public string DisplayName { get; set; }

        public Guid Guid { get; set; }
    }

    public class TileCreationParameters
    {
        public string Name { get; set; }

        public ITileLayerManager TileLayerManager { get; set; }

        public ITileSetTemplate TileSetTemplate { get; set; }
    }

    public class TileCopyParameters { }

    /// <summary>
    /// Filled by the host's new tile set prompt: Ok, and the manager, name and template the user chose.
    /// </summary>
    public class TileCreationEventArgs : EventArgs
    {
        public TileCreationEventArgs(string tileLayerName, ITileLayerManager tileLayerManager)
        {
            TileLayerName = tileLayerName;
            TileLayerManager = tileLayerManager;
        }

        public bool Ok { get; set; }

        public string TileLayerName { get; set; }

        public ITileLayerManager TileLayerManager { get; set; }

        public ITileSetTemplate TileSetTemplate { get; set; }
    }

    #endregion
}
