/*
 * Stores acquired images in the current project's folder and layer tree. Tile images follow the
 * sequence TileStarted, then TileAcquired, then TileFinished; each step finds the tile layer by
 * Guid and checks that the row and column are in range. TileAcquired accepts a file only while its
 * tile is marked in progress and only if the size and pixel format match the layer. It then copies
 * or moves the file into place under a per-tile exclusive lock and records the file name on the
 * tile. Navigation and preview images are built into image pyramids, and the calling thread blocks
 * until each creator raises Finished. Navigation alignment is kept in the navigation settings:
 * SaveNavigationImageAlignment stores a layer's transform history, and each new navigation image
 * copies that history onto itself.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Utilities;
using Rendario.Applications.SAL;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Service that handles acquired data in the current project.
    /// </summary>
    public class ImageDataService : IImageDataService
    {

        // Private

        private const string DefaultFilenamePattern = "Tile_{0:D3}-{1:D3}-{2:D3}_{3:D1}-{4:D3}";

        // ReSharper disable FieldCanBeMadeReadOnly.Local
        private readonly IPerseusApplication application;

        /// <summary>
        /// Assigned only in Initialize, so it stays null between construction and that call.
        /// </summary>
        private ILayerLockService layerLockService;

        /// <summary>
        /// Composite format filled in the order row + 1, column + 1, plane, channel, timeFrame.
        /// With the default pattern, row 0, column 4, plane 2, channel 1 and timeFrame 7 give
        /// "Tile_001-005-002_1-007". A custom pattern read from the configuration must accept the
        /// same five arguments in that order.
        /// </summary>
        private readonly string filenamePattern = DefaultFilenamePattern;

        /// <summary>
        /// Folder under the project's file system location; AddPreviewImageToProject moves each
        /// preview file here before building its pyramid.
        /// </summary>
        private const string PreviewSubDir = "PreviewImages";

        /// <summary>
        /// Exact, case-sensitive display name that GetPreviewLayerGroup matches; navigation images
        /// and preview layers are both placed in the group with this name.
        /// </summary>
        private const string PreviewLayerName = "Preview Layer";

        // ReSharper restore FieldCanBeMadeReadOnly.Local

        // Constructor

        public ImageDataService(IPerseusApplication app)
        {
            this.application = app;
            // The setting is read once, at construction; a missing or empty value keeps
            // DefaultFilenamePattern.
            if (!string.IsNullOrEmpty(
                ConfigurationManager.AppSettings["TileFilenamePattern"]))
            {
                this.filenamePattern = ConfigurationManager.AppSettings["TileFilenamePattern"];
            }
        }

        // Methods

        public void Initialize()
        {
            this.layerLockService = this.application.ServiceContainer.GetService<ILayerLockService>();
        }

        #region Private methods

        /// <summary>
        /// Uses CurrentProject without a null check, so callers must first confirm a project is
        /// open, as AddPreviewImageToProject does.
        /// </summary>
        private void EnsurePreviewDirectoryExists()
        {
            if (!Directory.Exists(Path.Combine(this.application.ProjectManager.CurrentProject.FileSystemLocation, PreviewSubDir)))
            {
                Directory.CreateDirectory(
                    Path.Combine(this.application.ProjectManager.CurrentProject.FileSystemLocation, PreviewSubDir));
            }
        }

        /// <summary>
        /// Returns the first layer group whose DisplayName equals PreviewLayerName by ordinal
        /// comparison, or null when the project has no such group.
        /// </summary>
        private static Perseus.Project.LayerGroup GetPreviewLayerGroup(Perseus.Project.PerseusProject project)
        {
            foreach (var lg in project.LayerGroups)
            {
                if (lg.DisplayName.Equals(PreviewLayerName))
                {
                    return lg;
                }
            }

            return null;
        }

        #endregion

        #region IImageDataService implementation

        /// <summary>
        /// Validates the layer and tile position in the same way as the tile methods, but needs no
        /// TileStarted call, takes no tile lock and records nothing on the tile. It only places the
        /// file under the layer's raw data location.
        /// </summary>
        public void AddRawImage(string fullRawImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, bool keepSource)
        {
            var tileLayer = this.application.ProjectManager.CurrentProject.FindLayer(tileLayerGuid) as Perseus.Project.TileLayer;

            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            // Valid positions are 0 <= row < Rows and 0 <= column < Columns; the file name below
            // converts them to 1-based numbers.
            if (column < 0 || column >= tileLayer.Columns ||
                row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            // Determine destination
            string rawExtension = Path.GetExtension(fullRawImagePath);
            // The file keeps the source's extension. For example, a source "scan.tif" for row 2,
            // column 0 gets "Tile_003-001-...tif" inside the raw data folder.
            string rawFullFilename = Path.Combine(tileLayer.GetRawDataLocation(this.application.ProjectManager.CurrentProject.FileSystemLocation),
                String.Format(filenamePattern, row + 1, column + 1, plane, channel, timeFrame)
                + rawExtension);
            string rawFileDir = Path.GetDirectoryName(rawFullFilename);

            // Make sure location exists
            if (!Directory.Exists(rawFileDir))
            {
                Directory.CreateDirectory(rawFileDir);
            }

            // If already exists, delete
            if (File.Exists(rawFullFilename))
            {
                // File.Copy without overwrite and File.Move both throw when the target exists, so
                // a re-acquired tile replaces the old file here.
                File.Delete(rawFullFilename);
            }

            // Copy file from source to destination
            if (keepSource)
            {
                // With keepSource the caller's file stays in place; otherwise it is gone after the
                // move.
                File.Copy(fullRawImagePath, rawFullFilename);
            }
            else
            {
                File.Move(fullRawImagePath, rawFullFilename); // Move for performance (100x faster)
            }

            Log.Write(string.Format("Stored raw image for tile [{0},{1},{2}:{3},{4}] as {5}", row, column, plane, channel, timeFrame, rawFullFilename));
        }

        /// <summary>
        /// Passes all three geometry values, so the image is marked aligned.
        /// </summary>
        public void AddNavigationImageToProject(string fullImagePath, string displayName, Position position, Length horizontalFieldWidth, Length verticalFieldWidth)
        {
            AddNavigationImage(fullImagePath, displayName, position, horizontalFieldWidth, verticalFieldWidth);
        }

        public void AddNavigationImageToProject(string fullImagePath, string displayName)
        {
            // Leaves the stage position and field widths unset, so the image is not marked
            // aligned.
            AddNavigationImage(fullImagePath, displayName);
        }

        /// <summary>
        /// Does nothing when no project is open. The new LargeImageLayer picks up any alignment
        /// saved in the navigation settings before its pyramid is built.
        /// </summary>
        private void AddNavigationImage(
            string fullImagePath, 
            string displayName, 
            Position? position = null, 
            Length? hfw = null, 
            Length? vfw = null)
        {
            // Only image pyramids are considered a valid data types in the Project Structure.

            // Add the data into the project structure.
            if (this.application.ProjectManager.CurrentProject != null)
            {
                var navImage = new Perseus.Project.LargeImageLayer(fullImagePath)
                {
                    DisplayName = displayName,
                    Source = Perseus.Project.LargeImageLayer.ImageSource.Navigation
                };

                // Holds the history stored by SaveNavigationImageAlignment; it is null after
                // ClearNavigationImageAlignment or if nothing was ever saved.
                IList<Perseus.Project.TransformData> previousAlignment = this.application.ConfigurationManager.GetSettings<INavigationSettings>().NavigationImageAlignment;

                if (position.HasValue)
                {
                    navImage.StagePosition = position.Value.ToSalPosition();
                }

                if (hfw.HasValue)
                {
                    navImage.HorizontalFieldWidth = hfw.Value.ToRendarioType();
                }

                if (vfw.HasValue)
                {
                    navImage.VerticalFieldWidth = vfw.Value.ToRendarioType();
                }

                // Alignment needs a position and a horizontal width; a vertical width on its own
                // does not set the flag.
                if (position.HasValue && hfw.HasValue)
                {
                    navImage.IsAligned = true;
                }

                if (previousAlignment != null)
                {
                    // Copies the saved transforms into the new image's history, so it starts with
                    // the alignment of the last saved navigation layer.
                    Perseus.Project.TransformHistoryExtensions.CopyTo(previousAlignment, navImage.TransformHistory);
                }

                // Add navigation image to Pyramids subdirectory
                try
                {
                    // Create a pyramid structure for the high-res image
                    lock (this.application.ProjectManager.CurrentProject)
                    {
                        // Runs under the same project lock as the preview-layer search in
                        // AddPreviewImageToProject. The lock is held for the whole pyramid build,
                        // so those sections run one at a time.
                        var layerGroup = GetPreviewLayerGroup(this.application.ProjectManager.CurrentProject);
                        this.application.ProjectManager.CurrentProject.AssignUniqueLayerName(layerGroup, navImage);

                        Debug.WriteLine("About to call CreatePyramidFromLargeImage()");

                        // Creating the pyramid from navImage must come after
                        // AssignUniqueLayerName, so the pyramid is made for the layer under its
                        // final name.
                        IImagePyramidCreator imagePyramidCreator = this.application.ImagePyramidManager.CreatePyramidFromLargeImage(navImage);

                        //Lets wait until this pyramid is ready.
                        using ManualResetEvent finishedEvent = new ManualResetEvent(false);
                        // The handler is attached before Run, so a Finished event raised during
                        // Run is not lost. Because a ManualResetEvent stays signalled, WaitOne
                        // also returns if Set ran first.
                        imagePyramidCreator.Finished += (s1, e1) =>
                        {
                            finishedEvent.Set();
                        };
                        imagePyramidCreator.Run();
                        // Blocks this thread, still holding the project lock, until the creator
                        // reports Finished.
                        finishedEvent.WaitOne();

                        Debug.WriteLine("Managed to return from CreatePyramidFromLargeImage()");
                    }

                    // The image content is unloaded once the pyramid exists; the layer is only
                    // inserted into the group after this.
                    navImage.UnloadImageContent();

                    // Add the large image as the first in the list.
                    var pyramids = GetPreviewLayerGroup(this.application.ProjectManager.CurrentProject).Layers;
                    // Index 0 keeps the newest navigation image at the front of the preview
                    // group's layer list.
                    pyramids.Insert(0, navImage);
                }
                catch
                {
                    // Any failure removes the layer's data folder, found from the project location
                    // and the layer's own relative path. The bare throw then rethrows the original
                    // exception with its stack trace.
                    string dataLocation = Path.Combine(this.application.ProjectManager.CurrentProject.FileSystemLocation, navImage.ProjectFileSystemPath);

                    navImage = null; // Breaks the disk lock

                    if (Directory.Exists(dataLocation))
                    {
                        Directory.Delete(dataLocation, true);
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// The overloads without a descriptor pass no Guid, so the preview layer is matched by name
        /// only. The descriptor overloads match by Guid only.
        /// </summary>
        public FovRectangle AddPreviewImageToProject(
            string fullImagePath, 
            string previewLayerName, 
            Position stagePosition, 
            Length hfw)
        {
            return AddPreviewImageToProject(fullImagePath, previewLayerName, null, stagePosition, hfw, null);
        }

        /// <summary>
        /// The descriptor supplies both the name and the Guid; because the Guid is not null, the
        /// name is used only if a new PreviewLayer has to be created.
        /// </summary>
        public FovRectangle AddPreviewImageToProject(string fullImagePath, PreviewGroupDescriptor previewGroupDescriptor, Position stagePosition, Length hfw)
        {
            return AddPreviewImageToProject(fullImagePath, previewGroupDescriptor.DisplayName, previewGroupDescriptor.Guid, stagePosition, hfw, null);
        }

        public FovRectangle AddPreviewImageToProject(
            string fullImagePath, 
            string previewLayerName, 
            Position stagePosition, 
            Length hfw, 
            Angle rotation)
        {
            return AddPreviewImageToProject(fullImagePath, previewLayerName, null, stagePosition, hfw, rotation);
        }

        /// <summary>
        /// Same as the overload above, except that the rotation is also applied to the image layer.
        /// </summary>
        public FovRectangle AddPreviewImageToProject(string fullImagePath, PreviewGroupDescriptor previewGroupDescriptor, Position stagePosition, Length hfw, Angle rotation)
        {
            return AddPreviewImageToProject(fullImagePath, previewGroupDescriptor.DisplayName, previewGroupDescriptor.Guid, stagePosition, hfw, rotation);
        }

        /// <summary>
        /// Prepares and adds a snap image to the current project.
        /// </summary>
        /// <param name="fullImagePath">The file's full path.</param>
        /// <param name="stagePosition">The stage position at which the snap image was taken.</param>
        /// <param name="hfw">The field width of the snap image in mm.</param>
        public FovRectangle AddPreviewImageToProject(
            string fullImagePath, 
            string previewLayerName, 
            Guid? previewLayerGuid, 
            Position stagePosition, 
            Length hfw, 
            Angle? rotation)
        {
            // Only image pyramids are considered a valid data types in the Project structure
            // Add the data into the project structure.
            if (this.application.ProjectManager.CurrentProject != null)
            {
                // With no open project, the method skips all of this and the source file is
                // neither moved nor deleted.
                EnsurePreviewDirectoryExists();

                // Move the image as the the project pyramids dir
                var displayName = Guid.NewGuid().ToString();
                // A fresh Guid string is both the file name and the layer's display name, so
                // repeated snaps never collide on disk.
                var imageName = Path.Combine(PreviewSubDir, displayName);

                // The file is always stored with a ".tiff" extension, whatever the source's
                // extension is.
                var fullPath = Path.Combine(this.application.ProjectManager.CurrentProject.FileSystemLocation, imageName + ".tiff");
                // The source is always moved, never copied; the caller's file no longer exists
                // after this line.
                File.Move(fullImagePath, fullPath);

                // Create a pyramid structure for the high-res image
                var previewLayerGroup = GetPreviewLayerGroup(this.application.ProjectManager.CurrentProject);
                var imageLayer = new Perseus.Project.ImagePyramidLayer(displayName, false, fullPath) { DisplayName = displayName };
                // Unlike in AddNavigationImage, the unique name is assigned outside the project
                // lock.
                this.application.ProjectManager.CurrentProject.AssignUniqueLayerName(previewLayerGroup, imageLayer);

                // The event is disposed when the method returns. That is safe because
                // pyramidTask.Wait below returns only after the task has passed its own WaitOne.
                using var doneEvent = new ManualResetEvent(false);
                // The pyramid is built on a pool thread while this thread waits for that task
                // below, so a failure there is rethrown here.
                var pyramidTask = Task.Factory.StartNew(() =>
                {
                    Debug.WriteLine("About to call CreatePyramidFromImage()");

                    IImagePyramidCreator imagePyramidCreator = this.application.ImagePyramidManager.CreatePyramidFromImage(fullPath, imageLayer);
                    // The handler is attached before Run, so a Finished event raised inside Run
                    // still releases the wait.
                    imagePyramidCreator.Finished += (sender, args) => doneEvent.Set();
                    imagePyramidCreator.Run();

                    doneEvent.WaitOne();
                    Debug.WriteLine("Managed to return from CreatePyramidFromImage()");
                });
                // The continuation runs when the task ends, whether it succeeded or failed.
                // Nothing waits for it, so the TIFF may be deleted after this method has already
                // returned.
                pyramidTask.ContinueWith(o =>
                {
                    // Attempt to remove tiff file, in case pyramding was made from tiff. Otherwise pyramding thread could die here.
                    if (File.Exists(fullPath))
                    {
                        var deleted = false;
                        // Up to ten delete attempts, sleeping i seconds after failed attempt i.
                        // The sleeps are 0, 1, …, 9 seconds, about 45 seconds in total, and every
                        // exception is swallowed.
                        for (int i = 0; i < 10 && !deleted; i++)
                        {
                            try
                            {
                                File.Delete(fullPath);
                                deleted = true;
                            }
                            catch
                            {
                                // The first retry follows immediately, since i is 0 after the
                                // first failure.
                                Thread.Sleep(TimeSpan.FromSeconds(i));
                            }
                        }
                    }
                });

                // Wait until pyramid is ready
                pyramidTask.Wait();

                // Fix the image size
                imageLayer.StagePosition = stagePosition.ToSalPosition();
                // Only the horizontal width comes from the caller; the vertical width is derived
                // from the pyramid's pixel aspect ratio.
                imageLayer.HorizontalFieldWidth = hfw.ToRendarioType();

                // Get width/height ratio
                var bmSize = this.application.ImagePyramidManager.Get(imageLayer.Guid).ImageSize;
                // The cast to double keeps the fraction. A 2048 x 1536 image gives 1.333, so an
                // hfw of 100 µm gives a vfw of 75 µm; integer division would give 1 and a vfw of
                // 100 µm.
                double bmRatio = (double)bmSize.Width / bmSize.Height;
                imageLayer.VerticalFieldWidth = imageLayer.HorizontalFieldWidth / bmRatio;
                if (rotation.HasValue)
                {
                    // Without a rotation argument, the layer keeps its default rotation.
                    imageLayer.Rotation = rotation.Value.ToRendarioType();
                }
                // Preview images are always marked aligned, because a position and a horizontal
                // width are always given.
                imageLayer.IsAligned = true;

                // The search and the add are guarded by the project lock, so two images for the
                // same preview layer never create it twice.
                lock (this.application.ProjectManager.CurrentProject)
                {
                    // Find the PreviewLayer for the given Image Group.
                    Perseus.Project.PreviewLayer previewLayer = null;
                    // Only PreviewLayer entries are checked. With a Guid, only the Guid is
                    // compared, so a layer with the same name but another Guid is not reused.
                    // Without a Guid, only the name is compared. The first match wins.
                    foreach (var layer in previewLayerGroup.Layers)
                    {
                        if (layer is Perseus.Project.PreviewLayer)
                        {
                            // find by guid or if that was not given, by name
                            if (previewLayerGuid != null && layer.Guid == previewLayerGuid)
                            {
                                previewLayer = layer as Perseus.Project.PreviewLayer;
                                break;
                            }
                            if (previewLayerGuid == null && layer.DisplayName == previewLayerName)
                            {
                                previewLayer = layer as Perseus.Project.PreviewLayer;
                                break;
                            }
                        }
                    }

                    // A missing layer is created with the caller's name, and with the caller's
                    // Guid when one is given, so later descriptor calls find the same layer.
                    if (previewLayer == null)
                    {
                        //check if there's a guid given to name the layer
                        if (previewLayerGuid == null)
                        {
                            previewLayer = new Perseus.Project.PreviewLayer(previewLayerName);
                        }
                        else
                        {
                            previewLayer = new Perseus.Project.PreviewLayer(previewLayerName, (Guid)previewLayerGuid);
                        }
                        // The image is added to the new layer before that layer joins the group,
                        // so the group never holds an empty preview layer.
                        previewLayer.Layers.Add(imageLayer);
                        previewLayerGroup.Layers.Add(previewLayer);
                    }
                    else
                    {
                        previewLayer.Layers.Add(imageLayer);
                    }
                }
                // The bounds are read after the position, both widths and the rotation have been
                // set.
                return imageLayer.GetVisibleBounds();
            }
            return FovRectangle.Empty;
        }

        /// <summary>
        /// Marks a tile as in progress, which TileAcquired requires. A null layer, an out-of-range
        /// position or a null tile slot each throw before anything changes.
        /// </summary>
        public void TileStarted(System.Guid tileLayerGuid, int row, int column)
        {
            var tileLayer = this.application.ProjectManager.CurrentProject.FindLayer(tileLayerGuid) as Perseus.Project.TileLayer;

            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns ||
                row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            // The Tiles array is indexed column first, then row.
            var tile = tileLayer.Tiles[column, row];

            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            tile.InProgress = true;
        }

        /// <summary>
        /// Clears the in-progress flag, after which TileAcquired throws for this tile.
        /// </summary>
        public void TileFinished(System.Guid tileLayerGuid, int row, int column)
        {
            var tileLayer = this.application.ProjectManager.CurrentProject.FindLayer(tileLayerGuid) as Perseus.Project.TileLayer;

            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns ||
                row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var tile = tileLayer.Tiles[column, row];

            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            tile.InProgress = false;
        }

        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, bool keepSource, double? acquisitionProgress = null)
        {
            // Forwards to the full overload with no pixel range and Rectangle.Empty as the
            // sub-rectangle.
            this.TileAcquired(fullImagePath, tileLayerGuid, row, column, plane, channel, timeFrame, null, null, keepSource, Rectangle.Empty, acquisitionProgress);
        }

        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, ushort? minPixel, ushort? maxPixel, bool keepSource, double? acquisitionProgress = null)
        {
            // Forwards to the full overload with Rectangle.Empty as the sub-rectangle.
            this.TileAcquired(fullImagePath, tileLayerGuid, row, column, plane, channel, timeFrame, minPixel, maxPixel, keepSource, Rectangle.Empty, acquisitionProgress);
        }

        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, bool keepSource, Rectangle subRect, double? acquisitionProgress = null)
        {
            // Forwards to the full overload with null minimum and maximum pixel values.
            this.TileAcquired(fullImagePath, tileLayerGuid, row, column, plane, channel, timeFrame, null, null, keepSource, subRect, acquisitionProgress);
        }

        public void TileAcquired(string fullImagePath, Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame, ushort? minPixel, ushort? maxPixel, bool keepSource, Rectangle subRect, double? acquisitionProgress = null)
        {

            // The tile lock service is fetched from the container on each call.
            ILayerTileLockService layerTileLockService = this.application.ServiceContainer.GetService<ILayerTileLockService>();

            var tileLayer = this.application.ProjectManager.CurrentProject.FindLayer(tileLayerGuid) as Perseus.Project.TileLayer;

            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns ||
                row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var tile = tileLayer.Tiles[column, row];

            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            // Enforces the TileStarted, TileAcquired, TileFinished order; an image arriving
            // outside that window is rejected before any file is touched.
            if (!tile.InProgress)
            {
                throw new InvalidOperationException(
                    "TileAcquired() can be called between TileStarted() and TileFinished() only!");
            }

            // Make sure file is in proper format
            int width = 0, height = 0;
            PixelFormat format = default(PixelFormat);
            // Reads the width, height and pixel format through ref parameters; a false result
            // means the header could not be read.
            if (!ImageUtilities.GetImageParameters(fullImagePath, ref width, ref height, ref format))
            {
                throw new FileLoadException("Cannot read image parameters from " + fullImagePath);
            }

            // The image must match the layer's scan resolution exactly and have the same pixel
            // format; any difference rejects it before it is stored.
            if (width != tileLayer.ScanResolution.Width
                || height != tileLayer.ScanResolution.Height
                || format != tileLayer.PixelFormat)
            {
                throw new DataException($"Image {fullImagePath} does not suit tilelayer settings");
            }

            // Determine destination
            string extension = Path.GetExtension(fullImagePath);
            // Unlike AddRawImage, the destination comes from GetFullTileName, which GetTileImage
            // also uses to rebuild the path from the stored name.
            string fullFilename = tileLayer.GetFullTileName(this.application.ProjectManager.CurrentProject.FileSystemLocation,
                string.Format(filenamePattern, row + 1, column + 1, plane, channel, timeFrame))
                + extension;

            string fileDir = Path.GetDirectoryName(fullFilename);

            // Exclusive lock on this tile, keyed by Point(column, row), waiting up to ten seconds.
            // Disposing the returned object at the end of the using block releases it.
            using (layerTileLockService[tileLayerGuid, new Point(column, row)]
                .WaitForExclusiveLock(TimeSpan.FromSeconds(10)))
            {
                // Make sure location exists
                if (!Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }

                // Send empty path to make sure no old filename exists
                tile.SetImageFilename(channel, plane, timeFrame, "");


                // If already exists, delete
                if (File.Exists(fullFilename))
                {
                    // Deleted after the recorded name is cleared, so the tile never points at a
                    // file that is being replaced.
                    File.Delete(fullFilename);
                }

                // Copy file from source to destination
                if (keepSource)
                {
                    File.Copy(fullImagePath, fullFilename);
                }
                else
                {
                    File.Move(fullImagePath, fullFilename); // Move for performance (100x faster)
                }

                // Layer progress changes only when a value is passed; otherwise it stays as it
                // was.
                if (acquisitionProgress.HasValue)
                {
                    tileLayer.SetAcquisitionProgress(acquisitionProgress);
                }

                // The tile counts as acquired and leaves the queue only after the file is in
                // place.
                tile.Acquired = true;
                tile.Queued = false;
                var filenameOnly = Path.GetFileName(fullFilename);
                // Only the file name is stored, not the full path; the sub-rectangle is stored
                // with it.
                tile.SetImageFilename(channel, plane, timeFrame, filenameOnly, subRect);

                Log.Write(string.Format("Tile [{0},{1},{2}:{3},{4}] acquired as {5}. AcquisitionProgress: {6}",
                    row, column, plane, channel, timeFrame,
                    filenameOnly, tileLayer.AcquisitionProgress));
            }
        }

        /// <summary>
        /// Reports only whether a file name is recorded for this channel, plane and time frame; it
        /// does not check the disk. While TileAcquired is replacing a file, the name is briefly
        /// empty and this returns false.
        /// </summary>
        public bool HasTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame)
        {
            var tileLayer = this.application.ProjectManager.CurrentProject.FindLayer(tileLayerGuid) as Perseus.Project.TileLayer;

            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns ||
                row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var tile = tileLayer.Tiles[column, row];

            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            return !string.IsNullOrEmpty(tile.GetImageFilename(channel, plane, timeFrame));
        }

        /// <summary>
        /// Returns null when the file is missing, and also when reading or decoding fails; failures
        /// are logged instead of thrown.
        /// </summary>
        public BitmapSource GetTileImage(Guid tileLayerGuid, int row, int column, int plane, int channel, int timeFrame)
        {
            var tileLayer = this.application.ProjectManager.CurrentProject.FindLayer(tileLayerGuid) as Perseus.Project.TileLayer;

            if (tileLayer == null)
            {
                throw new LayerNotFoundException(tileLayerGuid);
            }

            if (column < 0 || column >= tileLayer.Columns ||
                row < 0 || row >= tileLayer.Rows)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var tile = tileLayer.Tiles[column, row];

            if (tile == null)
            {
                throw new TileNotFoundException(tileLayerGuid, row, column);
            }

            var filename = tile.GetImageFilename(channel, plane, timeFrame);
            var path = tileLayer.GetFullTileName(this.application.ProjectManager.CurrentProject.FileSystemLocation, filename);

            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                // FileShare.Read lets other readers open the tile while it is being decoded.
                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapDecoder decoder = null;

                    var bitmapCreateOptions = BitmapCreateOptions.PreservePixelFormat;    // PreservePixelFormat is used to avoid pallete errors on loading bitmaps of v.16bit/Pixel
                    // Matching is on the lowercased extension, so ".TIF" works. An unknown
                    // extension throws, and the catch below turns that into null.
                    switch (Path.GetExtension(path).ToLower())
                    {
                        case ".png":
                            // BitmapCacheOption.OnLoad decodes everything up front, so the
                            // returned frame stays usable after the using block closes the stream.
                            decoder = new PngBitmapDecoder(stream, bitmapCreateOptions, BitmapCacheOption.OnLoad);
                            break;
                        case ".tif":
                        case ".tiff":
                            decoder = new TiffBitmapDecoder(stream, bitmapCreateOptions, BitmapCacheOption.OnLoad);
                            break;
                        case ".bmp":
                            decoder = new BmpBitmapDecoder(stream, bitmapCreateOptions, BitmapCacheOption.OnLoad);
                            break;
                        case ".jpg":
                        case ".jpeg":
                            decoder = new JpegBitmapDecoder(stream, bitmapCreateOptions, BitmapCacheOption.OnLoad);
                            break;
                        default:
                            throw new Exception("Unknown image format.");
                    }

                    // Only the first frame is returned; any further pages in a multi-page TIFF are
                    // ignored.
                    return decoder.Frames[0];
                }
            }
            catch (Exception ex)
            {
                // The exception is logged with the file path; the caller sees only a null result.
                Log.WriteException(string.Format("Exception thrown when trying to read image file {0}", path),
                    "Developer2", "ImageDataService", ex);

                return null;
            }
        }

        /// <summary>
        /// After this call, new navigation images start without a copied transform history.
        /// </summary>
        public void ClearNavigationImageAlignment()
        {
            this.application.ConfigurationManager.GetSettings<INavigationSettings>().NavigationImageAlignment = null;
        }

        public bool NavigationImageAlignmentExists()
        {
            INavigationSettings settings = this.application.ConfigurationManager.GetSettings<INavigationSettings>();
            // A saved but empty list counts as no alignment.
            return settings.NavigationImageAlignment != null && settings.NavigationImageAlignment.Count > 0;
        }

        /// <summary>
        /// Does nothing if the Guid does not resolve to a visible layer in the current project.
        /// </summary>
        public void SaveNavigationImageAlignment(ILayer navLayer)
        {
            Project.ILayer layer = this.application.ProjectManager.CurrentProject.FindLayer(navLayer.Guid);
            Project.IVisibleLayer navigationImageLayer = layer as Project.IVisibleLayer;
            if (navigationImageLayer != null)
            {
                // Stores a new list, so transforms added to the layer later do not change the
                // saved alignment.
                IList<Project.TransformData> previousAlignment = new List<Project.TransformData>(
                    navigationImageLayer.TransformHistory);

                this.application.ConfigurationManager.GetSettings<INavigationSettings>().NavigationImageAlignment = previousAlignment;
            }
        }

        #endregion

    }
}
