/*
 * Tests selection with SelectionService, SelectionServiceHandler and LayerManagerService wired
 * together on one host. Selecting an adapter selects the project layer, replaces the previous
 * selection and raises both change events. Tile selection either replaces or appends, and is
 * dropped when the tile layer is resized or deleted or the project is closed. With no open
 * project, every selection call throws, and the handler refuses null layers and layers outside the
 * project. Each test calls Open itself, so one test can set the project's current layer first.
 */
using System;
using System.Linq;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;
using ILayer = Rendario.Applications.Perseus.Plugin.Interfaces.ILayer;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class SelectionTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly SelectionService selection;
        private readonly SelectionServiceHandler handler;
        private readonly LayerManagerService layers;

        public SelectionTests()
        {
            selection = new SelectionService(host.Application);
            handler = new SelectionServiceHandler(host.Application);
            layers = new LayerManagerService(host.Application, new LayerLockService());
            // The services are started before the project opens.
            host.Wire(selection, handler, layers);
        }

        public void Dispose()
        {
            host.Dispose();
        }

        [Fact]
        public void SelectingALayerSelectsItInTheProjectAndRaisesEachEvent()
        {
            host.Open();
            int layersChanged = 0, currentChanged = 0;
            selection.SelectedLayersChanged += (s, e) => layersChanged++;
            selection.CurrentLayerChanged += (s, e) => currentChanged++;
            ILayer adapter = layers.FindLayer(host.TileLayer.Guid);

            selection.SelectLayer(adapter);

            Assert.True(host.TileLayer.IsSelected);
            Assert.Equal(new[] { adapter }, selection.SelectedLayers);
            Assert.Same(adapter, selection.CurrentLayer);
            Assert.Equal(1, layersChanged);
            Assert.Equal(1, currentChanged);

            ILayer group = layers.FindLayer(host.Scans.Guid);
            selection.SelectLayer(group);

            // Selecting the group clears the tile layer's selected flag: layer selection replaces
            // rather than adds.
            Assert.False(host.TileLayer.IsSelected);
            Assert.Equal(new[] { group }, selection.SelectedLayers);
            Assert.Same(group, selection.CurrentLayer);
        }

        [Fact]
        public void TileSelectionIsReplacedOrAppended()
        {
            host.Open();
            selection.SelectLayer(layers.FindLayer(host.TileLayer.Guid));
            ITile first = Adapters.CreateAdapter(host.TileLayer.Tiles[0, 0]);
            ITile second = Adapters.CreateAdapter(host.TileLayer.Tiles[2, 1]);

            selection.SelectTile(first, false);
            // A true flag appends to the tile selection; false replaces it.
            selection.SelectTile(second, true);

            Assert.Equal(new[] { first, second }, selection.SelectedTiles);
            // While the tile layer is current, CurrentTiles follows SelectedTiles.
            Assert.Equal(new[] { first, second }, selection.CurrentTiles);

            selection.SelectTile(second, false);

            Assert.Equal(new[] { second }, selection.SelectedTiles);
            Assert.Equal(new[] { second }, selection.CurrentTiles);
            // The project's own tile layer reflects the replacement as well.
            Assert.Equal(new[] { host.TileLayer.Tiles[2, 1] }, host.TileLayer.GetSelectedTiles());

            host.TileLayer.Resize(2, 2, false, false);

            // Resizing the grid, here to 2 x 2, empties the current tiles.
            Assert.Empty(selection.CurrentTiles);

            selection.SelectLayer(layers.FindLayer(host.Scans.Guid));
            host.TileLayer.SelectTile(host.TileLayer.Tiles[0, 0]);
            host.TileLayer.Resize(3, 2, false, false);

            // A resize also drops tiles that were selected on the project layer directly while a
            // group was the selected layer.
            Assert.Empty(selection.SelectedTiles);
        }

        [Fact]
        public void ClosingTheProjectDropsTheCurrentTileLayerAndItsTiles()
        {
            // The current layer is set before Open, so the tile layer is current as soon as the
            // project loads.
            host.Project.CurrentLayer = host.TileLayer;
            host.Open();
            host.TileLayer.SelectTile(host.TileLayer.Tiles[0, 0]);

            // A tile selected on the project layer appears as an adapter. A separately created
            // adapter for the same tile compares equal to it.
            Assert.Equal(new[] { Adapters.CreateAdapter(host.TileLayer.Tiles[0, 0]) }, selection.CurrentTiles);

            // A closed project is signalled by setting the current project to null.
            host.Application.ProjectManager.CurrentProject = null;

            Assert.Null(handler.CurrentLayer);
            Assert.Empty(handler.CurrentTiles);
        }

        [Fact]
        public void SelectParentLayerSelectsAndReturnsTheOwningGroup()
        {
            host.Open();

            var parent = selection.SelectParentLayer(layers.FindLayer(host.TileLayer.Guid));

            Assert.Same(layers.FindLayer(host.Scans.Guid), parent);
            Assert.True(host.Scans.IsSelected);
            Assert.Same(parent, selection.CurrentLayer);
        }

        [Fact]
        public void DeletingASelectedLayerDropsItAndItsTiles()
        {
            host.Open();
            ILayer adapter = layers.FindLayer(host.TileLayer.Guid);
            selection.SelectLayer(adapter);
            selection.SelectTile(Adapters.CreateAdapter(host.TileLayer.Tiles[1, 1]), false);

            host.Project.DeleteLayer(host.TileLayer);

            Assert.Empty(selection.SelectedLayers);
            Assert.Null(selection.CurrentLayer);
            Assert.Empty(selection.SelectedTiles);
            Assert.Empty(selection.CurrentTiles);
            // The adapter that was handed out for the deleted layer is marked destroyed.
            Assert.True(adapter.IsDestroyed);
        }

        [Fact]
        public void WithNoProjectEverySelectionThrows()
        {
            // The cast picks the layer overload of CreateAdapter. No project is open in this test.
            ILayer adapter = Adapters.CreateAdapter((Project.ILayer)host.TileLayer);
            ITile tile = Adapters.CreateAdapter(host.TileLayer.Tiles[0, 0]);

            foreach (Action select in new Action[] { () => selection.SelectLayer(adapter), () => selection.SelectParentLayer(adapter), () => selection.SelectTile(tile, false) })
            {
                // Assert.Throws requires the exact type Exception, not a subclass, and the message
                // must match.
                Assert.Equal("Service not available. No project loaded.", Assert.Throws<Exception>(select).Message);
            }
        }

        [Fact]
        public void HandlerRefusesNullAndUnknownLayers()
        {
            host.Open();

            // A null layer is refused with ArgumentException; a layer missing from the project is
            // refused with a plain Exception.
            Assert.Throws<ArgumentException>(() => handler.Select((Project.ILayer)null));
            Assert.Equal("Layer not found.", Assert.Throws<Exception>(() => handler.Select(new LayerGroup())).Message);
        }
    }
}
