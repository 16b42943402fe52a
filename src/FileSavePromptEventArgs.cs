/*
 * Extends the file prompt event data with two options for saving.
 */
namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class FileSavePromptEventArgs : FilePromptEventArgs
    {
        public bool AddExtension { get; set; }

        public int? FilterIndex { get; set; }
    }
}
