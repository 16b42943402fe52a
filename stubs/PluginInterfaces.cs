// Stand-in for the plug-in contract assembly, part 1 (namespace
// Rendario.Applications.Perseus.Plugin.Interfaces): the plug-in facing model interfaces, the
// interfaces that plug-ins implement and hand in, and the not-found exceptions. Each interface
// declares only the members that the services or the stand-ins call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    public interface IPluginDescriptor
    {
        Guid PluginGuid { get; }
    }

    public interface ILayer
    {
        Guid Guid { get; }

        bool IsDestroyed { get; }
    }

    public interface ILayerGroup : ILayer
    {
    }

    public interface ITileLayer : ILayer
    {
        uint Columns { get; }

        Guid PluginGuid { get; }
    }

    public interface IAnnotationLayer : ILayer
    {
    }

    public interface ITile
    {
        bool IsDestroyed { get; }
    }

    public interface IProject
    {
    }

    public interface ITileSetTemplate
    {
    }

    public interface ILayerPluginInfo
    {
        string MetaDataLocation { get; }
    }

    public interface ITileLayerManager : IPluginDescriptor
    {
        void EstimateDataSize(ITileLayer layer, ref long acquired, ref long whole);
    }

    public interface IAnnotationManager
    {
    }

    public interface IHolderInfo
    {
        string Name { get; }

        Guid HolderGuid { get; }
    }

    public interface IHolderDefinition
    {
    }

    public interface IHolderProvider : IPluginDescriptor
    {
        IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, string storagePath);

        IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, Stream stream);

        void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition definition, string storagePath);

        void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition definition, Stream stream);

        IEnumerable<string> GetHolderDefinitionFiles();
    }

    public interface IHolderAcquisition : IPluginDescriptor
    {
    }

    public interface IControl
    {
        Control Control { get; }
    }

    public interface IMicroscopeControl
    {
    }

    public interface ITileLayerEditControl
    {
        bool CanServe(ITileLayer layer);
    }

    public interface IMenuItem
    {
        Control MenuControl { get; }
    }

    public class LayerNotFoundException : Exception
    {
        public LayerNotFoundException(Guid layerGuid)
            : base(string.Format("Layer {0} not found.", layerGuid))
        {
        }
    }

    public class TileNotFoundException : Exception
    {
        public TileNotFoundException(Guid layerGuid, int row, int column)
            : base(string.Format("Tile [{0},{1}] of layer {2} not found.", row, column, layerGuid))
        {
        }
    }
}
