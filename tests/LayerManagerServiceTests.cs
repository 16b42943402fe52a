/*
 * Tests the layer manager service, which maps project layers to adapters for plug-ins and relays
 * project events to them. Repeated queries for a Guid must return the same adapter object. Edits
 * made directly on the host's groups and tile layer must arrive as adapter events, in the order
 * they happen. A handler that throws is written to Trace while later handlers still run. Data
 * sizes combine the plug-in's own estimate with the pyramid size. Each instance gets its own
 * LayerLockService and is started in the host's container before the project opens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Drawing;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Xunit;
using ILayer = Rendario.Applications.Perseus.Plugin.Interfaces.ILayer;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class LayerManagerServiceTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly LayerManagerService layers;

        public LayerManagerServiceTests()
        {
            layers = new LayerManagerService(host.Application, new LayerLockService());
            host.Wire(layers);
            host.Open();
        }

        public void Dispose()
        {
            host.Dispose();
        }

        [Fact]
        public void QueriesGiveOneAdapterPerLayer()
        {
            ILayer tileLayer = layers.FindLayer(host.TileLayer.Guid);

            Assert.Same(host.TileLayer, ((LayerAdapter)tileLayer).Layer);
            // This checks identity, not just equality: a second lookup must return the cached
            // adapter.
            Assert.Same(tileLayer, layers.FindLayer(host.TileLayer.Guid));
            Assert.Same(layers.FindLayer(host.Scans.Guid), layers.FindParent(host.TileLayer.Guid));
            Assert.Equal(host.Project.LayerGroups.Select(g => g.Guid), layers.GetRootLayerGroups().Select(g => g.Guid));
            // Layers come depth-first from the roots: the preview group, then Scans, then the tile
            // layer held inside Scans.
            Assert.Equal(new ILayer[] { layers.FindLayer(host.Project.LayerGroups[0].Guid), layers.FindLayer(host.Scans.Guid), tileLayer }, layers.GetAllLayers());
            // The tile layer reports the TestPlugin that created it through the tile layer manager
            // as its manager.
            Assert.Same(host.Plugin, layers.GetTileLayerManager((ITileLayer)tileLayer));
        }

        [Fact]
        public void ProjectChangesReachPluginsWithAdapters()
        {
            var seen = new List<string>();
            layers.LayerAdded += (s, e) => seen.Add("added " + e.Layer.Guid);
            // This handler looks the layer and its parent up again while it runs. So the event
            // must fire while the group is still inside Scans.
            layers.LayerBeingRemoved += (s, e) => seen.Add("being removed " + layers.FindLayer(e.Layer.Guid).Guid + " from " + layers.FindParent(e.Layer.Guid).Guid);
            layers.LayerRemoved += (s, e) => seen.Add("removed " + e.Layer.Guid);
            layers.LayerMoved += (s, e) => seen.Add("moved " + e.Layer.Guid);
            layers.TileLayerReset += (s, e) => seen.Add("reset " + e.TileLayer.Guid);
            layers.TileLayerResized += (s, e) => seen.Add(string.Format("resized {0} {1} {2} {3}x{4}", e.TileLayer.Guid, e.Left, e.Up, e.OldColumns, e.OldRows));
            var group = new LayerGroup { DisplayName = "More" };
            TileLayer tileLayer = host.TileLayer;

            host.Scans.Layers.Add(group);
            // Moves are announced by the project watcher, not by collection edits, so the test
            // signals one directly.
            host.Application.ProjectWatcher.SignalLayerMoved(group);
            host.Scans.Layers.Remove(group);
            tileLayer.Reset();
            // The grid starts at 3 x 2. The expected event reports the old size as 3x2 and the two
            // flags as Left True and Up False.
            tileLayer.Resize(4, 2, true, false);

            Assert.Equal(new[]
            {
                "added " + group.Guid, "moved " + group.Guid, "being removed " + group.Guid + " from " + host.Scans.Guid, "removed " + group.Guid,
                "reset " + tileLayer.Guid, string.Format("resized {0} True False 3x2", tileLayer.Guid)
            }, seen);
            // After the reset and the resize, the same Guid still resolves to a tile-layer
            // adapter.
            Assert.True(layers.FindLayer(tileLayer.Guid) is ITileLayer);
        }

        [Fact]
        public void AThrowingHandlerIsLoggedAndTheNextStillRuns()
        {
            var log = new StringTraceListener();
            // Trace listeners are process-wide, so this one is removed again before the assertions
            // run.
            Trace.Listeners.Add(log);
            bool reached = false;
            // The first handler throws. The second runs only if the service invokes each handler
            // separately and logs the failure.
            layers.LayerAdded += (s, e) => { throw new InvalidOperationException("plug-in failure"); };
            layers.LayerAdded += (s, e) => reached = true;

            host.Scans.Layers.Add(new LayerGroup());

            Trace.Listeners.Remove(log);
            Assert.True(reached);
            Assert.Contains("plug-in failure", log.Text);
        }

        [Fact]
        public void DataSizeAddsThePyramidToThePluginsEstimate()
        {
            host.Plugin.Acquired = 100;
            host.Plugin.Whole = 400;
            // With six tiles and one of them acquired, the pyramid adds 100 acquired and 600
            // whole. Added to the plug-in's 100 and 400, the full size is 200 and 1000.
            host.TileLayer.ScanResolution = new Size(30, 10);
            host.TileLayer.Tiles[1, 0].Acquired = true;
            var tileLayer = (ITileLayer)layers.FindLayer(host.TileLayer.Guid);
            var full = new AsyncValue<LayerDataSize>();
            var internalOnly = new AsyncValue<LayerDataSize>();

            layers.CalculateLayerDataSize(tileLayer, full);
            // This call yields only the pyramid part, without the plug-in's estimate: 100 and 600.
            layers.EstimateLayerInternalDataSize(tileLayer, null, true, internalOnly);

            Assert.Equal(new[] { 100L + 100, 400L + 600 }, new[] { full.Value.Acquired, full.Value.Whole });
            Assert.Equal(new[] { 100L, 600 }, new[] { internalOnly.Value.Acquired, internalOnly.Value.Whole });
        }

        [Fact]
        public void DataSizeOfALayerNoPluginManagesIsZero()
        {
            // The layer is built directly rather than through the tile layer manager, so no
            // plug-in is tied to it.
            var layer = new TileLayer(Guid.NewGuid(), 1, 1, 1) { ScanResolution = new Size(30, 10) };
            host.Scans.Layers.Add(layer);
            var size = new AsyncValue<LayerDataSize>();

            layers.CalculateLayerDataSize((ITileLayer)layers.FindLayer(layer.Guid), size);

            // With no plug-in to ask, both totals stay zero, even though the layer has a scan
            // resolution and tiles.
            Assert.Equal(new[] { 0L, 0 }, new[] { size.Value.Acquired, size.Value.Whole });
            Assert.Null(layers.GetTileLayerManager((ITileLayer)layers.FindLayer(layer.Guid)));
        }
    }

    /// <summary>
    /// Collects Trace output in memory. Every read and write locks the builder, so output written
    /// from another thread is not lost.
    /// </summary>
    internal class StringTraceListener : TraceListener
    {
        private readonly System.Text.StringBuilder text = new System.Text.StringBuilder();

        public string Text
        {
            get { lock (text) return text.ToString(); }
        }

        public override void Write(string message)
        {
            lock (text) text.Append(message);
        }

        public override void WriteLine(string message)
        {
            lock (text) text.AppendLine(message);
        }
    }
}
