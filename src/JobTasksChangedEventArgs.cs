/*
 * Event data naming the layer whose job task collection changed.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
	public class JobTasksChangedEventArgs : EventArgs
	{
		public Guid LayerGuid { get; private set; }

		public JobTasksChangedEventArgs(Guid layerGuid)
		{
			LayerGuid = layerGuid;
		}
	}
}
