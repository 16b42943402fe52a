/*
 * Event data for a progress dialog request: title, text, cancel permission, modality and a cancel
 * delegate go in, and an IProgressDialog handle comes back.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ProgressPromptEventArgs : EventArgs
    {
        // Input

        public string Title { get; set; }

        public string Text { get; set; }

        public bool AllowCancel { get; set; }

        public bool IsModal { get; set; }

        public EventHandler CancelHandler { get; set; }

        // Output

        public Plugin.Interfaces.Services.IProgressDialog ProgressHandler { get; set; }
    }
}
