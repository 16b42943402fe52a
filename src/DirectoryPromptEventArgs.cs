/*
 * Event data for a folder prompt: start path, description, new-folder button and root folder go
 * in, and the handler's answer comes back through Result.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class DirectoryPromptEventArgs : EventArgs
    {
        public string StartPath { get; set; }

        public string Description { get; set; }

        public bool ShowNewFolderButton { get; set; }

        public System.Environment.SpecialFolder RootFolder { get; set; }

        public Plugin.Interfaces.Services.DirectoryPromptResults Result { get; set; }       
    }
}
