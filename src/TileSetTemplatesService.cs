/*
 * Exposes the application tile layer manager's templates to plugins, converting between project
 * types and plugin interface types through Adapters in both directions. Incoming calls unwrap
 * plugin layers and templates to project objects before delegating, and outgoing results wrap
 * project templates in adapters. The manager's three template events are re-raised as this
 * service's own events, with this service as sender and added or removed templates wrapped. The
 * listing members are lazy iterators, so the manager is queried only when the result is
 * enumerated.
 */
using System;
using System.Collections.Generic;
using InterfaceServices = Rendario.Applications.Perseus.Plugin.Interfaces;
using CommonServices = Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using TileLayer = Rendario.Applications.Perseus.Project.TileLayer;
using PluginInterfaceTileLayer = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayer;
using TileSetTemplate = Rendario.Applications.Perseus.Project.TileSetTemplate;
using PluginInterfaceTemplate = Rendario.Applications.Perseus.Plugin.Interfaces.ITileSetTemplate;
using System.Diagnostics.Contracts;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class TileSetTemplatesService : CommonServices.ITileSetTemplatesService
    {

        private Rendario.Applications.Perseus.Interfaces.ITileLayerManager appTileLayerManager;

        public TileSetTemplatesService(Rendario.Applications.Perseus.Interfaces.ITileLayerManager appTileLayerManager)
        {
            this.appTileLayerManager = appTileLayerManager;

            // Subscribed once here, so each manager event is forwarded for as long as both objects
            // live; the manager keeps this service reachable through these handlers.
            appTileLayerManager.TemplatesChanged += new EventHandler(appTileLayerManager_TemplatesChanged);
            appTileLayerManager.TemplateAdded += new EventHandler<Rendario.EventArgs<TileSetTemplate>>(appTileLayerManager_TemplateAdded);
            appTileLayerManager.TemplateRemoved += new EventHandler<Rendario.EventArgs<TileSetTemplate>>(appTileLayerManager_TemplateRemoved);
        }

        private void appTileLayerManager_TemplatesChanged(object sender, EventArgs e)
        {
            var handler = TemplatesChanged;
            if (handler != null)
            {
                // The manager's sender and args are dropped; listeners see this service and empty
                // args.
                handler(this, EventArgs.Empty);
            }
        }

        private void appTileLayerManager_TemplateAdded(object sender, Rendario.EventArgs<TileSetTemplate> e)
        {
            var handler = TemplateAdded;
            if (handler != null)
            {
                // The added project template reaches listeners only as a plugin adapter, never as
                // the project object.
                handler(this, new Base.Types.EventArgs<InterfaceServices.ITileSetTemplate>(Adapters.CreateAdapter(e.Data)));
            }
        }

        private void appTileLayerManager_TemplateRemoved(object sender, Rendario.EventArgs<TileSetTemplate> e)
        {
            var handler = TemplateRemoved;
            if (handler != null)
            {
                handler(this, new Base.Types.EventArgs<InterfaceServices.ITileSetTemplate>(Adapters.CreateAdapter(e.Data)));
            }
        }

        public PluginInterfaceTemplate CreateTemplateFromTileLayer(PluginInterfaceTileLayer tileLayer)
        {
            var template = appTileLayerManager.CreateTemplateFromTileLayer(Adapters.GetTileLayerForAdapter(tileLayer));
            // A null from the manager is returned as null rather than wrapped.
            if (template != null)
            {
                return Adapters.CreateAdapter(template);
            }
            return null;
        }

        public PluginInterfaceTemplate CreateTemplateFromTileLayer(
                                                string templateName, 
                                                PluginInterfaceTileLayer tileLayer)
        {
            // Same as the other overload, except that the manager receives the caller's template
            // name.
            var template = appTileLayerManager.CreateTemplateFromTileLayer(templateName, 
                                                                            Adapters.GetTileLayerForAdapter(tileLayer));
            if (template != null)
            {
                return Adapters.CreateAdapter(template);
            }
            return null;
        }

        public void CopyTileLayerToTemplate(PluginInterfaceTileLayer tileLayer, PluginInterfaceTemplate template)
        {
            appTileLayerManager.CopyTileLayerToTemplate(Adapters.GetTileLayerForAdapter(tileLayer), Adapters.GetTemplateForAdapter(template));
        }

    
        public IEnumerable<PluginInterfaceTemplate> GetTemplatesForLayer(PluginInterfaceTileLayer tileLayer)
        {
            
            // Because this runs inside an iterator, the unwrap and any failure it raises happen on
            // the first MoveNext, not when the method is called.
            TileLayer projectLayer = Adapters.GetTileLayerForAdapter(tileLayer);
            
            // Each enumeration asks the manager again, so a result enumerated twice reflects
            // templates added in between.
            foreach (TileSetTemplate projectTemplate in appTileLayerManager.GetTemplatesForLayer(projectLayer))
            {
                yield return Adapters.CreateAdapter(projectTemplate);
            }

        }

        public void AddTemplate(InterfaceServices.ITileSetTemplate template)
        {
            appTileLayerManager.AddTemplate(Adapters.GetTemplateForAdapter(template));
        }

        public void RemoveTemplate(InterfaceServices.ITileSetTemplate template)
        {
            appTileLayerManager.RemoveTemplate(Adapters.GetTemplateForAdapter(template));
        }

        public IEnumerable<InterfaceServices.ITileSetTemplate> Templates
        {
            get
            {
                // Lazy like GetTemplatesForLayer: the manager's collection is walked during the
                // caller's foreach, one adapter per yielded template.
                foreach (TileSetTemplate projectTemplate in appTileLayerManager.Templates)
                {
                    yield return Adapters.CreateAdapter(projectTemplate);
                }
            }
        }

        public event EventHandler TemplatesChanged;

        public event EventHandler<Base.Types.EventArgs<InterfaceServices.ITileSetTemplate>> TemplateAdded;

        public event EventHandler<Base.Types.EventArgs<InterfaceServices.ITileSetTemplate>> TemplateRemoved;
    }
}
