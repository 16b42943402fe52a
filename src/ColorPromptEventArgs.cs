/*
 * Event data for a color prompt: OriginalColor goes in, and the handler's answer comes back
 * through Result.
 */
using System;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ColorPromptEventArgs : EventArgs
    {
        public Color OriginalColor { get; set; }

        public Interfaces.Services.ColorPromptResults Result { get; set; }
    }
}
