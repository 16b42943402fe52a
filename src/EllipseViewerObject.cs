using System.Diagnostics.CodeAnalysis;
using System.Drawing;

using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Views.Interfaces;
using Types = Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Viewer object for drawing an ellipse.
	/// </summary>
	internal class EllipseViewerObject : ViewerObject, IEllipseViewerObject
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="EllipseViewerObject" /> type.
		/// </summary>
		/// <param name="parentLayer">The parent layer.</param>
		public EllipseViewerObject(
			ILayer parentLayer)
		: base(parentLayer)
		{
			// The defaults draw a zero-sized ellipse, so nothing appears until ScreenWidth and
			// ScreenHeight are set.
			this.Pen = Pens.White;
			this.ScreenWidth = 0.0f;
			this.ScreenHeight = 0.0f;
		}

		/// <summary>
		/// Paints this object on the specified graphics object.
		/// </summary>
		/// <param name="gfx">The graphics object.</param>
		/// <param name="viewportTransform">The viewport transform.</param>
		public override void Paint(Graphics gfx, IViewportTransform viewportTransform)
		{
			if (!this.Visible)
				return;

			if (this.ProjectParentLayer != null)    // Project's layer is set, we can paint by project layer
			{
				// A missing X or Y is treated as zero.
				Types.PointLength sLayer = new Types.PointLength(this.Position.X.GetValueOrDefault().ToRendarioType(), this.Position.Y.GetValueOrDefault().ToRendarioType());
				System.Windows.Point pLayer;
				// When sticking with the parent, Position is read as a layer coordinate; otherwise
				// the same numbers are used as stage coordinates.
				if (this.StickWithParent)
					pLayer = viewportTransform.LayerToView(this.ProjectParentLayer, sLayer);
				else
				{
					Point spot = viewportTransform.StageToView(sLayer);
					pLayer = new System.Windows.Point(spot.X, spot.Y);
				}

				// The rectangle is centred on the point: for example, a width of 20 at view X 100
				// starts at 90, then ScreenDisplacement is added.
				gfx.DrawEllipse(
					this.Pen,
					(float)(pLayer.X - (this.ScreenWidth / 2.0f) + this.ScreenDisplacement.X),
					(float)(pLayer.Y - (this.ScreenHeight / 2.0f) + this.ScreenDisplacement.Y),
					this.ScreenWidth,
					this.ScreenHeight);
			}
			else if (this.PluginParentLayer == null)   // It doesn't belong to a layer; just paint by stage coordinates
			{
				Types.PointLength s = new Types.PointLength(this.Position.X.GetValueOrDefault().ToRendarioType(), this.Position.Y.GetValueOrDefault().ToRendarioType());
				Point pScreen = viewportTransform.StageToView(s);
				gfx.DrawEllipse(
					this.Pen,
					pScreen.X - (this.ScreenWidth / 2.0f) + this.ScreenDisplacement.X,
					pScreen.Y - (this.ScreenHeight / 2.0f) + this.ScreenDisplacement.Y,
					this.ScreenWidth,
					this.ScreenHeight);
			}
		}

		/// <summary>
		/// Gets or sets the pen of this object.
		/// </summary>
		/// <value>The pen.</value>
		public Pen Pen
		{
			get
			{
				return this.pen;
			}
			set
			{
				if (this.pen != value)
				{
					this.pen = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}
		private Pen pen;

		/// <summary>
		/// Gets or sets the onscreen width of this ellipse, in screen points.
		/// </summary>
		/// <value>The width.</value>
		public float ScreenWidth
		{
			get
			{
				return this.screenWidth;
			}
			set
			{
				if (this.screenWidth != value)
				{
					this.screenWidth = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}
		private float screenWidth;

		/// <summary>
		/// Gets or sets the onscreen height of this ellipse, in screen points.
		/// </summary>
		/// <value>The height.</value>
		public float ScreenHeight
		{
			get
			{
				return this.screenHeight;
			}
			set
			{
				if (this.screenHeight != value)
				{
					this.screenHeight = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}
		private float screenHeight;
	}
}
