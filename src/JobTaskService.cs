/*
 * Keeps background job tasks grouped by layer Guid in a dictionary guarded by lockObject, hands
 * out snapshot copies of a layer's tasks and removes a task from every layer at once. Adding a
 * task hooks its StateChanged so that each state change recomputes whether any task on that layer
 * is not Idle and raises JobTaskStateChanged with that flag. Additions, removals and project
 * switches raise JobTaskCollectionChanged. When the current project changes, entries for layers
 * found in the previous project are dropped.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;

using System.Linq;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	public class JobTaskService : IJobTaskService, IJobTaskServiceHandler
	{
		private object lockObject = new object();
		/// <summary>
		/// The dictionary itself is read and written only under lockObject; each layer's list is a
		/// SynchronizedCollection.
		/// </summary>
		private Dictionary<Guid, System.Collections.Generic.SynchronizedCollection<IJobTask>> jobTasks;

		public JobTaskService(IPerseusApplication application)
		{
			jobTasks = new Dictionary<Guid, SynchronizedCollection<IJobTask>>();
			application.ProjectManager.CurrentProjectChanged += new EventHandler<Rendario.Applications.Perseus.Interfaces.CurrentProjectChangedEventArgs>(ProjectManager_CurrentProjectChanged);
		}

		private void ProjectManager_CurrentProjectChanged(object sender, Rendario.Applications.Perseus.Interfaces.CurrentProjectChangedEventArgs e)
		{
			if (e.PreviousProject != null)
			{
				lock (lockObject)
				{
					// Keys are collected first and removed afterwards, because removing from a
					// Dictionary while enumerating its Keys throws InvalidOperationException.
					var removedLayers = new List<Guid>();
					foreach (Guid k in jobTasks.Keys)
					{
						// Only keys that resolve to a layer of the previous project are dropped;
						// any other key stays.
						if (e.PreviousProject.FindLayer(k) != null)
						{
							removedLayers.Add(k);
						}
					}
					foreach (Guid removed in removedLayers)
					{
						jobTasks.Remove(removed);
					}
				}
			}
			// Raised even when there was no previous project, and with Guid.Empty rather than any
			// one layer's Guid.
			OnJobTaskCollectionChanged(Guid.Empty);
		}

		private void OnJobTaskCollectionChanged(Guid layerGuid)
		{
			if (JobTaskCollectionChanged != null)
			{
				JobTaskCollectionChanged(this, new JobTasksChangedEventArgs(layerGuid));
			}
		}

		private void AddBackgroundLayerTask(Guid guid, IJobTask task)
		{
			lock (lockObject)
			{
				SynchronizedCollection<IJobTask> tasks;
				// TryGetValue leaves tasks null for an unknown layer, so the list is created on
				// first use.
				jobTasks.TryGetValue(guid, out tasks);
				if (tasks == null)
				{
					tasks = new SynchronizedCollection<IJobTask>();
					jobTasks.Add(guid, tasks);
				}
				// The handler recomputes from a snapshot of all tasks on this layer, so the flag
				// reflects the whole layer, not just this task. A task no longer on the layer is
				// not reported for it.
				task.StateChanged += (sender, args) => { 
					var backgroundTasks = GetBackgroundLayerTasks(guid);
					if (!backgroundTasks.Contains(task))
						return;
					bool running = BackgroundTasksRunning(backgroundTasks);
					OnJobTaskStateChanged(guid, running);
				};
				// Adding the same task twice stores it twice and attaches a second handler.
				tasks.Add(task);
			}
			// Raised after leaving the lock.
			OnJobTaskCollectionChanged(guid);
		}
		private IList<IJobTask> GetBackgroundLayerTasks(Guid guid)
		{
			lock (lockObject)
			{
				SynchronizedCollection<IJobTask> tasks = null;
				jobTasks.TryGetValue(guid, out tasks);
				// ToList returns a copy, so callers can enumerate it without the lock; an unknown
				// layer yields a new empty list.
				return tasks != null ? tasks.ToList() : new List<IJobTask>();
			}
		}
		public void AddBackgroundLayerTask(ILayer layer, IJobTask task)
		{
			AddBackgroundLayerTask(layer.Guid, task);
		}

		public IList<IJobTask> GetBackgroundLayerTasks(ILayer layer)
		{
			// A null layer maps to Guid.Empty, which returns whatever is stored under that key, or
			// an empty list.
			return GetBackgroundLayerTasks(layer != null ? layer.Guid : Guid.Empty);
		}

		public event EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;

		public event EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;
		private void OnJobTaskStateChanged(Guid layerGuid, bool tasksRunning)
		{
			if (JobTaskStateChanged != null)
			{
				JobTaskStateChanged(this, new JobTasksStateChangedEventArgs(layerGuid, tasksRunning));
			}
		}

		/// <summary>
		/// Example: states Idle and Running give true; all Idle, or an empty list, give false.
		/// </summary>
		private bool BackgroundTasksRunning(IList<IJobTask> tasks)
		{
			foreach (var task in tasks)
			{
				if (task.State != JobState.Idle)
				{
					return true;
				}
			}
			return false;
		}

		public IJobTask CreateTask()
		{
			return new JobTask();
		}

		public void AddBackgroundLayerTask(Rendario.Applications.Perseus.Plugin.Interfaces.ILayer layer, IJobTask task)
		{
			AddBackgroundLayerTask(layer.Guid, task);
		}

		public IList<IJobTask> GetBackgroundLayerTasks(Rendario.Applications.Perseus.Plugin.Interfaces.ILayer layer)
		{
			return GetBackgroundLayerTasks(layer != null ? layer.Guid : Guid.Empty);
		}


		/// <summary>
		/// The task is removed from every layer's list, and a collection change is raised for every
		/// layer key, even those that did not hold the task and even for lists left empty, while
		/// the lock is still held. The task's StateChanged handler stays attached, but its Contains
		/// check stops further reports.
		/// </summary>
		public void RemoveBackgroundTask(IJobTask task)
		{
			lock (lockObject)
			{
				foreach (var pair in jobTasks)
				{
					var list = pair.Value;
					list.Remove(task);
					OnJobTaskCollectionChanged(pair.Key);
				}
			}
		}
	}
}
