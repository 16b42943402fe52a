// Stand-in for the application's views assembly (namespace Rendario.Applications.Perseus.Views.Interfaces):
// the viewer and its viewport transform, as the services call them. Host/Viewer.cs holds the
// stand-in viewer.
using System;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Views.Interfaces
{
    public interface IViewer
    {
        FovRectangle ActualFieldOfView { get; }

        FovRectangle CurrentFieldOfView { get; set; }

        ViewerDragData SelectedDragArea { get; }

        void CenterAndZoomOn(FovRectangle fovRect);

        void CenterOn(FovRectangle fovRect, bool animate);

        bool ContainsFully(FovRectangle fovRect);

        bool ContainsPartly(FovRectangle fovRect);

        void RotateViewer(float angle);

        void RotateViewerAt(double angle, System.Windows.Point location);

        FovState GetFovState();

        void SetFovState(FovState state);

        void SetFovLabel(string label, Color? labelColor, Color? backgroundColor);

        void ClearFovLabel();

        event EventHandler AreaSelectionMade;
    }

    public interface IViewportTransform
    {
        Point StageToView(PointLength stagePoint);

        System.Windows.Point LayerToView(IVisibleLayer layer, PointLength layerPoint);
    }
}
