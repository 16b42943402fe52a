using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;

using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Contains information about a viewer object created by a plugin.
	/// </summary>
	/// <remarks>
	/// Viewer objects are positioned at a location within the stage, which may or may not be within
	/// a layer. If the object has been assigned to a specified layer, then its <see cref="ProjectParentLayer"/>
	/// property will be set. Whenever this object is drawn, it will converted its stage position to
	/// its layer position before passing it to the <see cref="IViewportTransform"/> object so that
	/// it doesn't matter whether or not the user has moved the layer within the stage.
	/// </remarks>
	internal abstract class ViewerObject : IViewerObject
	{
		/// <summary>
		/// Gets the layer to which this object has been assigned, or <c>null</c> if it has
		/// been assigned to no layer.
		/// </summary>
		/// <remarks>
		/// This value may be <c>null</c>, even if <see cref="PluginParentLayer" /> references
		/// a layer.  In that case, the value hasn't been determined yet.
		/// </remarks>
		public Project.IVisibleLayer ProjectParentLayer { get; set; }

		/// <summary>
		/// Gets or sets the position of this object.
		/// </summary>
		/// <value>The position.</value>
		public Position Position
		{
			get
			{
				return this.position;
			}

			set
			{
				// Position changes raise VisualChanged only while visible, since a hidden object's
				// position has no effect on the screen.
				if (this.position != value)
				{
					this.position = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}

		/// <summary>
		/// Gets or sets the offset of this object, in screen points.
		/// </summary>
		/// <value>The scroll value.</value>
		public Point ScreenDisplacement
		{
			get
			{
				return this.screenDisplacement;
			}

			set
			{
				if (this.screenDisplacement != value)
				{
					this.screenDisplacement = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}

		/// <summary>
		/// Paints this object on the specified graphics object.
		/// </summary>
		/// <param name="gfx">The graphics object.</param>
		/// <param name="viewportTransform">The viewport transform.</param>
		public abstract void Paint(Graphics gfx, IViewportTransform viewportTransform);

		/// <summary>
		/// Initializes a new instance of the <see cref="ViewerObject"/> class.
		/// </summary>
		/// <param name="parentLayer">
		/// The plugin interfaces layer to which this object is assigned, or
		/// <c>null</c> if this object is unassigned.
		/// </param>
		public ViewerObject(
			ILayer parentLayer)
		{
			// The plugin layer is fixed at construction; only the project layer is matched up
			// later by the service.
			this.PluginParentLayer = parentLayer;

			this.Position = new Position();
			// Objects start hidden, so a plugin can set position and style without each step
			// causing a repaint; making the object visible raises one VisualChanged.
			this.Visible = false;
		}

		/// <summary>
		/// Gets the layer to which this object has been assigned, or <c>null</c> if it has
		/// been assigned to no layer.
		/// </summary>
		/// <remarks>
		/// This value may be non-<c>null</c>, but the <see cref="ProjectParentLayer"/> property may
		/// still be <c>null</c>.  In that case, the project layer just hasn't been matched up yet.
		/// </remarks>
		public ILayer PluginParentLayer { get; private set; }

		/// <summary>
		/// Gets or sets whether this object is visible to the user.
		/// </summary>
		/// <value><c>true</c> if the object is visible; otherwise, <c>false</c>.</value>
		public bool Visible
		{
			get
			{
				return this.visible;
			}

			set
			{
				if (this.visible != value)
				{
					this.visible = value;
					// Unlike the other setters, this one fires whether the object becomes visible
					// or hidden, because both change what is on the screen.
					this.OnVisualChanged();
				}
			}
		}

		/// <summary>
		/// Gets or sets whether this object stays the same relative to its parent layer, or stays
		/// the same place on the screen.
		/// </summary>
		/// <value>The stick with parent value.</value>
		public bool StickWithParent
		{
			get
			{
				return this.stickWithParent;
			}
			set
			{
				if (this.stickWithParent != value)
				{
					this.stickWithParent = value;
					this.OnVisualChanged();
				}
			}
		}
		/// <summary>
		/// The default is to follow the parent layer, so moving the layer on the stage also moves
		/// the object.
		/// </summary>
		private bool stickWithParent = true;

		#region VisualChanged

		/// <summary>
		/// Informs users of this object if it was changed visually.
		/// </summary>
		public event EventHandler VisualChanged;

		/// <summary>
		/// Called when [visual changed].
		/// </summary>
		protected void OnVisualChanged()
		{
			var handler = this.VisualChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		#endregion VisualChanged

		#region Member variables

		private Position position;
		private Point screenDisplacement;
		private bool visible;

		#endregion Member variables
	}
}
