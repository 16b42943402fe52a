/*
 * Tests the viewer-side services by painting into an offscreen bitmap and checking the bounds of
 * what was drawn. Viewer objects are positioned in millimetres, mapped through a transform that
 * scales by 10 with no offset. Objects tied to a layer are shifted by that layer's stage position
 * and paint only while the layer is in the current project. The viewer service forwards calls to a
 * Viewer and relays its area selections. The dispatcher service runs calls immediately on the
 * calling thread.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using ILayer = Rendario.Applications.Perseus.Plugin.Interfaces.ILayer;
using Rendario.Applications.SAL.SharedDataTypes;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class ViewerTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly ViewerObjectsService objects;
        /// <summary>
        /// Scale 10 with no offset, so 1 mm maps to 10 pixels; the worked numbers below rely on
        /// this.
        /// </summary>
        private readonly ViewportTransform transform = new ViewportTransform(10, 0, 0);
        /// <summary>
        /// Counts SomethingChanged notifications raised by the objects service.
        /// </summary>
        private int somethingChanged;

        public ViewerTests()
        {
            objects = new ViewerObjectsService(host.Application);
            host.Wire(objects);
            objects.SomethingChanged += (s, e) => somethingChanged++;
        }

        public void Dispose()
        {
            host.Dispose();
        }

        /// <summary>
        /// The bounds of what paint drew, or Rectangle.Empty for nothing.
        /// </summary>
        private static Rectangle Painted(Action<Graphics> paint)
        {
            using (var bitmap = new Bitmap(200, 200))
            {
                using (Graphics gfx = Graphics.FromImage(bitmap))
                {
                    paint(gfx);
                }
                // These start values let right < 0 mean that no pixel had alpha. FromLTRB then
                // uses the last painted pixel as the edge, so a shape covering pixels 43 to 63
                // gives width 20.
                int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
                for (int x = 0; x < bitmap.Width; x++)
                {
                    for (int y = 0; y < bitmap.Height; y++)
                    {
                        if (bitmap.GetPixel(x, y).A > 0)
                        {
                            left = Math.Min(left, x);
                            top = Math.Min(top, y);
                            right = Math.Max(right, x);
                            bottom = Math.Max(bottom, y);
                        }
                    }
                }
                return right < 0 ? Rectangle.Empty : Rectangle.FromLTRB(left, top, right, bottom);
            }
        }

        private static Position At(double x, double y)
        {
            return new Position(Length.FromMillimeters(x), Length.FromMillimeters(y));
        }

        [Fact]
        public void AVisibleEllipseIsPaintedCentredOnItsPointAndMoved()
        {
            var ellipse = (EllipseViewerObject)objects.CreateEllipse(null);
            ellipse.Position = At(5, 6);
            ellipse.ScreenWidth = 20;
            ellipse.ScreenHeight = 10;
            ellipse.ScreenDisplacement = new Point(3, -2);

            // Objects start hidden, so setting position and size paints nothing yet.
            Assert.Equal(Rectangle.Empty, Painted(g => objects.PaintAll(g, transform)));

            ellipse.Visible = true;

            // Centre x = 5 mm × 10 + 3 = 53 and y = 6 mm × 10 − 2 = 58; half-sizes 10 and 5 give
            // 43..63 by 53..63.
            Assert.Equal(Rectangle.FromLTRB(43, 53, 63, 63), Painted(g => objects.PaintAll(g, transform)));
            // Only two notifications have arrived by now, so not every property set raises
            // SomethingChanged; destroying the ellipse adds one more.
            Assert.Equal(2, somethingChanged);

            objects.DestroyEllipse(ellipse);

            Assert.Equal(Rectangle.Empty, Painted(g => objects.PaintAll(g, transform)));
            Assert.Equal(3, somethingChanged);
        }

        [Fact]
        public void ALabelIsCentredHorizontallyBelowItsPoint()
        {
            var label = (LabelViewerObject)objects.CreateLabel(null);
            label.Position = At(10, 5);
            label.Text = "Tile 1";
            label.Visible = true;

            Rectangle painted = Painted(g => objects.PaintFree(g, transform, Guid.Empty));

            // The point maps to (100, 50): the text's middle must lie within 4 pixels of x = 100,
            // and its top between 50 and 60, just below the point.
            Assert.InRange((painted.Left + painted.Right) / 2.0, 96, 104);
            Assert.InRange(painted.Top, 50, 60);
            // KeepAlive keeps the label reachable until after the paint and the asserts.
            GC.KeepAlive(label);
        }

        [Fact]
        public void LayerObjectsPaintOnlyWhileTheirLayerIsInTheCurrentProject()
        {
            var image = new ImagePyramidLayer("Image", false, "image.png") { StagePosition = new StagePosition(2, 3) };
            ILayer layer = Adapters.CreateAdapter((Project.ILayer)image);
            var ellipse = (EllipseViewerObject)objects.CreateEllipse(layer);
            ellipse.Position = At(1, 1);
            ellipse.ScreenWidth = 10;
            ellipse.ScreenHeight = 10;
            ellipse.Visible = true;
            var free = (EllipseViewerObject)objects.CreateEllipse(null);
            free.Position = At(15, 15);
            free.ScreenWidth = 10;
            free.ScreenHeight = 10;
            free.Visible = true;
            // The layer's stage position (2, 3) adds to the ellipse's (1, 1), so the centre is
            // (30, 40) and a 10-pixel circle spans 25..35 by 35..45.
            Rectangle onLayer = Rectangle.FromLTRB(25, 35, 35, 45);

            host.Open();
            // The project opened by the host does not contain the image layer, so its objects
            // paint nothing.
            Assert.Equal(Rectangle.Empty, Painted(g => objects.PaintForLayer(g, transform, layer.Guid)));

            PerseusProject other = TestHost.NewProject(Path.Combine(host.Folder, "Other"));
            other.LayerGroups[0].Layers.Add(image);
            host.Application.ProjectManager.CurrentProject = other;

            // Once a project holding the layer becomes current, the same object paints.
            Assert.Equal(onLayer, Painted(g => objects.PaintForLayer(g, transform, layer.Guid)));
            Assert.Equal(Rectangle.FromLTRB(145, 145, 155, 155), Painted(g => objects.PaintFree(g, transform, Guid.Empty)));
            // PaintAll draws both layer and free objects, so the bounds run from the layer
            // ellipse's top-left to the free ellipse's bottom-right.
            Assert.Equal(Rectangle.FromLTRB(25, 35, 155, 155), Painted(g => objects.PaintAll(g, transform)));
            GC.KeepAlive(ellipse);
            GC.KeepAlive(free);
        }

        [Fact]
        public void ViewerCallsReachTheViewer()
        {
            var service = new ViewerService(host.Application);
            var viewer = new Viewer();
            bool? initialized = null;
            object selectionSender = null;
            int selections = 0;
            service.ViewerIsInitializedChanged += (s, e) => initialized = e.Data;
            var field = new FovRectangle(0, 0, 10, 10);
            var state = new FovState();

            service.SetViewer(viewer);
            service.AreaSelectionMade = (s, e) => { selectionSender = s; selections++; };
            // Setting the same viewer again must not subscribe twice; the single selection counted
            // below depends on it.
            service.SetViewer(viewer);
            service.CenterAndZoomOn(field);
            service.CenterOn(new FovRectangle(10, 10, 2, 2));
            service.RotateViewer(30);
            service.RotateViewerAt(15, new System.Windows.Point(1, 1));
            service.SetFovState(state);
            service.SetFovLabel("Scan", Color.Red, null);
            viewer.MakeAreaSelection();

            Assert.True(initialized);
            Assert.True(service.ViewerIsInitialized);
            // CenterOn keeps the 10 × 10 size from CenterAndZoomOn and centres it on (11, 11), so
            // the field starts at 11 − 5 = 6.
            Assert.Equal(new FovRectangle(6, 6, 10, 10), service.CurrentFiledOfView);
            Assert.Equal(service.CurrentFiledOfView, service.ActualFieldOfView);
            // The field covers 6..16. A 2 × 2 box at 7 lies inside it. A box covering 0..8
            // overlaps only in 6..8. A box covering 0..5 does not touch it.
            Assert.True(service.ContainsFully(new FovRectangle(7, 7, 2, 2)));
            Assert.False(service.ContainsFully(new FovRectangle(0, 0, 8, 8)));
            Assert.True(service.ContainsPartly(new FovRectangle(0, 0, 8, 8)));
            Assert.False(service.ContainsPartly(new FovRectangle(0, 0, 5, 5)));
            // The viewer ends at 30 + 15 = 45 degrees.
            Assert.Equal(45, viewer.Rotation);
            Assert.Same(state, service.GetFovState());
            Assert.Equal(new object[] { "Scan", Color.Red, null }, new object[] { viewer.Label, viewer.LabelColor, viewer.LabelBackgroundColor });
            // The service, not the viewer, is the sender passed on to AreaSelectionMade.
            Assert.Same(service, selectionSender);
            Assert.Equal(1, selections);

            service.ClearFovLabel();
            Assert.Null(viewer.Label);

            // Clearing the viewer reports it as uninitialized and detaches it, so its later
            // selection is not counted.
            service.SetViewer(null);
            viewer.MakeAreaSelection();

            Assert.False(initialized);
            Assert.Equal(1, selections);
        }

        [Fact]
        public void DispatcherServiceRunsAtOnceOnItsOwnThread()
        {
            var service = new DispatcherService();
            int thread = Thread.CurrentThread.ManagedThreadId;
            var calls = new System.Collections.Generic.List<string>();
            Action<string> call = text => { Assert.Equal(thread, Thread.CurrentThread.ManagedThreadId); calls.Add(text); };

            // With no Dispatcher set, both calls run inline on the test thread.
            service.Invoke(call, "invoked");
            service.BeginInvoke(call, "begun");
            service.Dispatcher = Dispatcher.CurrentDispatcher;
            service.Invoke(call, "invoked here");
            service.BeginInvoke(call, "begun here");

            // With the current thread's dispatcher set, BeginInvoke still runs before returning,
            // since no dispatcher frame is pumped yet the call is already recorded in order.
            Assert.Equal(new[] { "invoked", "begun", "invoked here", "begun here" }, calls);
        }
    }
}
