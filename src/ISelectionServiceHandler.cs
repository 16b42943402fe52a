using Rendario.Applications.Perseus.Project;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// A class whose events can be subscribed to in order to ascertain whether the selection state has been updated.
	/// </summary>
	public interface ISelectionServiceHandler
	{
		/// <summary>
		/// One or more currently selected layer(s), or <c>null</c>.
		/// </summary>
		/// <value>The selected layers.</value>
		IList<ILayer> SelectedLayers { get; }
		/// <summary>
		/// Occurs when [selected layers changed].
		/// </summary>
		event System.EventHandler SelectedLayersChanged;

		/// <summary>
		/// The current selected layer, or <c>null</c>.
		/// </summary>
		/// <value>The current layer.</value>
		ILayer CurrentLayer { get; }
		/// <summary>
		/// Occurs when [current layer changed].
		/// </summary>
		event System.EventHandler CurrentLayerChanged;

		/// <summary>
		/// Selects the layer.
		/// </summary>
		/// <param name="layerToSelect">The layer.</param>
		void Select(ILayer layerToSelect);

		/// <summary>
		/// Selects the parent of the layer and selects it.
		/// </summary>
		/// <param name="layer">The layer whose parent is to be selected.</param>
		/// <returns>The newly selected layer, or <c>null</c>.</returns>
		ILayerGroup SelectParent(ILayer layer);

		/// <summary>
		/// Selects the tile.
		/// </summary>
		/// <param name="tileToSelect">The tile.</param>
		/// <param name="append">If <c>true</c> then append to existing selection.</param>
		void Select(TileData tileToSelect, bool append);

		/// <summary>
		/// Selects the tiles.
		/// </summary>
		/// <param name="tilesToSelect">The tiles.</param>
		/// <param name="append">If <c>true</c> then append to existing selection.</param>
		void Select(IEnumerable<TileData> tilesToSelect, bool append);

		/// <summary>
		/// One or more selected tile(s).
		/// </summary>
		/// <value>The list of selected tiles.</value>
		IList<TileData> SelectedTiles { get; }
		/// <summary>
		/// Occurs when [selected tiles changed].
		/// </summary>
		event System.EventHandler SelectedTilesChanged;

		/// <summary>
		/// The current selected tile(s).
		/// </summary>
		/// <value>The current selected tiles.</value>
		IList<TileData> CurrentTiles { get; }
		/// <summary>
		/// Occurs when [current tiles changed].
		/// </summary>
		event System.EventHandler CurrentTilesChanged;
	}
}
