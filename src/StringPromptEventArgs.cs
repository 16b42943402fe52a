/*
 * Event data for asking the user for one string, with the answer carried back through Result.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class StringPromptEventArgs : EventArgs
    {
        public string Title { get; set; } // Input

        public string Prompt { get; set; } // Input

        public string InitialValue { get; set; } // Input

        public Plugin.Interfaces.Services.StringPromptResults Result { get; set; } // Output
    }
}
