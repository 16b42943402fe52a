/*
 * Maps project objects (projects, layers, groups, tiles and templates) to plug-in interface
 * adapters and back again. In the forward direction, a single static ConditionalWeakTable keyed by
 * the project object stores each adapter. The typed layer overloads all route through the
 * Project.ILayer overload, which picks the adapter class from the object's runtime type. In the
 * reverse direction, the code reads the object stored inside the adapter and never consults the
 * table. Initialize hooks the project watcher so that removals mark layer adapters as destroyed.
 * TileAdapter takes its own destroyed state from its layer's adapter.
 */
using System;
using System.Runtime.CompilerServices;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using ILayer = Rendario.Applications.Perseus.Plugin.Interfaces.ILayer;
using ILayerGroup = Rendario.Applications.Perseus.Plugin.Interfaces.ILayerGroup;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Wraps the project's objects in the plug-in interfaces and unwraps them again. Each project
    /// object has one adapter for as long as it lives, so adapters can be compared by reference.
    /// Null gives null both ways.
    /// </summary>
    public class Adapters
    {
        /// <summary>
        /// The table is static, so every Adapters instance and all the static CreateAdapter methods
        /// share it. It holds its keys weakly and keeps an adapter alive only while that adapter's
        /// project object lives.
        /// </summary>
        private static readonly ConditionalWeakTable<object, object> adapters = new ConditionalWeakTable<object, object>();

        private readonly IPerseusApplication application;

        public Adapters(IPerseusApplication application)
        {
            this.application = application;
        }

        /// <summary>
        /// Marks the adapters of layers that leave the project, and of their tiles, as destroyed.
        /// </summary>
        public void Initialize()
        {
            // Both a single layer removal and a whole group removal go to Destroy. Removals that
            // happen before Initialize is called mark nothing.
            application.ProjectWatcher.LayerRemoved += (sender, e) => Destroy(e.Layer);
            application.ProjectWatcher.GroupRemoved += (sender, e) => Destroy(e.LayerGroup);
        }

        /// <summary>
        /// Only an adapter that already exists is marked, because TryGetValue, unlike GetValue,
        /// creates none. Groups are walked recursively, so the adapters of nested layers are marked
        /// even when the group itself never had one.
        /// </summary>
        private static void Destroy(Project.ILayer layer)
        {
            object adapter;
            if (layer != null && adapters.TryGetValue(layer, out adapter))
            {
                ((LayerAdapter)adapter).IsDestroyed = true;
            }
            LayerGroup group = layer as LayerGroup;
            if (group != null)
            {
                foreach (Project.ILayer child in group.Layers)
                {
                    Destroy(child);
                }
            }
        }

        private static T Get<T>(object item, Func<object, object> create) where T : class
        {
            // GetValue calls create only on the first request for an item; every later request,
            // through any overload, returns the stored adapter.
            return item == null ? null : (T)adapters.GetValue(item, i => create(i));
        }

        public static IProject CreateAdapter(PerseusProject project)
        {
            // ProjectAdapter keeps no reference to its project, so no overload turns a project
            // adapter back into a project.
            return Get<IProject>(project, p => new ProjectAdapter());
        }

        public static ILayer CreateAdapter(Project.ILayer layer)
        {
            // The checks run in order: TileLayer, then LayerGroup, then AnnotationLayer, and
            // otherwise a plain LayerAdapter. Since the adapter is cached, its class is fixed by
            // the layer's runtime type at the first request.
            return Get<ILayer>(layer, l =>
                l is TileLayer ? new TileLayerAdapter((TileLayer)l)
                : l is LayerGroup ? new LayerGroupAdapter((LayerGroup)l)
                : l is AnnotationLayer ? new AnnotationLayerAdapter((AnnotationLayer)l)
                : new LayerAdapter((Project.ILayer)l));
        }

        /// <summary>
        /// The group overloads go through the layer overload, so a group reached as a layer and the
        /// same group reached as a group share one adapter.
        /// </summary>
        public static ILayerGroup CreateAdapter(Project.ILayerGroup group)
        {
            return (ILayerGroup)CreateAdapter((Project.ILayer)group);
        }

        public static ILayerGroup CreateAdapter(LayerGroup group)
        {
            return (ILayerGroup)CreateAdapter((Project.ILayer)group);
        }

        public static ITileLayer CreateAdapter(TileLayer layer)
        {
            return (ITileLayer)CreateAdapter((Project.ILayer)layer);
        }

        public static IAnnotationLayer CreateAdapter(AnnotationLayer layer)
        {
            return (IAnnotationLayer)CreateAdapter((Project.ILayer)layer);
        }

        public static ITile CreateAdapter(TileData tile)
        {
            return Get<ITile>(tile, t => new TileAdapter((TileData)t));
        }

        public static ITileSetTemplate CreateAdapter(TileSetTemplate template)
        {
            return Get<ITileSetTemplate>(template, t => new TemplateAdapter((TileSetTemplate)t));
        }

        /// <summary>
        /// The reverse overloads cast the argument to the adapter classes defined here. An ILayer
        /// or ITile implemented anywhere else fails that cast.
        /// </summary>
        public static Project.ILayer CreateAdapter(ILayer layer)
        {
            return layer == null ? null : ((LayerAdapter)layer).Layer;
        }

        public static TileData CreateAdapter(ITile tile)
        {
            return tile == null ? null : ((TileAdapter)tile).TileData;
        }

        /// <summary>
        /// The layer is unwrapped and then cast; an adapter that does not wrap a TileLayer makes
        /// the cast throw.
        /// </summary>
        public static TileLayer GetTileLayerForAdapter(ITileLayer tileLayer)
        {
            return (TileLayer)CreateAdapter((ILayer)tileLayer);
        }

        public static LayerGroup GetLayerForAdapter(ILayerGroup layerGroup)
        {
            return (LayerGroup)CreateAdapter((ILayer)layerGroup);
        }

        public static TileSetTemplate GetTemplateForAdapter(ITileSetTemplate template)
        {
            return template == null ? null : ((TemplateAdapter)template).Template;
        }

        private class ProjectAdapter : IProject
        {
        }

        private class TemplateAdapter : ITileSetTemplate
        {
            public TemplateAdapter(TileSetTemplate template)
            {
                Template = template;
            }

            public TileSetTemplate Template { get; private set; }
        }

        private class LayerGroupAdapter : LayerAdapter, ILayerGroup
        {
            public LayerGroupAdapter(LayerGroup group)
                : base(group)
            {
            }
        }

        private class AnnotationLayerAdapter : LayerAdapter, IAnnotationLayer
        {
            public AnnotationLayerAdapter(AnnotationLayer layer)
                : base(layer)
            {
            }
        }

        /// <summary>
        /// Also the layer's plug-in info: its metadata folder inside the project.
        /// </summary>
        private class TileLayerAdapter : LayerAdapter, ITileLayer, ILayerPluginInfo
        {
            public TileLayerAdapter(TileLayer layer)
                : base(layer)
            {
            }

            /// <summary>
            /// Layer always holds the TileLayer passed to the constructor, so this cast holds.
            /// </summary>
            private TileLayer TileLayer
            {
                get { return (TileLayer)Layer; }
            }

            /// <summary>
            /// Each property reads the wrapped layer at the time of the call, so changes to the
            /// layer show through the adapter at once.
            /// </summary>
            public uint Columns
            {
                get { return TileLayer.Columns; }
            }

            public Guid PluginGuid
            {
                get { return TileLayer.PluginGuid; }
            }

            public string MetaDataLocation
            {
                get { return TileLayer.MetaDataLocation; }
            }
        }
    }

    /// <summary>
    /// The base of every layer adapter.
    /// </summary>
    public class LayerAdapter : ILayer
    {
        public LayerAdapter(Project.ILayer layer)
        {
            Layer = layer;
        }

        /// <summary>
        /// Returned by the reverse CreateAdapter(ILayer) overload; the setter is private, so the
        /// adapter stays bound to this layer.
        /// </summary>
        public Project.ILayer Layer { get; private set; }

        public Guid Guid
        {
            get { return Layer.Guid; }
        }

        /// <summary>
        /// True once the layer has left the project.
        /// </summary>
        public bool IsDestroyed { get; internal set; }
    }

    /// <summary>
    /// Wraps one TileData; CreateAdapter(ITile) returns it.
    /// </summary>
    public class TileAdapter : ITile
    {
        public TileAdapter(TileData tileData)
        {
            TileData = tileData;
        }

        public TileData TileData { get; private set; }

        /// <summary>
        /// True once the tile has left its layer's grid, or its layer has left the project.
        /// </summary>
        public bool IsDestroyed
        {
            // A tile whose TileLayer is null counts as destroyed. Otherwise the layer's adapter is
            // asked, and it is created if missing. A freshly created adapter reads as not
            // destroyed, even for a layer that was removed earlier.
            get { return TileData.TileLayer == null || Adapters.CreateAdapter((Project.ILayer)TileData.TileLayer).IsDestroyed; }
        }
    }
}
