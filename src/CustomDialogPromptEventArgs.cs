/*
 * Event data for showing a given control in a dialog with a caption, modeless or not, over a
 * window, with an optional Position and Size coming back.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class CustomDialogPromptEventArgs : EventArgs
    {
        // Input

        public string Caption { get; set; }

        public Control Control { get; set; }

        public bool Modeless { get; set; }

        public Window Window { get; set; }

        // Output

        public Point? Position { get; set; }

        public Size? Size { get; set; }
    }
}
