/*
 * Tests the message service. It turns every message, prompt and dialog request into an event and
 * returns whatever the subscribed handler wrote back into the event arguments. The caller's inputs
 * must arrive unchanged in those arguments, and the shorter overloads fill in their own defaults.
 * With no subscriber, messages answer OK, prompts answer Cancel with empty results, and dialog
 * requests return null.
 */
using System;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class MessageServiceTests
    {
        private readonly MessageService service = new MessageService();

        [Fact]
        public void MessagesReachTheHandlerAndReturnItsAnswer()
        {
            MessagePromptEventArgs asked = null;
            // The handler copies ShowNotAgain into NotAgain. The out value below therefore shows
            // whether the overload asked for the do-not-ask-again option.
            service.MessagePromted += (s, e) => { asked = e; e.Result = ShowMessageResult.No; e.NotAgain = e.ShowNotAgain; };
            bool notAgain;

            Assert.Equal(ShowMessageResult.No, service.ShowMessage("Delete?", "Layers", ShowMessageButtons.YesNo, ShowMessageImage.Information, "icon.png"));
            // The overload without an out parameter sends ShowNotAgain as false.
            Assert.Equal(new object[] { "Delete?", "Layers", ShowMessageButtons.YesNo, ShowMessageImage.Information, "icon.png", false },
                new object[] { asked.Message, asked.Caption, asked.Buttons, asked.Image, asked.CustomImageSource, asked.ShowNotAgain });

            // The out overload sets ShowNotAgain, and the NotAgain value echoed by the handler
            // comes back through notAgain.
            service.ShowMessage("Again?", "Layers", ShowMessageButtons.YesNo, ShowMessageImage.Information, null, out notAgain);
            Assert.True(asked.ShowNotAgain);
            Assert.True(notAgain);

            service.ShowError("Failed");
            // ShowError takes only the text; the caption, buttons and image are its own defaults.
            Assert.Equal(new object[] { "Failed", "Error", ShowMessageButtons.OK, ShowMessageImage.Error }, new object[] { asked.Message, asked.Caption, asked.Buttons, asked.Image });
        }

        [Fact]
        public void PromptsReachTheirHandlersWithTheCallersInputs()
        {
            var file = new FilePromptResults(PromptResult.OK, "a.txt", 2);
            var directory = new DirectoryPromptResults(PromptResult.OK, "/data");
            var text = new StringPromptResults(PromptResult.OK, "name");
            FilePromptEventArgs opened = null;
            FileSavePromptEventArgs saved = null;
            DirectoryPromptEventArgs folder = null;
            StringPromptEventArgs asked = null;
            service.OpenFilePrompted += (s, e) => { opened = e; e.Result = file; };
            service.SaveFilePrompted += (s, e) => { saved = e; e.Result = file; };
            service.DirectoryPrompted += (s, e) => { folder = e; e.Result = directory; };
            service.StringPrompted += (s, e) => { asked = e; e.Result = text; };

            // Each prompt returns the very result object the handler stored.
            Assert.Same(file, service.PromptForOpenFile("Open", "/in", "a", "*.txt", ".txt"));
            Assert.Same(file, service.PromptForSaveFile("Save", "/out", "b", "*.csv", ".csv", true, 1));
            Assert.Same(directory, service.PromptForDirectory("/start", "Pick", true, Environment.SpecialFolder.MyDocuments));
            Assert.Same(text, service.PromptForString("Name", "Layer name", "Scan"));

            Assert.Equal(new object[] { "Open", "/in", "a", "*.txt", ".txt" }, new object[] { opened.Title, opened.InitialDirectory, opened.DefaultFileName, opened.Filter, opened.DefaultExt });
            // The save prompt also carries AddExtension and FilterIndex, which the open prompt
            // takes no parameters for.
            Assert.Equal(new object[] { "Save", "/out", "b", "*.csv", ".csv", true, 1 }, new object[] { saved.Title, saved.InitialDirectory, saved.DefaultFileName, saved.Filter, saved.DefaultExt, saved.AddExtension, saved.FilterIndex });
            Assert.Equal(new object[] { "/start", "Pick", true, Environment.SpecialFolder.MyDocuments }, new object[] { folder.StartPath, folder.Description, folder.ShowNewFolderButton, folder.RootFolder });
            Assert.Equal(new[] { "Name", "Layer name", "Scan" }, new[] { asked.Title, asked.Prompt, asked.InitialValue });
        }

        [Fact]
        public void DialogsComeFromTheirHandlers()
        {
            var progress = new Dialog();
            var working = new Dialog();
            // A do-nothing handler, checked only by identity.
            EventHandler cancel = (s, e) => { };
            ProgressPromptEventArgs progressAsked = null;
            WorkingPromptEventArgs workingAsked = null;
            service.ProgressPrompted += (s, e) => { progressAsked = e; e.ProgressHandler = progress; };
            service.WorkingPrompted += (s, e) => { workingAsked = e; e.WorkHandler = working; };

            Assert.Same(progress, service.ShowProgressDialog("Copy", "Copying", cancel));
            Assert.Same(working, service.ShowWorkingDialog("Stitch", "Stitching", false));

            // The progress overload allows cancelling and is modal. The working dialog stays modal
            // even with cancelling off, and then it carries no cancel handler.
            Assert.Equal(new object[] { "Copy", "Copying", true, true, cancel }, new object[] { progressAsked.Title, progressAsked.Text, progressAsked.AllowCancel, progressAsked.IsModal, progressAsked.CancelHandler });
            Assert.Equal(new object[] { "Stitch", "Stitching", false, true, null }, new object[] { workingAsked.Title, workingAsked.Text, workingAsked.AllowCancel, workingAsked.IsModal, workingAsked.CancelHandler });
        }

        [Fact]
        public void WithNoHandlerMessagesAreOkAndPromptsCancelled()
        {
            bool notAgain;

            // With no handler the answer is OK, even for a Yes/No question.
            Assert.Equal(ShowMessageResult.OK, service.ShowMessage("Delete?", "Layers", ShowMessageButtons.YesNo));
            Assert.Equal(ShowMessageResult.OK, service.ShowMessage("Again?", "Layers", ShowMessageButtons.YesNo, ShowMessageImage.Information, null, out notAgain));
            Assert.False(notAgain);

            FilePromptResults file = service.PromptForOpenFile("Open", null, null, null, null);
            DirectoryPromptResults directory = service.PromptForDirectory(null, null, false, Environment.SpecialFolder.Desktop);
            StringPromptResults text = service.PromptForString("Name", "Layer name", "Scan");
            // A cancelled file result carries a null name and a FilterIndex of -1; the save prompt
            // below does the same.
            Assert.Equal(new object[] { PromptResult.Cancel, null, -1 }, new object[] { file.Result, file.FileName, file.FilterIndex });
            Assert.Equal(new object[] { PromptResult.Cancel, null }, new object[] { directory.Result, directory.Path });
            Assert.Equal(new object[] { PromptResult.Cancel, null }, new object[] { text.Result, text.Value });
            Assert.Equal(-1, service.PromptForSaveFile("Save", null, null, null, null, false, null).FilterIndex);
            Assert.Null(service.ShowProgressDialog("Copy", "Copying"));
            Assert.Null(service.ShowWorkingDialog("Stitch", "Stitching", true));
        }

        /// <summary>
        /// An empty class implementing both dialog interfaces, so one type serves as either
        /// handler's result.
        /// </summary>
        private class Dialog : IProgressDialog, IWorkingDialog
        {
        }
    }
}
