/*
 * Routes tile layer creation, copying and parameter copying to callbacks registered per plugin
 * Guid. CreateTileLayer first raises the ShowNewTileSetPrompt callback to collect a manager, name
 * and template, writes them back into the caller's parameters, then picks the creation callback by
 * the chosen manager's PluginGuid. The copy operations pick their callback by the source layer's
 * PluginGuid instead. A Guid with no registered callback makes the call throw, so handlers must be
 * registered before these operations run.
 */
using System.Collections.Generic;
using CommonServices = Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using InterfaceServices = Rendario.Applications.Perseus.Plugin.Interfaces;
using PluginInterfaceTemplate = Rendario.Applications.Perseus.Plugin.Interfaces.ITileSetTemplate;
using System.Diagnostics.Contracts;
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class TileLayerCreationService : CommonServices.ITileLayerCreationService, CommonServices.ITileLayerCreationServiceHandler
    {
        //microscope settings plugin guid, action to perform when user asks to create a tileLayer(tileset)
        private Dictionary<System.Guid, System.Func<CommonServices.TileCreationParameters, InterfaceServices.ITileLayer>> tilesetCreationActions = 
            new Dictionary<System.Guid, System.Func<CommonServices.TileCreationParameters, InterfaceServices.ITileLayer>>();

        /// <summary>
        /// Keyed by the plugin Guid of the layer being copied; each callback gets the copy
        /// parameters and the source layer and returns the new layer.
        /// </summary>
        private Dictionary<System.Guid, System.Func<CommonServices.TileCopyParameters, InterfaceServices.ITileLayer, InterfaceServices.ITileLayer>> tilesetCopyActions = 
            new Dictionary<System.Guid, System.Func<CommonServices.TileCopyParameters, InterfaceServices.ITileLayer, InterfaceServices.ITileLayer>>();

        /// <summary>
        /// Keyed by the source layer's plugin Guid; each callback pushes the source's parameters
        /// onto the given list of layers.
        /// </summary>
        private Dictionary<System.Guid, System.Action<InterfaceServices.ITileLayer, List<InterfaceServices.ITileLayer>>> tilesetCopyParametersActions = 
            new Dictionary<System.Guid, System.Action<InterfaceServices.ITileLayer, List<InterfaceServices.ITileLayer>>>();

        public InterfaceServices.ITileLayer CreateTileLayer(CommonServices.TileCreationParameters parameters)
        {
            CommonServices.TileCreationEventArgs e = new CommonServices.TileCreationEventArgs(parameters.Name, parameters.TileLayerManager);
            OnShowNewTileSetPrompt(e); //Get info needed to create TileSet
            // When the prompt leaves Ok false, null is returned, no layer is created and the
            // parameters are left untouched.
            if (!e.Ok)
            {
                return null;
            }
            else 
            {
                // These writes change the caller's own parameters object, which is then handed to
                // the creation callback.
                parameters.TileLayerManager = e.TileLayerManager; // Capture Tile Layer manager selected by user
                parameters.Name = e.TileLayerName; // Capture TileLayer name we got from user
                parameters.TileSetTemplate = e.TileSetTemplate; // Capture TileSetTemplate edit info.

                // The lookup uses the manager picked in the prompt, so the manager passed in is
                // used only to build the prompt's event args.
                if (!tilesetCreationActions.ContainsKey(parameters.TileLayerManager.PluginGuid))
                {
                    throw new System.Exception("Missing tile set creation action");
                }

                return tilesetCreationActions[parameters.TileLayerManager.PluginGuid](parameters);
            }
        }

        public InterfaceServices.ITileLayer CreateCopyOfTileLayer(
            CommonServices.TileCopyParameters parameters,
            InterfaceServices.ITileLayer layerToCopy)
        {
            if (!tilesetCopyActions.ContainsKey(layerToCopy.PluginGuid))
            {
                throw new System.Exception("Missing tile set creation action");
            }

            return tilesetCopyActions[layerToCopy.PluginGuid](parameters, layerToCopy);
        }

        public void CopyParameters(InterfaceServices.ITileLayer sourceLayer, 
                                    List<InterfaceServices.ITileLayer> layersToApplyParameters)
        {
            if (!tilesetCopyParametersActions.ContainsKey(sourceLayer.PluginGuid))
            {
                throw new System.Exception("Missing tile set parameter copy action");
            }

            tilesetCopyParametersActions[sourceLayer.PluginGuid](sourceLayer, layersToApplyParameters);
        }


        public void RegisterTileCreateHandler(
            System.Guid microscopePluginGuid,
            System.Func<CommonServices.TileCreationParameters, InterfaceServices.ITileLayer> createTileLayerCall)
        {
            // Indexer assignment replaces any callback already registered for the same Guid
            // instead of throwing.
            tilesetCreationActions[microscopePluginGuid] = createTileLayerCall;
        }

        public void RegisterTileCopyHandler(
            System.Guid microscopePluginGuid,
            System.Func<CommonServices.TileCopyParameters, InterfaceServices.ITileLayer, InterfaceServices.ITileLayer> copyTileLayerCall)
        {
            tilesetCopyActions[microscopePluginGuid] = copyTileLayerCall;
        }

        public void RegisterCopyParametersHandler(
            System.Guid pluginGuid, 
            System.Action<InterfaceServices.ITileLayer, List<InterfaceServices.ITileLayer>> copyParametersCall)
        {
            tilesetCopyParametersActions[pluginGuid] = copyParametersCall;
        }

        
        /// <summary>
        /// Because this is a settable property rather than an event, a plain assignment replaces
        /// every earlier handler, and any holder of the service can read or clear it.
        /// </summary>
        public System.EventHandler<CommonServices.TileCreationEventArgs> ShowNewTileSetPrompt { get; set; }

        private void OnShowNewTileSetPrompt(CommonServices.TileCreationEventArgs eventArgs)
        {
            var handler = ShowNewTileSetPrompt;
            if (handler != null)
            {
                handler(this, eventArgs);
            }
        }
    }
}
