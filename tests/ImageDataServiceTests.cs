/*
 * Tests ImageDataService on an open host project whose tile layer is resized to 5 by 2 tiles, with
 * a LayerManagerService and lock services wired in alongside. Raw tile images are copied or moved
 * into the layer's raw data folder under a name built from their indices, and layer or tile
 * addresses out of range throw. Navigation images become LargeImageLayers and preview images
 * become ImagePyramidLayers in the project's first layer group, built from real PNG files that
 * WriteImage creates. The tests also cover the saved navigation alignment, cleanup after a failed
 * pyramid and preview images when no project is open.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class ImageDataServiceTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly ImageDataService service;
        private readonly LayerManagerService layers;

        public ImageDataServiceTests()
        {
            service = new ImageDataService(host.Application);
            layers = new LayerManagerService(host.Application, new LayerLockService());
            host.Wire(service, layers, new LayerLockService(), new LayerTileLockService());
            host.Open();
            host.TileLayer.Resize(5, 2, false, false);
        }

        public void Dispose()
        {
            host.Dispose();
        }

        /// <summary>
        /// Writes a blank PNG of the given pixel size into the project folder, giving the pyramid
        /// code a real image to decode.
        /// </summary>
        private string WriteImage(string name, int width, int height)
        {
            string path = Path.Combine(host.Folder, name);
            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// The first layer group of the project, into which both navigation and preview images are
        /// expected to go.
        /// </summary>
        private LayerGroup PreviewGroup
        {
            get { return host.Project.LayerGroups[0]; }
        }

        [Fact]
        public void RawImagesAreFiledUnderTheNamePattern()
        {
            string source = Path.Combine(host.Folder, "raw.tif");
            File.WriteAllText(source, "first");
            // Arguments 0 and 4 show up as 001 and 005, one more than given and three digits wide;
            // the next arguments, 2, 1 and 7, show up as 002, 1 and 007.
            string target = Path.Combine(host.TileLayer.GetRawDataLocation(host.Folder), "Tile_001-005-002_1-007.tif");

            // With the last argument true the source is copied and stays; with false it is moved,
            // and the existing target is overwritten.
            service.AddRawImage(source, host.TileLayer.Guid, 0, 4, 2, 1, 7, true);

            Assert.Equal("first", File.ReadAllText(target));
            Assert.True(File.Exists(source));

            File.WriteAllText(source, "second");
            service.AddRawImage(source, host.TileLayer.Guid, 0, 4, 2, 1, 7, false);

            Assert.Equal("second", File.ReadAllText(target));
            Assert.False(File.Exists(source));
        }

        [Fact]
        public void UnknownLayersAndTilesAreRefused()
        {
            Guid layer = host.TileLayer.Guid;
            // An unknown layer Guid gives LayerNotFoundException; on the known layer the first
            // tile index must stay below 2 and the second below 5, and -1 is refused.
            Assert.Throws<LayerNotFoundException>(() => service.AddRawImage("x.tif", Guid.NewGuid(), 0, 0, 0, 0, 0, true));
            Assert.Throws<TileNotFoundException>(() => service.AddRawImage("x.tif", layer, 2, 0, 0, 0, 0, true));
            Assert.Throws<TileNotFoundException>(() => service.AddRawImage("x.tif", layer, 0, 5, 0, 0, 0, true));
            Assert.Throws<TileNotFoundException>(() => service.AddRawImage("x.tif", layer, -1, 0, 0, 0, 0, true));
            Assert.Throws<LayerNotFoundException>(() => service.TileStarted(Guid.NewGuid(), 0, 0));
            Assert.Throws<TileNotFoundException>(() => service.TileFinished(layer, 0, -1));
            Assert.Throws<TileNotFoundException>(() => service.HasTileImage(layer, 2, 0, 0, 0, 0));
        }

        [Fact]
        public void TileStartedAndFinishedMarkTheTileInProgress()
        {
            // The service takes its tile indices in the opposite order to the Tiles indexer:
            // service (1, 3) is Tiles[3, 1].
            TileData tile = host.TileLayer.Tiles[3, 1];

            service.TileStarted(host.TileLayer.Guid, 1, 3);
            Assert.True(tile.InProgress);

            service.TileFinished(host.TileLayer.Guid, 1, 3);
            Assert.False(tile.InProgress);
        }

        [Fact]
        public void HasTileImageFollowsTheTilesRecordedFileName()
        {
            Assert.False(service.HasTileImage(host.TileLayer.Guid, 1, 3, 0, 2, 0));

            // HasTileImage checks the file name recorded on the tile for the given indices; the
            // same tile asked about with a different third argument is still false.
            host.TileLayer.Tiles[3, 1].SetImageFilename(2, 0, 0, "Tile_002-004-000_2-000.tif");

            Assert.True(service.HasTileImage(host.TileLayer.Guid, 1, 3, 0, 2, 0));
            Assert.False(service.HasTileImage(host.TileLayer.Guid, 1, 3, 1, 2, 0));
        }

        [Fact]
        public void NavigationImagesJoinThePreviewGroupFirstWithTheSavedAlignment()
        {
            // A plain group already named Navigation is present, so the new layer gets the unique
            // name "Navigation (2)" and is inserted at index 0, ahead of it.
            PreviewGroup.Layers.Add(new LayerGroup { DisplayName = "Navigation" });
            var position = new Position(Length.FromMillimeters(1), Length.FromMillimeters(2));

            service.AddNavigationImageToProject(WriteImage("nav1.png", 40, 20), "Navigation", position, Length.FromMillimeters(4), Length.FromMillimeters(2));

            var first = (LargeImageLayer)PreviewGroup.Layers[0];
            Assert.Equal("Navigation (2)", first.DisplayName);
            Assert.True(first.IsAligned);
            // With a position given, the layer is aligned and keeps the position (1, 2) and the
            // field widths 4 and 2 in millimetres.
            Assert.Equal(new[] { 1.0, 2, 4, 2 }, new[] { first.StagePosition.X, first.StagePosition.Y, first.HorizontalFieldWidth, first.VerticalFieldWidth });
            // The pyramid records the PNG's own pixel size, 40 by 20.
            Assert.Equal(new Size(40, 20), host.Application.ImagePyramidManager.Get(first.Guid).ImageSize);
            Assert.False(service.NavigationImageAlignmentExists());

            var step = new TransformData();
            // Adds a transform step and saves the alignment through the layer manager's wrapper of
            // the layer.
            first.TransformHistory.Add(step);
            service.SaveNavigationImageAlignment(layers.FindLayer(first.Guid));
            service.AddNavigationImageToProject(WriteImage("nav2.png", 10, 10), "Second");

            // The newer navigation layer is now first; added without a position it is not aligned,
            // but it takes over the saved transform history.
            var second = (LargeImageLayer)PreviewGroup.Layers[0];
            Assert.Equal("Second", second.DisplayName);
            Assert.False(second.IsAligned);
            Assert.Equal(new[] { step }, second.TransformHistory);
            Assert.True(service.NavigationImageAlignmentExists());

            service.ClearNavigationImageAlignment();

            Assert.False(service.NavigationImageAlignmentExists());
        }

        [Fact]
        public void AFailedNavigationPyramidLeavesNoLayerFolder()
        {
            string notAnImage = Path.Combine(host.Folder, "broken.png");
            File.WriteAllText(notAnImage, "not an image");

            Assert.ThrowsAny<Exception>(() => service.AddNavigationImageToProject(notAnImage, "Broken"));

            // A pyramid that cannot be built leaves neither a folder under Pyramids nor a layer in
            // the group.
            Assert.Empty(Directory.GetDirectories(Path.Combine(host.Folder, "Pyramids")));
            Assert.Empty(PreviewGroup.Layers);
        }

        [Fact]
        public void PreviewImagesJoinThePreviewLayerOfTheirNameOrGuid()
        {
            string image = WriteImage("snap.png", 200, 100);
            var position = new Position(Length.FromMillimeters(10), Length.FromMillimeters(20));
            string broken = Path.Combine(host.Folder, "broken.png");
            File.WriteAllText(broken, "not an image");

            // The call runs on a pool thread with a 10 s bound, so a hang ends the test instead of
            // blocking it; the failure on the broken file reaches the test as the
            // AggregateException thrown by Wait.
            Assert.Throws<AggregateException>(() => Task.Run(() => service.AddPreviewImageToProject(broken, "Snaps", position, Length.FromMillimeters(4))).Wait(TimeSpan.FromSeconds(10)));

            // 200 by 100 pixels at 4 mm wide makes the image 2 mm tall; centred on (10, 20) it
            // spans left 10 - 2 = 8 and top 20 - 1 = 19.
            FovRectangle bounds = service.AddPreviewImageToProject(image, "Snaps", position, Length.FromMillimeters(4));

            // Exactly one layer, so the broken attempt left nothing behind.
            var snaps = (PreviewLayer)PreviewGroup.Layers.Single();
            var snap = (ImagePyramidLayer)snaps.Layers.Single();
            Assert.Equal("Snaps", snaps.DisplayName);
            Assert.Equal(2, snap.VerticalFieldWidth, 6);
            Assert.True(snap.IsAligned);
            Assert.Equal(new[] { 8.0, 19, 4, 2 }, new[] { bounds.Left, bounds.Top, bounds.Width, bounds.Height });
            // The source image is gone; the intermediate TIFF in PreviewImages is removed later,
            // so it is polled for up to 50 × 100 ms.
            Assert.False(File.Exists(image));
            string moved = Path.Combine(host.Folder, "PreviewImages", snap.DisplayName + ".tiff");
            for (int i = 0; i < 50 && File.Exists(moved); i++)
                Thread.Sleep(100);
            Assert.False(File.Exists(moved));

            // A descriptor with the existing group's Guid joins that group under another name and
            // carries a rotation of 0.5 radians; a plain name or a new Guid makes a new group,
            // appended after the existing ones.
            var descriptor = new PreviewGroupDescriptor { DisplayName = "Renamed", Guid = snaps.Guid };
            service.AddPreviewImageToProject(WriteImage("snap2.png", 10, 10), descriptor, position, Length.FromMillimeters(1), Angle.FromRadians(0.5));
            service.AddPreviewImageToProject(WriteImage("snap3.png", 10, 10), "Other", position, Length.FromMillimeters(1));
            service.AddPreviewImageToProject(WriteImage("snap4.png", 10, 10), new PreviewGroupDescriptor { DisplayName = "Snaps", Guid = Guid.NewGuid() }, position, Length.FromMillimeters(1));

            Assert.Equal(2, snaps.Layers.Count);
            Assert.Equal(0.5, ((ImagePyramidLayer)snaps.Layers[1]).Rotation);
            // Joining by Guid does not rename the group: it stays "Snaps" next to the new "Other"
            // and the second "Snaps".
            Assert.Equal(new[] { "Snaps", "Other", "Snaps" }, PreviewGroup.Layers.Select(l => l.DisplayName));
        }

        [Fact]
        public void WithNoProjectPreviewImagesStayWhereTheyAre()
        {
            string image = WriteImage("snap.png", 20, 10);
            // With no project the call returns FovRectangle.Empty and leaves the source file where
            // it is.
            host.Application.ProjectManager.CurrentProject = null;

            FovRectangle bounds = service.AddPreviewImageToProject(image, "Snaps", new Position(), Length.FromMillimeters(4));

            Assert.Equal(FovRectangle.Empty, bounds);
            Assert.True(File.Exists(image));
        }
    }
}
