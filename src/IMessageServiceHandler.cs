namespace Rendario.Applications.Perseus.Plugin.Services
{
	/// <summary>
	/// Gives the application access to the prompts that plugins request.
	/// </summary>
	public interface IMessageServiceHandler
	{
		/// <summary>
		/// Occurs when a message prompt is requested.
		/// </summary>
		event System.EventHandler<MessagePromptEventArgs> MessagePromted;

		/// <summary>
		/// Occurs when a custom dialog prompt is requested.
		/// </summary>
		event System.EventHandler<CustomDialogPromptEventArgs> CustomDialogPrompted;

		/// <summary>
		/// Occurs when a color prompt is requested.
		/// </summary>
		event System.EventHandler<ColorPromptEventArgs> ColorPrompted;

		/// <summary>
		/// Occurs when a directory prompt is requested.
		/// </summary>
		event System.EventHandler<DirectoryPromptEventArgs> DirectoryPrompted;

		/// <summary>
		/// Occurs when a file open prompt is requested.
		/// </summary>
		event System.EventHandler<FilePromptEventArgs> OpenFilePrompted;

		/// <summary>
		/// Occurs when a file save prompt is requested.
		/// </summary>
		event System.EventHandler<FileSavePromptEventArgs> SaveFilePrompted;

		/// <summary>
		/// Occurs when a string prompt is requested.
		/// </summary>
		event System.EventHandler<StringPromptEventArgs> StringPrompted;

		/// <summary>
		/// Occurs when a progress prompt is requested.
		/// </summary>
		event System.EventHandler<ProgressPromptEventArgs> ProgressPrompted;

		/// <summary>
		/// Occurs when a working prompt is requested.
		/// </summary>
		event System.EventHandler<WorkingPromptEventArgs> WorkingPrompted;
	}
}
