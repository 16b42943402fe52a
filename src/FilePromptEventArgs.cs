/*
 * Event data for a file prompt: title, initial directory, default name, filter and extension go
 * in, and the handler's answer comes back through Result.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class FilePromptEventArgs : EventArgs
    {
        public string Title { get; set; }

        public string InitialDirectory { get; set; }

        public string DefaultFileName { get; set; }

        public string Filter { get; set; }

        public string DefaultExt { get; set; }

        public Plugin.Interfaces.Services.FilePromptResults Result { get; set; }
    }
}
