/*
 * Event data for a message box request: message, caption, buttons, image and the not-again option
 * go in, and Result and NotAgain sit with them for the answer.
 */
using System;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class MessagePromptEventArgs : EventArgs
    {
        // Input

        public string Message { get; set; }

        public string Caption { get; set; }

        public Plugin.Interfaces.Services.ShowMessageButtons Buttons { get; set; }

        public Plugin.Interfaces.Services.ShowMessageImage Image { get; set; }

        public string CustomImageSource { get; set; }

        public bool ShowNotAgain { get; set; }

        public Plugin.Interfaces.Services.ShowMessageResult Result { get; set; }

        public bool NotAgain { get; set; }
    }

}
