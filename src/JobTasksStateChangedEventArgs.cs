/*
 * Event data carrying a layer Guid and the running flag, both stored exactly as passed to the
 * constructor.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	public class JobTasksStateChangedEventArgs : EventArgs
	{
		public bool TasksRunning { get; private set; }
		public Guid LayerGuid { get; private set; }

		public JobTasksStateChangedEventArgs(Guid layerGuid, bool running)
		{
			LayerGuid = layerGuid;
			TasksRunning = running;
		}
	}
}
