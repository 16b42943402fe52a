// Stand-in for the application's tile layer manager: makes tile layers and annotation layers in a
// group for the plug-in that will manage them, and keeps the tile set templates.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Types;
using PluginTileLayerManager = Rendario.Applications.Perseus.Plugin.Interfaces.ITileLayerManager;

namespace Rendario.Applications.Perseus.Host
{
    public class TileLayerManager : Interfaces.ITileLayerManager
    {
        private readonly List<TileSetTemplate> templates = new List<TileSetTemplate>();

        public TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength origin, double angle, uint rows, uint columns, double tileFieldWidth, TileSetTemplate template)
        {
            var layer = new TileLayer(manager.PluginGuid, columns, rows, tileFieldWidth) { DisplayName = name, Angle = angle };
            return Add(group, layer, origin, false);
        }

        /// <summary>
        /// Covers the size with tiles of the template's field width; without a template, one tile.
        /// </summary>
        public TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength origin, SizeLength size, TileSetTemplate template, double? angle, bool select)
        {
            double tileFieldWidth = template != null ? template.TileFieldWidth : Math.Max(size.Width, size.Height);
            var layer = new TileLayer(manager.PluginGuid, (uint)Math.Ceiling(size.Width / tileFieldWidth), (uint)Math.Ceiling(size.Height / tileFieldWidth), tileFieldWidth)
            {
                DisplayName = name,
                Angle = angle.GetValueOrDefault()
            };
            return Add(group, layer, origin, select);
        }

        public TileLayer CreateNewTileLayer(PluginTileLayerManager manager, LayerGroup group, string name, PointLength origin, TileSetTemplate template, double? angle, bool select)
        {
            var layer = new TileLayer(manager.PluginGuid, template.Columns, template.Rows, template.TileFieldWidth) { DisplayName = name, Angle = angle.GetValueOrDefault() };
            return Add(group, layer, origin, select);
        }

        public TileLayer CopyGrid(TileLayer source, LayerGroup group, string name, bool select)
        {
            var layer = new TileLayer(source.PluginGuid, source.Columns, source.Rows, source.TileFieldWidth)
            {
                DisplayName = name,
                Angle = source.Angle,
                Origin = source.Origin,
                ScanResolution = source.ScanResolution
            };
            return Add(group, layer, null, select);
        }

        private static TileLayer Add(LayerGroup group, TileLayer layer, PointLength origin, bool select)
        {
            if (origin != null)
                layer.Origin = new StagePosition(origin.X, origin.Y);
            group.Layers.Add(layer);
            layer.IsSelected = select;
            return layer;
        }

        public AnnotationLayer CreateNewAnnotationLayer(IAnnotationManager manager, LayerGroup group, string name, PointLength origin, SizeLength size, double angle)
        {
            var layer = new AnnotationLayer(origin, size, angle) { DisplayName = name };
            group.Layers.Add(layer);
            return layer;
        }

        #region Templates

        public IEnumerable<TileSetTemplate> Templates
        {
            get { return templates.ToList(); }
        }

        public void AddTemplate(TileSetTemplate template)
        {
            templates.Add(template);
            Raise(TemplateAdded, template);
        }

        public void RemoveTemplate(TileSetTemplate template)
        {
            if (templates.Remove(template))
                Raise(TemplateRemoved, template);
        }

        public TileSetTemplate CreateTemplateFromTileLayer(TileLayer layer)
        {
            return layer == null ? null : CreateTemplateFromTileLayer(layer.DisplayName, layer);
        }

        public TileSetTemplate CreateTemplateFromTileLayer(string name, TileLayer layer)
        {
            if (layer == null)
                return null;
            var template = new TileSetTemplate { Name = name };
            Copy(layer, template);
            return template;
        }

        public void CopyTileLayerToTemplate(TileLayer layer, TileSetTemplate template)
        {
            Copy(layer, template);
            var handler = TemplatesChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        private static void Copy(TileLayer layer, TileSetTemplate template)
        {
            template.PluginGuid = layer.PluginGuid;
            template.Rows = layer.Rows;
            template.Columns = layer.Columns;
            template.TileFieldWidth = layer.TileFieldWidth;
        }

        /// <summary>
        /// The templates made for the layer's plug-in.
        /// </summary>
        public IEnumerable<TileSetTemplate> GetTemplatesForLayer(TileLayer layer)
        {
            return templates.Where(t => t.PluginGuid == layer.PluginGuid).ToList();
        }

        private void Raise(EventHandler<EventArgs<TileSetTemplate>> handler, TileSetTemplate template)
        {
            if (handler != null)
                handler(this, new EventArgs<TileSetTemplate>(template));
            var changed = TemplatesChanged;
            if (changed != null)
                changed(this, EventArgs.Empty);
        }

        public event EventHandler TemplatesChanged;

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateAdded;

        public event EventHandler<EventArgs<TileSetTemplate>> TemplateRemoved;

        #endregion
    }
}
