// Stand-in for the application's viewer (a renderer, not rebuilt): it keeps the field of view,
// rotation, state and label it is given, and answers containment by rectangle geometry. The
// viewport transform maps stage millimetres to view pixels by a scale and an offset.
using System;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Host
{
    public class Viewer : IViewer
    {
        private FovState fovState;

        public FovRectangle CurrentFieldOfView { get; set; }

        public FovRectangle ActualFieldOfView
        {
            get { return CurrentFieldOfView; }
        }

        public ViewerDragData SelectedDragArea { get; set; }

        /// <summary>
        /// In degrees.
        /// </summary>
        public double Rotation { get; private set; }

        public string Label { get; private set; }

        public Color? LabelColor { get; private set; }

        public Color? LabelBackgroundColor { get; private set; }

        public void CenterAndZoomOn(FovRectangle fovRect)
        {
            CurrentFieldOfView = fovRect;
        }

        /// <summary>
        /// Keeps the size of the field of view.
        /// </summary>
        public void CenterOn(FovRectangle fovRect, bool animate)
        {
            FovRectangle current = CurrentFieldOfView;
            CurrentFieldOfView = new FovRectangle(
                fovRect.Left + (fovRect.Width - current.Width) / 2,
                fovRect.Top + (fovRect.Height - current.Height) / 2,
                current.Width,
                current.Height);
        }

        public bool ContainsFully(FovRectangle fovRect)
        {
            FovRectangle view = CurrentFieldOfView;
            return fovRect.Left >= view.Left && fovRect.Top >= view.Top
                && fovRect.Left + fovRect.Width <= view.Left + view.Width
                && fovRect.Top + fovRect.Height <= view.Top + view.Height;
        }

        public bool ContainsPartly(FovRectangle fovRect)
        {
            FovRectangle view = CurrentFieldOfView;
            return fovRect.Left < view.Left + view.Width && view.Left < fovRect.Left + fovRect.Width
                && fovRect.Top < view.Top + view.Height && view.Top < fovRect.Top + fovRect.Height;
        }

        public void RotateViewer(float angle)
        {
            Rotation += angle;
        }

        public void RotateViewerAt(double angle, System.Windows.Point location)
        {
            Rotation += angle;
        }

        public FovState GetFovState()
        {
            return fovState;
        }

        public void SetFovState(FovState state)
        {
            fovState = state;
        }

        public void SetFovLabel(string label, Color? labelColor, Color? backgroundColor)
        {
            Label = label;
            LabelColor = labelColor;
            LabelBackgroundColor = backgroundColor;
        }

        public void ClearFovLabel()
        {
            SetFovLabel(null, null, null);
        }

        /// <summary>
        /// The user has dragged out an area.
        /// </summary>
        public void MakeAreaSelection()
        {
            var handler = AreaSelectionMade;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler AreaSelectionMade;
    }

    /// <summary>
    /// View pixel = (stage millimetres - offset) * scale; a layer point is relative to the layer's
    /// stage position.
    /// </summary>
    public class ViewportTransform : IViewportTransform
    {
        private readonly double scale, offsetX, offsetY;

        public ViewportTransform(double scale, double offsetX, double offsetY)
        {
            this.scale = scale;
            this.offsetX = offsetX;
            this.offsetY = offsetY;
        }

        public Point StageToView(PointLength stagePoint)
        {
            return new Point((int)Math.Round((stagePoint.X - offsetX) * scale), (int)Math.Round((stagePoint.Y - offsetY) * scale));
        }

        public System.Windows.Point LayerToView(IVisibleLayer layer, PointLength layerPoint)
        {
            return new System.Windows.Point((layer.StagePosition.X + layerPoint.X - offsetX) * scale, (layer.StagePosition.Y + layerPoint.Y - offsetY) * scale);
        }
    }
}
