/*
 * Each prompt method packs its arguments into an event-args object, seeds that object with a
 * default result, raises the matching event and then returns whatever the subscriber wrote back
 * into it. No dialog appears here; the result depends entirely on the event handlers. With no
 * subscriber, the seeded defaults come back unchanged: Cancel for color, directory, file and
 * string prompts, OK for message boxes, and null for custom windows, progress dialogs and working
 * dialogs. Every call is synchronous, so the handler must finish before the method reads the
 * result.
 */
using System;

using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// Events are multicast, so if several handlers subscribe, each runs in turn on the same args
    /// object and the last write to Result, Window or the handler properties wins.
    /// </summary>
    public class MessageService : IMessageService, IMessageServiceHandler
    {
        public MessageService()
        {
        }

        /// <summary>
        /// Its body is empty, so calling it changes no state and does not affect whether any event
        /// has subscribers.
        /// </summary>
        public void Initialize()
        {
            
        }

        /// <summary>
        /// Raised by every ShowMessage overload and by ShowError, because they all funnel into the
        /// two overloads that build MessagePromptEventArgs.
        /// </summary>
        public event EventHandler<MessagePromptEventArgs> MessagePromted;

        /// <summary>
        /// Shared by ShowCustomDialog and every ShowCustomWindow overload; a handler tells them
        /// apart by Modeless, and by whether Position and Size are null.
        /// </summary>
        public event EventHandler<CustomDialogPromptEventArgs> CustomDialogPrompted;

        public event EventHandler<ColorPromptEventArgs> ColorPrompted;

        public event EventHandler<DirectoryPromptEventArgs> DirectoryPrompted;

        public event EventHandler<FilePromptEventArgs> OpenFilePrompted;

        public event EventHandler<FileSavePromptEventArgs> SaveFilePrompted;

        public event EventHandler<StringPromptEventArgs> StringPrompted;

        public event EventHandler<ProgressPromptEventArgs> ProgressPrompted;

		public event EventHandler<WorkingPromptEventArgs> WorkingPrompted;

        /// <summary>
        /// Result is seeded with Cancel and the incoming color, so an unhandled call or a handler
        /// that leaves Result alone hands the caller back its own color.
        /// </summary>
        public ColorPromptResults PromptForColor(System.Windows.Media.Color originalColor)
        {
            var args = new ColorPromptEventArgs
            {
                OriginalColor = originalColor,
                Result = new ColorPromptResults(PromptResult.Cancel, originalColor)
            };

            // Copying the delegate first means the null check and the call use the same invocation
            // list, even if another thread unsubscribes in between.
            var handler = ColorPrompted;
            if (handler != null)
                handler(this, args);

            return args.Result;
        }

        public DirectoryPromptResults PromptForDirectory(string startPath, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder)
        {
            // The default is Cancel with a null path, which is what callers get when no handler
            // replaces it.
            var args = new DirectoryPromptEventArgs
            {
                StartPath = startPath,
                Description = description,
                ShowNewFolderButton = showNewFolderButton,
                RootFolder = rootFolder,
                Result = new DirectoryPromptResults(PromptResult.Cancel, null)
            };
            
            var handler = DirectoryPrompted;
            if (handler != null)
                handler(this, args);

            return args.Result;
        }

        public FilePromptResults PromptForOpenFile(string title, string initialDirectory, string defaultFilename, string filter, string defaultExt)
        {
            // The seeded result is Cancel, a null file name and -1, and it is returned as is
            // unless a handler replaces it.
            var args = new FilePromptEventArgs
            {
                Title = title,
                InitialDirectory = initialDirectory,
                DefaultFileName = defaultFilename,
                Filter = filter,
                DefaultExt = defaultExt,
                Result = new FilePromptResults(PromptResult.Cancel, null, -1)
            };

            var handler = OpenFilePrompted;
            if( handler != null )
                handler(this, args);

            return args.Result;
        }

        public FilePromptResults PromptForSaveFile(string title, string initialDirectory, string defaultFilename, string filter, string defaultExt, bool addExtension, int? filterIndex)
        {
            // The only differences from the open-file prompt are AddExtension and FilterIndex; a
            // null filterIndex is passed on unchanged for the handler to interpret.
            var args = new FileSavePromptEventArgs
            {
                Title = title,
                InitialDirectory = initialDirectory,
                DefaultFileName = defaultFilename,
                Filter = filter,
                DefaultExt = defaultExt,
                AddExtension = addExtension,
                FilterIndex = filterIndex,
                Result = new FilePromptResults(PromptResult.Cancel, null, -1)
            };

            var handler = SaveFilePrompted;
            if (handler != null)
                handler(this, args);

            return args.Result;
        }

        public StringPromptResults PromptForString(string title, string prompt, string initialValue)
        {
            var args = new StringPromptEventArgs
            {
                Title = title,
                Prompt = prompt,
                InitialValue = initialValue,
                Result = new StringPromptResults(PromptResult.Cancel, null)
            };

            var handler = StringPrompted;
            if (handler != null)
                handler(this, args);

            return args.Result;

        }

        public void ShowCustomDialog(string caption, System.Windows.Controls.Control view)
        {
            // Modal variant: Modeless is false, and nothing is read back from args after the
            // event, so any Window a handler stores is discarded.
            var args = new CustomDialogPromptEventArgs
            {
                Caption = caption,
                Control = view,
                Modeless = false,
                Window = null,
                Position = null,
                Size = null
            };

            var handler = CustomDialogPrompted;
            if (handler != null)
                handler(this, args);
        }

        public System.Windows.Window ShowCustomWindow(string caption, System.Windows.Controls.Control view)
        {
            // Modeless variant that returns the Window a handler stored; the result is null when
            // nothing handles the event. Position and Size stay null, so placement is left to the
            // handler.
            var args = new CustomDialogPromptEventArgs
            {
                Caption = caption,
                Control = view,
                Modeless = true,
                Window = null,
                Position = null,
                Size = null
            };

            var handler = CustomDialogPrompted;
            if (handler != null)
                handler(this, args);

            return args.Window;
        }

        public System.Windows.Window ShowCustomWindow(string caption, System.Windows.Controls.Control view, double left, double top)
        {
            // Only the position is fixed here; Size stays null, so the handler decides the
            // dimensions.
            var args = new CustomDialogPromptEventArgs
            {
                Caption = caption,
                Control = view,
                Modeless = true,
                Window = null,
                Position = new System.Windows.Point(left, top),
                Size = null
            };

            var handler = CustomDialogPrompted;
            if (handler != null)
                handler(this, args);

            return args.Window;
        }

        public System.Windows.Window ShowCustomWindow(string caption, System.Windows.Controls.Control view, double left, double top, double width, double height)
        {
            // Both fields are set. For example, (10, 20, 300, 200) gives Position (10, 20) and
            // Size 300 by 200.
            var args = new CustomDialogPromptEventArgs
            {
                Caption = caption,
                Control = view,
                Modeless = true,
                Window = null,
                Position = new System.Windows.Point(left, top),
                Size = new System.Windows.Size(width, height)
            };

            var handler = CustomDialogPrompted;
            if (handler != null)
                handler(this, args);

            return args.Window;
        }


        public ShowMessageResult ShowError(string errorMsg, string caption = "Error")
        {
            // Forwards to the four-argument overload, which adds a null custom image source. The
            // caption falls back to "Error" when none is given.
            return ShowMessage(errorMsg,
                  caption,
                  ShowMessageButtons.OK,
                  ShowMessageImage.Error);
        }

        public ShowMessageResult ShowMessage(string msg, string caption)
        {
            // Defaults are the OK button, the Information image and no custom image source.
            return ShowMessage(msg, caption, ShowMessageButtons.OK, ShowMessageImage.Information, null);
        }

        public ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons)
        {
            return ShowMessage(msg, caption, buttons, ShowMessageImage.Information, null);
        }

        public ShowMessageResult ShowMessage(string msg, string caption, ShowMessageImage image)
        {
            return ShowMessage(msg, caption, ShowMessageButtons.OK, image, null);
        }

        public ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, ShowMessageImage image)
        {
            return ShowMessage(msg, caption, buttons, image, null);
        }

        public ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource)
        {
            // Result is seeded with OK, so with no handler the call reports OK even when buttons
            // offer Yes/No. ShowNotAgain is false, telling the handler not to offer a
            // don't-show-again option.
            var e = new MessagePromptEventArgs
                    {
                        Message = msg,
                        Caption = caption,
                        Buttons = buttons,
                        Image = image,
                        CustomImageSource = customImageSource,
                        Result = ShowMessageResult.OK,
                        ShowNotAgain = false
                    };
             
            var handler = MessagePromted;
            if( handler != null )
                handler(this, e);

            return e.Result;
        }

        public ShowMessageResult ShowMessage(string msg, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, out bool notAgain)
        {
            // ShowNotAgain is true so the handler can offer the option. NotAgain starts false and
            // is copied to the out parameter after the handlers run, so with no handler it comes
            // back false.
            MessagePromptEventArgs e = new MessagePromptEventArgs
            {
                Message = msg,
                Caption = caption,
                Buttons = buttons,
                Image = image,
                CustomImageSource = customImageSource,
                Result = ShowMessageResult.OK,
                 ShowNotAgain = true,
                 NotAgain = false
            };
    
            var handler = MessagePromted;
            if (handler != null)
                handler(this, e);

            notAgain = e.NotAgain;
            return e.Result;
        }

        public IProgressDialog ShowProgressDialog(string title, string text, EventHandler cancelHandler = null)
        {
            // Shortcut that allows cancelling and makes the dialog modal.
            return ShowProgressDialog(title, text, true, true, cancelHandler);
        }

        public IProgressDialog ShowProgressDialog(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler = null)
        {
            // ProgressHandler starts null and is returned as is, so callers get null unless a
            // handler supplies a dialog. cancelHandler is passed through without being called
            // here.
            var e = new ProgressPromptEventArgs()
            {
                Title = title,
                Text = text,
                AllowCancel = allowCancel,
                CancelHandler = cancelHandler,
                ProgressHandler = null,
                IsModal = isModal
            };

            var handler = ProgressPrompted;
            if (handler != null)
                handler(this, e);

            return e.ProgressHandler;
        }

        public IWorkingDialog ShowWorkingDialog(string title, string text, bool allowCancel, EventHandler cancelHandler = null)
        {
            // Forwards with isModal set to true.
            return ShowWorkingDialog(title, text, allowCancel, true, cancelHandler);
        }

        public IWorkingDialog ShowWorkingDialog(string title, string text, bool allowCancel, bool isModal, EventHandler cancelHandler = null)
        {
            // Mirrors the progress prompt: WorkHandler starts null and is returned exactly as the
            // handler leaves it.
            var e = new WorkingPromptEventArgs()
            {
                Title = title,
                Text = text,
                AllowCancel = allowCancel,
                CancelHandler = cancelHandler,
                WorkHandler = null,
                IsModal = isModal
            };

            var handler = WorkingPrompted;
            if (handler != null)
                handler(this, e);

            return e.WorkHandler;
        }
    }
}
