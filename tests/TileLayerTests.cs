/*
 * Exercises the tile-layer plugin services against a TestHost that each test builds and disposes.
 * Creation asks the prompt first, then runs the handler registered for the manager the prompt
 * chose. Copies and parameter copying go to the handler of the source layer's plugin. Templates
 * wrap the application's TileSetTemplate objects in adapters and raise add, remove and change
 * events. Stitching readiness depends on the licence manager wired into the host, and the offset
 * and Autostitch values come from the layer and the configuration settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own host, disposed through
    /// Dispose afterwards.
    /// </summary>
    public class TileLayerTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public void Dispose()
        {
            host.Dispose();
        }

        /// <summary>
        /// This wraps host.TileLayer again on every read, so the Assert.Same checks below pass only
        /// if CreateAdapter returns the same adapter for the same layer each time.
        /// </summary>
        private ITileLayer TileLayer
        {
            get { return Adapters.CreateAdapter(host.TileLayer); }
        }

        [Fact]
        public void CreationGoesToTheHandlerOfTheManagerTheUserChose()
        {
            var service = new TileLayerCreationService();
            var chosen = new TestPlugin();
            var template = Adapters.CreateAdapter(new TileSetTemplate());
            TileCreationParameters received = null;
            // The second registration under the same guid must replace this one, or the throw
            // would fail the test.
            service.RegisterTileCreateHandler(chosen.PluginGuid, p => { throw new InvalidOperationException("replaced"); });
            service.RegisterTileCreateHandler(chosen.PluginGuid, p => { received = p; return TileLayer; });
            // The prompt sees the proposed name and may change the manager, name and template; the
            // service must then use the prompt's answers, not the values it was called with.
            service.ShowNewTileSetPrompt = (s, e) =>
            {
                Assert.Equal("Proposed", e.TileLayerName);
                e.Ok = true;
                e.TileLayerManager = chosen;
                e.TileLayerName = "Chosen";
                e.TileSetTemplate = template;
            };

            ITileLayer created = service.CreateTileLayer(new TileCreationParameters { Name = "Proposed", TileLayerManager = host.Plugin });

            Assert.Same(TileLayer, created);
            Assert.Equal(new object[] { chosen, "Chosen", template }, new object[] { received.TileLayerManager, received.Name, received.TileSetTemplate });
        }

        [Fact]
        public void ACancelledOrUnansweredPromptCreatesNothing()
        {
            var service = new TileLayerCreationService();
            service.RegisterTileCreateHandler(host.Plugin.PluginGuid, p => TileLayer);

            // No prompt is assigned here, so the service creates nothing and the handler is never
            // reached.
            Assert.Null(service.CreateTileLayer(new TileCreationParameters { TileLayerManager = host.Plugin }));

            service.ShowNewTileSetPrompt = (s, e) => e.Ok = false;
            Assert.Null(service.CreateTileLayer(new TileCreationParameters { TileLayerManager = host.Plugin }));

            service.ShowNewTileSetPrompt = (s, e) => { e.Ok = true; e.TileLayerManager = new TestPlugin(); };
            // A confirmed prompt that names a manager with no registered handler ends in a plain
            // Exception with this message.
            Assert.Equal("Missing tile set creation action", Assert.Throws<Exception>(() => service.CreateTileLayer(new TileCreationParameters { TileLayerManager = host.Plugin })).Message);
        }

        [Fact]
        public void CopiesGoToTheHandlerOfTheSourceLayersPlugin()
        {
            var service = new TileLayerCreationService();
            var copy = Adapters.CreateAdapter(new TileLayer(host.Plugin.PluginGuid, 1, 1, 1));
            var parameters = new TileCopyParameters();
            var targets = new List<ITileLayer> { copy };
            List<ITileLayer> applied = null;
            // The handler returns the copy only for these exact parameters and this source, so the
            // Assert.Same below also proves both reach it unchanged.
            service.RegisterTileCopyHandler(host.Plugin.PluginGuid, (p, source) => p == parameters && source == TileLayer ? copy : null);
            service.RegisterCopyParametersHandler(host.Plugin.PluginGuid, (source, layers) => applied = layers);

            Assert.Same(copy, service.CreateCopyOfTileLayer(parameters, TileLayer));
            service.CopyParameters(TileLayer, targets);

            Assert.Same(targets, applied);
            // A layer under a fresh guid belongs to no registered plugin, so both the copy and the
            // parameter copy throw.
            var other = Adapters.CreateAdapter(new TileLayer(Guid.NewGuid(), 1, 1, 1));
            Assert.Throws<Exception>(() => service.CreateCopyOfTileLayer(parameters, other));
            Assert.Throws<Exception>(() => service.CopyParameters(other, targets));
        }

        [Fact]
        public void TemplatesAreTheApplicationsWrappedInAdapters()
        {
            var service = new TileSetTemplatesService(host.Application.TileLayerManager);
            var heard = new List<string>();
            service.TemplateAdded += (s, e) => heard.Add("added " + (Adapters.GetTemplateForAdapter(e.Data) != null));
            service.TemplateRemoved += (s, e) => heard.Add("removed " + (Adapters.GetTemplateForAdapter(e.Data) != null));
            service.TemplatesChanged += (s, e) => heard.Add("changed");

            // The template takes the given name and the layer's size, which the test expects to be
            // 2 rows by 3 columns.
            ITileSetTemplate template = service.CreateTemplateFromTileLayer("Grid", TileLayer);
            TileSetTemplate kept = Adapters.GetTemplateForAdapter(template);
            Assert.Equal(new object[] { "Grid", 2u, 3u }, new object[] { kept.Name, kept.Rows, kept.Columns });
            // The single-argument overload returns null for a null layer.
            Assert.Null(service.CreateTemplateFromTileLayer(null));

            service.AddTemplate(template);
            Assert.Equal(new[] { template }, service.Templates);
            Assert.Equal(new[] { template }, service.GetTemplatesForLayer(TileLayer));
            Assert.Empty(service.GetTemplatesForLayer(Adapters.CreateAdapter(new TileLayer(Guid.NewGuid(), 1, 1, 1))));

            // After resizing, copying the layer into the existing template must update that same
            // wrapped object: the first argument, 4, ends up as Columns.
            host.TileLayer.Resize(4, 2, false, false);
            service.CopyTileLayerToTemplate(TileLayer, template);
            Assert.Equal(4u, kept.Columns);

            // Removing a template that was never added raises no events, which the expected event
            // list below relies on.
            service.RemoveTemplate(service.CreateTemplateFromTileLayer(TileLayer));
            service.RemoveTemplate(template);

            Assert.Empty(host.Application.TileLayerManager.Templates);
            // Adding raises added then changed, copying a layer into the template raises changed,
            // and removing raises removed then changed; each event carries an adapter that maps
            // back to a TileSetTemplate.
            Assert.Equal(new[] { "added True", "changed", "changed", "removed True", "changed" }, heard);
        }

        [Fact]
        public void StitchingNeedsALicenceThatTheStandInRefuses()
        {
            var service = new StitchingService(host.Application);
            host.Wire(service, new LicenseManager());
            host.Open();
            bool asked = false;
            service.IsReadyToStitchRequest += (s, e) => { asked = true; e.IsReadyToStitch = true; };

            // The licence check decides first, so readiness is false and initiation throws before
            // any listener of IsReadyToStitchRequest is asked.
            Assert.False(service.IsReadyToStitch(TileLayer));
            Assert.Throws<NotSupportedException>(() => service.InitiateStitching(TileLayer));
            Assert.False(asked);
        }

        [Fact]
        public void OffsetIsMinusTheAngleOfRowZero()
        {
            var service = new StitchingService(host.Application);
            host.Wire(service);
            host.Open();
            host.TileLayer.Angle = 0.1;
            host.TileLayer.ScanResolution = new Size(400, 300);

            // With an angle of 0.1 radians on the layer, the offset is -0.1, checked to five
            // decimal places.
            Angle offset = service.GetOffset(TileLayer);

            Assert.Equal(-0.1, offset.Radians, 5);
            Assert.False(service.Autostitch);
            ((StitchingSettings)host.Application.ConfigurationManager.GetSettings<IStitchingSettings>()).Autostitch = true;
            // The service reads the stored setting on each access, so flipping it on the settings
            // object shows at once.
            Assert.True(service.Autostitch);
        }
    }
}
