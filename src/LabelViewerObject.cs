using System.Drawing;

using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Views.Interfaces;
using Types = Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Viewer object for drawing a 1-line label.
	/// </summary>
	internal class LabelViewerObject : ViewerObject, ILabelViewerObject
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LabelViewerObject"/> type.
		/// </summary>
		/// <param name="parentLayer">The parent layer.</param>
		public LabelViewerObject(
			ILayer parentLayer)
		: base(parentLayer)
		{
			this.Font = SystemFonts.DefaultFont;
			this.Brush = Brushes.White;
			// Text starts empty, so a visible label draws nothing until Text is set.
			this.Text = string.Empty;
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
				Types.PointLength sLayer = new Types.PointLength(
					this.Position.X.GetValueOrDefault().ToRendarioType(),
					this.Position.Y.GetValueOrDefault().ToRendarioType());
				System.Windows.Point pLayer;
				if (this.StickWithParent)
					pLayer = viewportTransform.LayerToView(this.ProjectParentLayer, sLayer);
				else
				{
					Point spot = viewportTransform.StageToView(sLayer);
					pLayer = new System.Windows.Point(spot.X, spot.Y);
				}

				// The text is measured so it can be centred horizontally on the point; vertically,
				// its top edge sits at the point.
				SizeF size = gfx.MeasureString(this.Text, this.Font);
				// For example, text 40 wide at view X 100 is drawn from X 80.
				gfx.DrawString(
					this.Text,
					this.Font,
					this.Brush,
					(float)(pLayer.X - (size.Width / 2.0f) + this.ScreenDisplacement.X),
					(float)(pLayer.Y + this.ScreenDisplacement.Y));
			}
			else if (this.PluginParentLayer == null)   // It doesn't belong to a layer; just paint by stage coordinates
			{
				Types.PointLength s = new Types.PointLength(this.Position.X.GetValueOrDefault().ToRendarioType(), this.Position.Y.GetValueOrDefault().ToRendarioType());
				Point pScreen = viewportTransform.StageToView(s);
				SizeF size = gfx.MeasureString(this.Text, this.Font);
				gfx.DrawString(
					this.Text,
					this.Font,
					this.Brush,
					pScreen.X - (size.Width / 2.0f) + this.ScreenDisplacement.X,
					pScreen.Y + this.ScreenDisplacement.Y);
			}
		}

		/// <summary>
		/// Gets or sets the font of this object.
		/// </summary>
		/// <value>The font.</value>
		public Font Font
		{
			get
			{
				return this.font;
			}
			set
			{
				if (this.font != value)
				{
					this.font = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}
		private Font font;

		/// <summary>
		/// Gets or sets the brush of this object.
		/// </summary>
		/// <value>The brush.</value>
		public Brush Brush
		{
			get
			{
				return this.brush;
			}
			set
			{
				if (this.brush != value)
				{
					this.brush = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}
		private Brush brush;

		/// <summary>
		/// Gets or sets the text of this object.
		/// </summary>
		/// <value>The text.</value>
		public string Text
		{
			get
			{
				return this.text;
			}
			set
			{
				if (this.text != value)
				{
					this.text = value;
					if (this.Visible)
						this.OnVisualChanged();
				}
			}
		}
		private string text;
	}
}
