namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Gives plugins access to job tasks that they have added to the queue.
	/// </summary>
	public interface IJobTaskServiceHandler
	{
		/// <summary>
		/// Adds a task that will be executed in the background once enough tiles are available for any
		/// one particular overview.
		/// </summary>
		/// <param name="layer">The layer.</param>
		/// <param name="task">The task.</param>
		void AddBackgroundLayerTask(Rendario.Applications.Perseus.Project.ILayer layer, Rendario.Applications.Perseus.Base.Interfaces.IJobTask task);

		/// <summary>
		/// Retrieves all background tasks associated with the specified layer.
		/// </summary>
		/// <param name="layer">The layer.</param>
		/// <returns>A list of pending/active background tasks associated with the layer.</returns>
		System.Collections.Generic.IList<Rendario.Applications.Perseus.Base.Interfaces.IJobTask> GetBackgroundLayerTasks(Rendario.Applications.Perseus.Project.ILayer layer);

		/// <summary>
		/// Occurs when [job task collection changed].
		/// </summary>
		event System.EventHandler<JobTasksChangedEventArgs> JobTaskCollectionChanged;

		/// <summary>
		/// Occurs when [job task state changed].
		/// </summary>
		event System.EventHandler<JobTasksStateChangedEventArgs> JobTaskStateChanged;
	}
}
