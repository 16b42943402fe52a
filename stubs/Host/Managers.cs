// Stand-ins for the application's image pyramid manager (a renderer, kept plain: it records each
// image's pixel size instead of building a pyramid) and stitch manager (one stitching data store
// per tile layer, holding where each tile lies).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Rendario.Applications.Common;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    public class ImagePyramidManager : IImagePyramidManager
    {
        private readonly Dictionary<Guid, IImagePyramid> pyramids = new Dictionary<Guid, IImagePyramid>();
        private readonly IProjectManager projectManager;

        public ImagePyramidManager(IProjectManager projectManager)
        {
            this.projectManager = projectManager;
        }

        public IImagePyramidCreator CreatePyramidFromImage(string imagePath, ImagePyramidLayer layer)
        {
            return new PyramidCreator(this, layer.Guid, imagePath);
        }

        /// <summary>
        /// The layer's pyramid folder is made in the project at once.
        /// </summary>
        public IImagePyramidCreator CreatePyramidFromLargeImage(LargeImageLayer layer)
        {
            Directory.CreateDirectory(Path.Combine(projectManager.CurrentProject.FileSystemLocation, layer.ProjectFileSystemPath));
            return new PyramidCreator(this, layer.Guid, layer.ImagePath);
        }

        public IImagePyramid Get(Guid layerGuid)
        {
            lock (pyramids)
            {
                IImagePyramid pyramid;
                return pyramids.TryGetValue(layerGuid, out pyramid) ? pyramid : null;
            }
        }

        public void ClearPyramid(Guid layerGuid, bool deleteFiles)
        {
            lock (pyramids)
            {
                pyramids.Remove(layerGuid);
            }
        }

        /// <summary>
        /// The stand-in queues no pyramid updates.
        /// </summary>
        public void StopQueuedPyramidUpdates(TileLayer layer)
        {
        }

        public IImagePyramidSpaceCalculator EstimatePyramidDataSize(TileLayer layer)
        {
            return new SpaceCalculator(layer);
        }

        private class Pyramid : IImagePyramid
        {
            public Size ImageSize { get; set; }
        }

        /// <summary>
        /// Run reads the image's pixel size, records it under the layer's Guid, releases the file
        /// and raises Finished.
        /// </summary>
        private class PyramidCreator : IImagePyramidCreator
        {
            private readonly ImagePyramidManager manager;
            private readonly Guid layerGuid;
            private readonly string imagePath;

            public PyramidCreator(ImagePyramidManager manager, Guid layerGuid, string imagePath)
            {
                this.manager = manager;
                this.layerGuid = layerGuid;
                this.imagePath = imagePath;
            }

            public void Run()
            {
                using (Image image = Image.FromFile(imagePath))
                {
                    lock (manager.pyramids)
                    {
                        manager.pyramids[layerGuid] = new Pyramid { ImageSize = image.Size };
                    }
                }
                var handler = Finished;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }

            public event EventHandler Finished;
        }

        /// <summary>
        /// A pyramid's levels above its base take a third of the base; at one byte a pixel, a tile
        /// adds a third of its pixel count.
        /// </summary>
        private class SpaceCalculator : IImagePyramidSpaceCalculator
        {
            private readonly TileLayer layer;

            public SpaceCalculator(TileLayer layer)
            {
                this.layer = layer;
            }

            public long AcquiredSpace { get; private set; }

            public long TotalSpace { get; private set; }

            public void Run()
            {
                long tileBytes = (long)layer.ScanResolution.Width * layer.ScanResolution.Height / 3;
                TotalSpace = layer.Tiles.Length * tileBytes;
                AcquiredSpace = layer.Tiles.Cast<TileData>().Count(t => t.Acquired) * tileBytes;
                var handler = Finished;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }

            public event EventHandler Finished;
        }
    }

    public class StitchManager : IStitchManager
    {
        private readonly Dictionary<TileLayer, StitchingDataStore> stores = new Dictionary<TileLayer, StitchingDataStore>();

        /// <summary>
        /// Each tile lies at its column and row times the tile size, turned by the layer's angle,
        /// relative to the first tile.
        /// </summary>
        public StitchingDataStore GetStitchingDataStore(TileLayer layer, string projectPath, bool create)
        {
            lock (stores)
            {
                StitchingDataStore store;
                if (!stores.TryGetValue(layer, out store) && create)
                {
                    double width = layer.TileFieldWidth;
                    double height = layer.ScanResolution.Width > 0 ? width * layer.ScanResolution.Height / layer.ScanResolution.Width : width;
                    double cos = Math.Cos(layer.Angle), sin = Math.Sin(layer.Angle);
                    var tiles = new StitchTile[layer.Rows, layer.Columns];
                    for (int row = 0; row < layer.Rows; row++)
                    {
                        for (int column = 0; column < layer.Columns; column++)
                        {
                            double x = column * width, y = row * height;
                            tiles[row, column] = new StitchTile { Position = new PointF((float)(x * cos - y * sin), (float)(x * sin + y * cos)) };
                        }
                    }
                    store = new StitchingDataStore(tiles);
                    stores[layer] = store;
                }
                return store;
            }
        }

        public void ClearStitchingDataStore(TileLayer layer, string projectPath)
        {
            lock (stores)
            {
                stores.Remove(layer);
            }
        }

        /// <summary>
        /// The stand-in runs no registration.
        /// </summary>
        public void StopRegistration(TileLayer layer)
        {
        }
    }
}
