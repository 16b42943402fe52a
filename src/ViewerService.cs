using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Services available to plugins for interacting with Perseus.
	/// </summary>
	public class ViewerService : IViewerService
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ViewerService" /> type.
		/// </summary>
		/// <param name="application">The <see cref="IPerseusApplication"/> object for this plugin.</param>
		public ViewerService(IPerseusApplication application)
		{
			this.application = application;
		}

		/// <summary>
		/// Initializes this service.
		/// </summary>
		/// <remarks>
		/// This doesn't do anything yet.
		/// </remarks>
		public void Initialize()
		{
		}

		/// <summary>
		/// Takes a <see cref="IViewer"/> and uses it to provide viewer services.
		/// </summary>
		/// <param name="viewer">A viewer object.</param>
		public void SetViewer(IViewer viewer)
		{
			// The previous viewer stops forwarding, so each selection is forwarded once.
			if (this.Viewer != null)
				this.Viewer.AreaSelectionMade -= this.Viewer_AreaSelectionMade;

			// Setting Viewer raises ViewerIsInitializedChanged when the viewer actually changes.
			this.Viewer = viewer;

			if (this.Viewer != null)
				this.Viewer.AreaSelectionMade += this.Viewer_AreaSelectionMade;
		}

		private void Viewer_AreaSelectionMade(object sender, EventArgs args)
		{
			// Viewer events are re-raised with this service as the sender, so plugins see
			// the service instead of the viewer.
			if (this.AreaSelectionMade != null)
				this.AreaSelectionMade(this, EventArgs.Empty);
		}

		/// <summary>
		/// Gets the <see cref="FovRectangle"/> for the current view.
		/// </summary>
		/// <value>The field of view.</value>
		public FovRectangle ActualFieldOfView
		{
			// This and the other members that pass calls to the viewer assume SetViewer has
			// already been called; check ViewerIsInitialized first.
			get { return this.Viewer.ActualFieldOfView; }
		}

		/// <summary>
		/// Centers the viewer and zooms to a new field of view.
		/// </summary>
		/// <param name="fovRect">The field of view.</param>
		public void CenterAndZoomOn(FovRectangle fovRect)
		{
			this.Viewer.CenterAndZoomOn(fovRect);
		}

		/// <summary>
		/// Centers the viewer and zooms to a new field of view.
		/// </summary>
		/// <param name="fovRect">The field of view to center on.</param>
		/// <param name="animate"><c>true</c> to animate the center motion, or <c>false</c> otherwise.</param>
		public void CenterOn(FovRectangle fovRect, bool animate = false)
		{
			this.Viewer.CenterOn(fovRect, animate);
		}

		/// <summary>
		/// Determines whether the field of view of the viewer fully contains the specified rectangle.
		/// </summary>
		/// <param name="fovRect">The input field of view.</param>
		/// <returns>Returns a value indicating whether the field of view of the viewer fully contains the provided rectangle.</returns>
		public bool ContainsFully(FovRectangle fovRect)
		{
			return this.Viewer.ContainsFully(fovRect);
		}

		/// <summary>
		/// Determines whether the field of view of the viewer partly or fully contains the specified rectangle.
		/// </summary>
		/// <param name="fovRect">The input field of view.</param>
		/// <returns>Returns a value indicating whether the field of view of the viewer at least partly contains the provided rectangle.</returns>
		public bool ContainsPartly(FovRectangle fovRect)
		{
			return this.Viewer.ContainsPartly(fovRect);
		}

		/// <summary>
		/// Gets the current field of view of the viewer.
		/// </summary>
		/// <value>The current field of view of the viewer.</value>
		public FovRectangle CurrentFiledOfView
		{
			get { return this.Viewer.CurrentFieldOfView; }
			set { this.Viewer.CurrentFieldOfView = value; }
		}

		/// <summary>
		/// Gets a value indicating whether the viewer <see cref="IViewer"/> has been initialized.
		/// </summary>
		/// <value><c>true</c> if the viewer is initialized; otherwise, <c>false</c>.</value>
		public bool ViewerIsInitialized
		{
			get
			{
				// This is true once SetViewer has been given a viewer that is not null.
				return this.Viewer != null;
			}
		}

		/// <summary>
		/// Occurs when [viewer is initialized changes].
		/// </summary>
		/// <remarks>
		/// This event is used to watch for the event of the <see cref="viewer"/> being
		/// set to an object.  In the past there were situations where the viewer
		/// was not initialized right away.
		/// </remarks>
		public event EventHandler<Base.Types.EventArgs<bool>> ViewerIsInitializedChanged;

		/// <summary>
		/// Fires the <see cref="ViewerIsInitializedChanged"/> event.
		/// </summary>
		/// <param name="initialized">if set to <c>true</c> if the viewer has been intialized.</param>
		private void OnViewerIsInitializedChanged(bool initialized)
		{
			var handler = this.ViewerIsInitializedChanged;
			if (handler != null)
				handler(this, new Base.Types.EventArgs<bool>(initialized));
		}

		/// <summary>
		/// Gets the viewer object.  This is set using SetViewer().
		/// </summary>
		/// <value>The viewer.</value>
		private IViewer Viewer
		{
			get
			{
				return this.viewer;
			}
			set
			{
				if (this.viewer != value)
				{
					this.viewer = value;
					// The event passes whether a viewer is now present, so assigning null reports
					// false.
					this.OnViewerIsInitializedChanged(this.viewer != null);
				}
			}
		}

		/// <summary>
		/// Rotates the viewer from its current angle.
		/// </summary>
		/// <param name="angle">The angle in degrees.</param>
		public void RotateViewer(float angle)
		{
			this.Viewer.RotateViewer(angle);
		}

		/// <summary>
		/// Rotates the viewer from its current angle relative to the current field
		/// of view.
		/// </summary>
		/// <param name="angle">The angle in degrees.</param>
		/// <param name="location">The point to rotate around.</param>
		public void RotateViewerAt(double angle, System.Windows.Point location)
		{
			// This call uses the field directly instead of the Viewer property; the two always
			// hold the same value.
			this.viewer.RotateViewerAt(angle, location);
		}

		/// <summary>
		/// Gets the viewer's state.
		/// </summary>
		public FovState GetFovState()
		{
			return this.Viewer.GetFovState();
		}

		/// <summary>
		/// Sets the viewer's state.
		/// </summary>
		/// <param name="state">The state.</param>
		public void SetFovState(FovState state)
		{
			this.Viewer.SetFovState(state);
		}

		/// <summary>
		/// Sets the viewer's field of view label.
		/// </summary>
		/// <param name="label">The contents of the label.</param>
		/// <param name="labelColor">The label color.</param>
		/// <param name="backgroundColor">Changes the background of the label.</param>
		public void SetFovLabel(
			string label,
			Color? labelColor, Color? backgroundColor)
		{
			this.Viewer.SetFovLabel(label, labelColor, backgroundColor);
		}

		/// <summary>
		/// Clears the viewer's field of view label.
		/// </summary>
		public void ClearFovLabel()
		{
			this.Viewer.ClearFovLabel();
		}
		/// <summary>
		/// One of the two 2D drag areas in the viewer.
		/// </summary>
		/// <remarks>
		/// The two areas are "MainWindow" and "Overview". One area may be chosen on the UI and
		/// that area retrieved as the selected area.
		/// </remarks>
		public ViewerDragData ViewerSelectedDragArea
		{
			get { return this.Viewer.SelectedDragArea; }
		}

		#region AreaSelectionMade

		/// <summary>
		/// Called when an area selection has been made in the viewer.
		/// </summary>
		public EventHandler AreaSelectionMade { get; set; }

		#endregion AreaSelectionMade

		#region Member variables

		private readonly IPerseusApplication application;
		private IViewer viewer;

		#endregion Member variables
	}
}
