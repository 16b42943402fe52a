// Stand-in for the application's project model assembly (namespace
// Rendario.Applications.Perseus.Project): the project with its tree of layer groups and layers,
// tile layers with their grid of tiles and tile selection, image layers and templates. Every change
// that the application's project watcher reports is announced here, through INotifyPropertyChanged,
// the observable layer collections, or a tile layer's own events; Host/ProjectWatcher.cs listens.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public interface ILayer
    {
        Guid Guid { get; }

        string DisplayName { get; set; }

        bool IsSelected { get; set; }
    }

    public interface ILayerGroup : ILayer
    {
    }

    public interface IVisibleLayer : ILayer
    {
        StagePosition StagePosition { get; }

        IList<TransformData> TransformHistory { get; }
    }

    /// <summary>
    /// One step of a layer's alignment.
    /// </summary>
    public class TransformData
    {
    }

    public static class TransformHistoryExtensions
    {
        /// <summary>
        /// Replaces target's steps with source's.
        /// </summary>
        public static void CopyTo(this IList<TransformData> source, IList<TransformData> target)
        {
            target.Clear();
            foreach (TransformData step in source)
            {
                target.Add(step);
            }
        }
    }

    public class NoProjectException : Exception
    {
        public NoProjectException()
            : base("No project loaded.")
        {
        }
    }

    /// <summary>
    /// A group's layers or the project's root groups: announces each layer that is about to be
    /// removed while it is still there.
    /// </summary>
    public class LayerCollection<T> : ObservableCollection<T> where T : ILayer
    {
        public event EventHandler<LayerRemovedEventArgs> LayerRemoving;

        protected override void RemoveItem(int index)
        {
            var handler = LayerRemoving;
            if (handler != null)
                handler(this, new LayerRemovedEventArgs(this[index]));
            base.RemoveItem(index);
        }
    }

    public abstract class Layer : ILayer, INotifyPropertyChanged
    {
        private bool isSelected;

        protected Layer(Guid guid)
        {
            Guid = guid;
            Permissions = LayerPermission.AllWithHolderSupport;
        }

        public Guid Guid { get; private set; }

        public string DisplayName { get; set; }

        public LayerPermission Permissions { get; set; }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class LayerGroup : Layer, ILayerGroup
    {
        public LayerGroup()
            : this(Guid.NewGuid())
        {
        }

        protected LayerGroup(Guid guid)
            : base(guid)
        {
            Layers = new LayerCollection<ILayer>();
        }

        public LayerCollection<ILayer> Layers { get; private set; }
    }

    /// <summary>
    /// The group that collects the preview images of one image group.
    /// </summary>
    public class PreviewLayer : LayerGroup
    {
        public PreviewLayer(string displayName)
            : this(displayName, Guid.NewGuid())
        {
        }

        public PreviewLayer(string displayName, Guid guid)
            : base(guid)
        {
            DisplayName = displayName;
        }
    }

    /// <summary>
    /// A layer placed on the stage: centred on StagePosition, HorizontalFieldWidth by
    /// VerticalFieldWidth millimetres.
    /// </summary>
    public abstract class VisibleLayer : Layer, IVisibleLayer
    {
        protected VisibleLayer(string imagePath)
            : base(Guid.NewGuid())
        {
            ImagePath = imagePath;
            TransformHistory = new List<TransformData>();
        }

        public string ImagePath { get; private set; }

        public StagePosition StagePosition { get; set; }

        public double HorizontalFieldWidth { get; set; }

        public double VerticalFieldWidth { get; set; }

        public bool IsAligned { get; set; }

        public IList<TransformData> TransformHistory { get; private set; }
    }

    public class LargeImageLayer : VisibleLayer
    {
        public enum ImageSource
        {
            Navigation
        }

        public LargeImageLayer(string imagePath)
            : base(imagePath)
        {
        }

        public ImageSource Source { get; set; }

        /// <summary>
        /// The layer's pyramid folder, relative to the project folder.
        /// </summary>
        public string ProjectFileSystemPath
        {
            get { return Path.Combine("Pyramids", Guid.ToString()); }
        }

        /// <summary>
        /// The stand-in loads no image content, so there is nothing to release.
        /// </summary>
        public void UnloadImageContent()
        {
        }
    }

    public class ImagePyramidLayer : VisibleLayer
    {
        public ImagePyramidLayer(string displayName, bool isNavigationImage, string imagePath)
            : base(imagePath)
        {
            DisplayName = displayName;
        }

        /// <summary>
        /// In radians.
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// The stage rectangle that holds the rotated image.
        /// </summary>
        public FovRectangle GetVisibleBounds()
        {
            double cos = Math.Abs(Math.Cos(Rotation)), sin = Math.Abs(Math.Sin(Rotation));
            double width = HorizontalFieldWidth * cos + VerticalFieldWidth * sin;
            double height = HorizontalFieldWidth * sin + VerticalFieldWidth * cos;
            return new FovRectangle(StagePosition.X - width / 2, StagePosition.Y - height / 2, width, height);
        }
    }

    public class AnnotationLayer : Layer
    {
        public AnnotationLayer(PointLength origin, SizeLength size, double angle)
            : base(Guid.NewGuid())
        {
            Origin = origin;
            Size = size;
            Angle = angle;
        }

        public PointLength Origin { get; private set; }

        public SizeLength Size { get; private set; }

        public double Angle { get; private set; }
    }

    public class ChannelDefinition
    {
        public System.Drawing.Color Color { get; set; }
    }

    public class TileSetTemplate
    {
        public string Name { get; set; }

        public Guid PluginGuid { get; set; }

        public uint Rows { get; set; }

        public uint Columns { get; set; }

        public double TileFieldWidth { get; set; }
    }

    /// <summary>
    /// A grid of tiles, indexed [column, row], acquired by the plug-in whose Guid it keeps. Tile
    /// field width is in millimetres, the angle in radians.
    /// </summary>
    public class TileLayer : Layer
    {
        private readonly List<TileData> selectedTiles = new List<TileData>();
        private object pixelFormat;

        public TileLayer(Guid pluginGuid, uint columns, uint rows, double tileFieldWidth)
            : base(Guid.NewGuid())
        {
            PluginGuid = pluginGuid;
            TileFieldWidth = tileFieldWidth;
            ChannelDefinitions = new List<ChannelDefinition>();
            Tiles = new TileData[0, 0];
            SetGrid(columns, rows, Tiles, 0, 0);
        }

        public Guid PluginGuid { get; private set; }

        public uint Columns { get; private set; }

        public uint Rows { get; private set; }

        public TileData[,] Tiles { get; private set; }

        public double TileFieldWidth { get; set; }

        public double Angle { get; set; }

        public StagePosition Origin { get; set; }

        public Size ScanResolution { get; set; }

        /// <summary>
        /// Kept boxed, so that loading this type needs no WPF.
        /// </summary>
        public PixelFormat PixelFormat
        {
            get { return pixelFormat == null ? default(PixelFormat) : (PixelFormat)pixelFormat; }
            set { pixelFormat = value; }
        }

        public IList<ChannelDefinition> ChannelDefinitions { get; private set; }

        public double? AcquisitionProgress { get; private set; }

        public void SetAcquisitionProgress(double? progress)
        {
            AcquisitionProgress = progress;
        }

        /// <summary>
        /// The layer's metadata folder, relative to the project folder.
        /// </summary>
        public string MetaDataLocation
        {
            get { return Path.Combine("Metadata", Guid.ToString()); }
        }

        public string GetRawDataLocation(string projectLocation)
        {
            return Path.Combine(projectLocation, "RawData", Guid.ToString());
        }

        public string GetFullTileName(string projectLocation, string tileName)
        {
            return Path.Combine(projectLocation, "Tiles", Guid.ToString(), tileName);
        }

        #region Tile selection

        public List<TileData> GetSelectedTiles()
        {
            return new List<TileData>(selectedTiles);
        }

        public void SelectTile(TileData tile)
        {
            if (!selectedTiles.Contains(tile))
            {
                selectedTiles.Add(tile);
                OnSelectedTilesChanged();
            }
        }

        public void SetSingleSelectedTile(TileData tile)
        {
            selectedTiles.Clear();
            selectedTiles.Add(tile);
            OnSelectedTilesChanged();
        }

        public event EventHandler SelectedTilesChanged;

        private void OnSelectedTilesChanged()
        {
            var handler = SelectedTilesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        #endregion

        #region Grid changes

        /// <summary>
        /// Forgets every tile's state and the tile selection.
        /// </summary>
        public void Reset()
        {
            SetGrid(Columns, Rows, new TileData[0, 0], 0, 0);
            var handler = LayerReset;
            if (handler != null)
                handler(this, new TileLayerResetEventArgs(this));
        }

        /// <summary>
        /// Changes the grid's size; with left or up, columns or rows come and go on that side, so
        /// the kept tiles move with them.
        /// </summary>
        public void Resize(uint columns, uint rows, bool left, bool up)
        {
            uint oldColumns = Columns, oldRows = Rows;
            SetGrid(columns, rows, Tiles, left ? (int)columns - (int)oldColumns : 0, up ? (int)rows - (int)oldRows : 0);
            var handler = LayerResized;
            if (handler != null)
                handler(this, new TileLayerResizedEventArgs(this, left, up, oldColumns, oldRows));
        }

        public event EventHandler<TileLayerResetEventArgs> LayerReset;

        public event EventHandler<TileLayerResizedEventArgs> LayerResized;

        /// <summary>
        /// Builds the new grid from the tiles of oldTiles that fall inside it; every tile of the
        /// current grid left out is detached and leaves the selection.
        /// </summary>
        private void SetGrid(uint columns, uint rows, TileData[,] oldTiles, int columnShift, int rowShift)
        {
            var tiles = new TileData[columns, rows];
            for (int column = 0; column < columns; column++)
            {
                for (int row = 0; row < rows; row++)
                {
                    int oldColumn = column - columnShift, oldRow = row - rowShift;
                    bool kept = oldColumn >= 0 && oldColumn < oldTiles.GetLength(0) && oldRow >= 0 && oldRow < oldTiles.GetLength(1);
                    tiles[column, row] = kept ? oldTiles[oldColumn, oldRow] : new TileData(this);
                }
            }
            bool selectionChanged = false;
            foreach (TileData dropped in Tiles)
            {
                if (!tiles.Cast<TileData>().Contains(dropped))
                {
                    dropped.TileLayer = null;
                    selectionChanged |= selectedTiles.Remove(dropped);
                }
            }
            Tiles = tiles;
            Columns = columns;
            Rows = rows;
            if (selectionChanged)
                OnSelectedTilesChanged();
        }

        #endregion

        /// <summary>
        /// Raised when a tile's InProgress, Acquired or Queued changes.
        /// </summary>
        public event EventHandler<TileChangedEventArgs> TileChanged;

        internal void OnTileChanged(TileData tile, string propertyName)
        {
            var handler = TileChanged;
            if (handler != null)
                handler(this, new TileChangedEventArgs(propertyName, tile));
        }
    }

    public class TileData
    {
        private readonly Dictionary<Tuple<int, int, int>, Tuple<string, Rectangle>> images = new Dictionary<Tuple<int, int, int>, Tuple<string, Rectangle>>();
        private bool inProgress, acquired, queued;

        public TileData(TileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        /// <summary>
        /// Null once the tile has left its layer's grid.
        /// </summary>
        public TileLayer TileLayer { get; internal set; }

        public bool InProgress
        {
            get { return inProgress; }
            set { Set(ref inProgress, value, "InProgress"); }
        }

        public bool Acquired
        {
            get { return acquired; }
            set { Set(ref acquired, value, "Acquired"); }
        }

        public bool Queued
        {
            get { return queued; }
            set { Set(ref queued, value, "Queued"); }
        }

        private void Set(ref bool field, bool value, string propertyName)
        {
            if (field != value)
            {
                field = value;
                if (TileLayer != null)
                    TileLayer.OnTileChanged(this, propertyName);
            }
        }

        public void SetImageFilename(int channel, int plane, int timeFrame, string fileName)
        {
            SetImageFilename(channel, plane, timeFrame, fileName, Rectangle.Empty);
        }

        public void SetImageFilename(int channel, int plane, int timeFrame, string fileName, Rectangle subRect)
        {
            images[Tuple.Create(channel, plane, timeFrame)] = Tuple.Create(fileName, subRect);
        }

        public string GetImageFilename(int channel, int plane, int timeFrame)
        {
            Tuple<string, Rectangle> image;
            return images.TryGetValue(Tuple.Create(channel, plane, timeFrame), out image) ? image.Item1 : "";
        }
    }

    /// <summary>
    /// A project kept in a folder: its root layer groups, current layer and holder.
    /// </summary>
    public class PerseusProject : INotifyPropertyChanged
    {
        private ILayer currentLayer;
        private IHolderInfo holder;

        public PerseusProject(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
            LayerGroups = new LayerCollection<LayerGroup>();
        }

        public string FileSystemLocation { get; private set; }

        public LayerCollection<LayerGroup> LayerGroups { get; private set; }

        public ILayer CurrentLayer
        {
            get { return currentLayer; }
            set
            {
                if (currentLayer != value)
                {
                    currentLayer = value;
                    OnPropertyChanged("CurrentLayer");
                }
            }
        }

        public IHolderInfo Holder
        {
            get { return holder; }
            set
            {
                if (holder != value)
                {
                    holder = value;
                    OnPropertyChanged("Holder");
                }
            }
        }

        /// <summary>
        /// Every layer of the tree, depth-first, each group before its layers; groups are left out
        /// when includeGroups is false.
        /// </summary>
        public IEnumerable<T> AllLayers<T>(bool includeGroups = true)
        {
            return Walk(LayerGroups, includeGroups).OfType<T>();
        }

        private static IEnumerable<ILayer> Walk(IEnumerable<ILayer> layers, bool includeGroups)
        {
            foreach (ILayer layer in layers.ToList())
            {
                LayerGroup group = layer as LayerGroup;
                if (group == null || includeGroups)
                    yield return layer;
                if (group != null)
                {
                    foreach (ILayer child in Walk(group.Layers, includeGroups))
                        yield return child;
                }
            }
        }

        public ILayer FindLayer(Guid layerGuid)
        {
            return AllLayers<ILayer>().FirstOrDefault(l => l.Guid == layerGuid);
        }

        /// <summary>
        /// The group that holds layer; a root group is its own owner.
        /// </summary>
        public LayerGroup FindOwnerGroup(ILayer layer)
        {
            if (layer == null)
                return null;
            if (LayerGroups.Contains(layer as LayerGroup))
                return (LayerGroup)layer;
            return AllLayers<LayerGroup>().FirstOrDefault(g => g.Layers.Contains(layer));
        }

        /// <summary>
        /// Numbers the layer's name, "Name (2)", "Name (3)", ..., until no other layer of the project
        /// bears it, ignoring case. Names are unique across the whole project, whatever the group.
        /// </summary>
        public void AssignUniqueLayerName(LayerGroup group, ILayer layer, bool isGroup = false)
        {
            string name = layer.DisplayName ?? string.Empty;
            string candidate = name;
            for (int number = 2; AllLayers<ILayer>().Any(l => l != layer && string.Equals(l.DisplayName, candidate, StringComparison.OrdinalIgnoreCase)); number++)
            {
                candidate = string.Format("{0} ({1})", name, number);
            }
            layer.DisplayName = candidate;
        }

        public void DeleteLayer(ILayer layer)
        {
            LayerGroup owner = FindOwnerGroup(layer);
            if (owner == layer)
                LayerGroups.Remove(owner);
            else if (owner != null)
                owner.Layers.Remove(layer);
        }

        /// <summary>
        /// Free bytes on the drive that holds the project folder.
        /// </summary>
        public long GetAvailableDiskSpace()
        {
            string path = Path.GetFullPath(FileSystemLocation);
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(d => path.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .First();
            return drive.AvailableFreeSpace;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
