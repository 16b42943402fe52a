/*
 * Event data for a working dialog request: title, text, cancel permission, modality and a cancel
 * delegate go in, and an IWorkingDialog handle comes back.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class WorkingPromptEventArgs : EventArgs
    {
        // Input

        public string Title { get; set; }

        public string Text { get; set; }

        public bool AllowCancel { get; set; }

        public bool IsModal { get; set; }

        public EventHandler CancelHandler { get; set; }

        // Output

        public Plugin.Interfaces.Services.IWorkingDialog WorkHandler { get; set; }
    }
}
