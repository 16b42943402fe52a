using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Service for managing <see cref="ViewerObject"/> objects.
	/// </summary>
	public class ViewerObjectsService : IViewerObjectsService
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ViewerObjectsService" /> type.
		/// </summary>
		/// <param name="application">The <see cref="IPerseusApplication"/> object for this plugin.</param>
		public ViewerObjectsService(IPerseusApplication application)
		{
			this.application = application;
			// The service holds only weak references, so a viewer object lives only as long as the
			// plugin that created it keeps a reference; once collected, it simply stops being
			// painted and is pruned from this list.
			this.viewerObjectRefs = new List<WeakReference>();
		}

		/// <summary>
		/// Initializes this service.
		/// </summary>
		public void Initialize()
		{
			// Subscribing before reading the current project means a change raised during startup
			// is still picked up; the setter ignores a repeat of the same project.
			this.application.ProjectWatcher.ProjectChanged += this.ProjectWatcher_ProjectChanged;

			this.CurrentProject = this.application.ProjectManager.CurrentProject;
		}

		private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
		{
			this.CurrentProject = e.NewProject;
		}

		/// <summary>
		/// Asks for all of the current viewer objects to draw themselves onto the provided screen.
		/// </summary>
		/// <param name="gfx">The graphics object to draw with.</param>
		/// <param name="viewportTransform">The viewport transform which can be used to convert positions.</param>
		public void PaintAll(Graphics gfx, IViewportTransform viewportTransform)
		{
			ViewerObject target;

			// The list is locked because objects may be created or destroyed from other threads
			// while the viewer paints.
			lock (this.viewerObjectRefs)
			{
				foreach (var obj in this.viewerObjectRefs)
				{
					// Target is read once into a local, so the object cannot be collected between
					// the null check and the paint call.
					target = obj.Target as ViewerObject;
					if (target != null)             // If it still exists, paint it
						target.Paint(gfx, viewportTransform);
				}

				// Pruning runs after the loop, because removing from a List during foreach would
				// throw.
				this.viewerObjectRefs.RemoveAll(wr => wr.Target == null);
			}
		}

		/// <summary>
		/// Asks for all of the current viewer objects that belong to the specified layer to draw
		/// themselves onto the provided screen.
		/// </summary>
		/// <param name="gfx">The graphics object to draw with.</param>
		/// <param name="viewportTransform">The viewport transform which can be used to convert positions.</param>
		/// <param name="layerGuid">The layer whose objects will be drawn.</param>
		public void PaintForLayer(Graphics gfx, IViewportTransform viewportTransform, Guid layerGuid)
		{
			ViewerObject target;

			lock (this.viewerObjectRefs)
			{
				foreach (var obj in this.viewerObjectRefs)
				{
					target = obj.Target as ViewerObject;
					if (target != null)             // If it still exists, paint it
						if (target.PluginParentLayer != null && target.PluginParentLayer.Guid == layerGuid)
							target.Paint(gfx, viewportTransform);
				}

				this.viewerObjectRefs.RemoveAll(wr => wr.Target == null);
			}
		}

		/// <summary>
		/// Asks for all of the current viewer objects that don't belong to any layer to draw
		/// themselves onto the provided screen.
		/// </summary>
		/// <param name="gfx">The graphics object to draw with.</param>
		/// <param name="viewportTransform">The viewport transform which can be used to convert positions.</param>
		/// <param name="layerGuid">Not used.</param>
		public void PaintFree(Graphics gfx, IViewportTransform viewportTransform, Guid layerGuid)
		{
			ViewerObject target;

			lock (this.viewerObjectRefs)
			{
				foreach (var obj in this.viewerObjectRefs)
				{
					target = obj.Target as ViewerObject;
					if (target != null)             // If it still exists, paint it
						if (target.PluginParentLayer == null)
							target.Paint(gfx, viewportTransform);
				}

				this.viewerObjectRefs.RemoveAll(wr => wr.Target == null);
			}
		}

		private Project.PerseusProject CurrentProject
		{
			get
			{
				return this.currentProject;
			}
			set
			{
				// Only a real change of project triggers the unlink and relink passes below.
				if (this.currentProject != value)
				{
					if (this.currentProject != null)
					{
						ViewerObject convViewerObject;
						lock (this.viewerObjectRefs)
						{
							// Detract this project from the viewer objects.
							foreach (var objRef in this.viewerObjectRefs)
							{
								convViewerObject = objRef.Target as ViewerObject;
								if ((convViewerObject != null) &&
									(convViewerObject.PluginParentLayer != null))
								{
									// Dropping the old project's layer first means no object keeps
									// drawing against a layer of a closed project.
									convViewerObject.ProjectParentLayer = null;
								}
							}
						}
					}

					this.currentProject = value;

					if (this.currentProject != null)
					{
						lock (this.viewerObjectRefs)
						{
							// Associate the viewer objects with this project.
							foreach (var objRef in this.viewerObjectRefs)
							{
								var convViewerObject = objRef.Target as ViewerObject;
								if ((convViewerObject != null) &&
									(convViewerObject.PluginParentLayer != null))
								{
									// Layers are matched by Guid; if the new project has no layer
									// with that Guid, the result is null and the object draws
									// nothing until a matching project is set.
									convViewerObject.ProjectParentLayer =
										currentProject.AllLayers<Project.IVisibleLayer>(false).FirstOrDefault(layer => layer.Guid == convViewerObject.PluginParentLayer.Guid);
								}
							}

							this.viewerObjectRefs.RemoveAll(wr => wr.Target == null);
						}
					}
				}
			}
		}

		#region SomethingChanged

		/// <summary>
		/// Handles changes to the content of this service.
		/// </summary>
		public event EventHandler SomethingChanged;

		private void OnSomethingChanged()
		{
			// The handler is copied to a local so a subscriber removed on another thread between
			// the check and the call cannot cause a null dereference.
			var handler = this.SomethingChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		#endregion SomethingChanged

		#region CreateEllipse

		/// <summary>
		/// Creates a new ellipse viewer object.
		/// </summary>
		/// <param name="parentLayer">
		/// The parent layer for this object, or <c>null</c> if this object is unassociated with a
		/// layer.
		/// </param>
		/// <returns>The new viewer object.</returns>
		public IEllipseViewerObject CreateEllipse(ILayer parentLayer)
		{
			var result = new EllipseViewerObject(parentLayer);
			this.AddViewerObject(result);

			return result;
		}

		/// <summary>
		/// Destroys an ellipse created with <see cref="CreateEllipse"/>.
		/// </summary>
		/// <param name="ellipse">The object to destroy.</param>
		public void DestroyEllipse(IEllipseViewerObject ellipse)
		{
			this.RemoveViewerObject(ellipse);
		}

		#endregion CreateEllipse

		#region CreateLabel

		/// <summary>
		/// Creates a new text label viewer object.
		/// </summary>
		/// <param name="parentLayer">
		/// The parent layer for this object, or <c>null</c> if this object is unassociated with a
		/// layer.
		/// </param>
		/// <returns>The new viewer object.</returns>
		public ILabelViewerObject CreateLabel(ILayer parentLayer)
		{
			var result = new LabelViewerObject(parentLayer);
			this.AddViewerObject(result);

			return result;
		}

		/// <summary>
		/// Destroys a label created with <see cref="CreateLabel"/>.
		/// </summary>
		/// <param name="label">The object to destroy.</param>
		public void DestroyLabel(ILabelViewerObject label)
		{
			this.RemoveViewerObject(label);
		}

		#endregion CreateLabel

		#region Helper methods

		private void AddViewerObject(IViewerObject obj)
		{
			// The cast assumes obj is always a ViewerObject, which holds for the ellipses and
			// labels created by this service.
			ViewerObject convObj = obj as ViewerObject;
			if ((convObj.PluginParentLayer != null) && (CurrentProject != null))
				convObj.ProjectParentLayer = this.CurrentProject.AllLayers<Project.IVisibleLayer>(false).FirstOrDefault(l => l.Guid == convObj.PluginParentLayer.Guid);

			// The service subscribes before adding the object, so any visual change after
			// registration reaches SomethingChanged.
			convObj.VisualChanged += this.viewerObject_VisualChanged;

			lock (this.viewerObjectRefs)
			{
				this.viewerObjectRefs.Add(new WeakReference(convObj));
			}

			this.OnSomethingChanged();
		}

		private void RemoveViewerObject(IViewerObject obj)
		{
			var convObj = obj as ViewerObject;
			// Unsubscribing stops a destroyed object that the plugin still references from
			// triggering repaints.
			convObj.VisualChanged -= this.viewerObject_VisualChanged;

			lock (this.viewerObjectRefs)
			{
				// Matching is by reference; collected entries are dropped in the same pass.
				this.viewerObjectRefs.RemoveAll(wr => wr.Target == null || wr.Target == convObj);
			}

			this.OnSomethingChanged();
		}

		#endregion Helper methods

		#region Event handlers

		private void viewerObject_VisualChanged(object sender, EventArgs e)
		{
			this.OnSomethingChanged();
		}

		#endregion Event handlers

		#region Member variables

		private readonly IPerseusApplication application;
		private List<WeakReference> viewerObjectRefs;
		private Project.PerseusProject currentProject;

		#endregion Member variables
	}
}
