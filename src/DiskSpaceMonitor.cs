using System;
using System.Configuration;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using ShowMessageButtons = Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageButtons;
using ShowMessageImage = Rendario.Applications.Perseus.Plugin.Interfaces.Services.ShowMessageImage;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class DiskSpaceMonitor:IDiskSpaceMonitor
    {
        private IPerseusApplication application;
        /// <summary>
        /// 104857600 bytes is 100 MiB, so the default is 314572800 bytes. The check below is
        /// inclusive.
        /// </summary>
        private readonly long minFreeDiskSpace = 104857600 * 3; //error out if there's less that 300 MB left
        private const string acquiredPropertyName = "Acquired";

        public DiskSpaceMonitor(IPerseusApplication application)
        {
            // Overrides the default, in the same unit. A value that is not an Int64 makes the
            // constructor throw.
            if(!String.IsNullOrEmpty(ConfigurationManager.AppSettings["MinFreeDiskSpace"]))
            {
                minFreeDiskSpace = Int64.Parse(ConfigurationManager.AppSettings["MinFreeDiskSpace"]);
            }

            this.application = application;
        }

        public void Initialize()
        {
            application.ProjectWatcher.TileChanged += watcher_TileChanged;
        }

        private void watcher_TileChanged(object sender, TileChangedEventArgs e)
        {
            // Reacts only when a tile's Acquired property changes and is now true. Other tile
            // changes are ignored.
            if (acquiredPropertyName.Equals(e.PropertyName) && e.TileData.Acquired)
            {
                if (JobIsRunning() && DiskSpaceBelowMin())
                {
                    // It's important to run this in a task in case this Confirm dialog
                    //  locks the main dispatcher. Otherwise it would cause a dead lock between
                    //  this dispatcher and the JobDirector's dispatcher, because the JobDirector is waiting
                    //  for its tiles to be gathered (processed).
                    
                    ThreadPool.QueueUserWorkItem(_ => StopJobDueToLowDiskSpace());
                }
            }

        }

        /// <summary>
        /// The job is stopped before the message is shown, so it halts without waiting for the
        /// dialog.
        /// </summary>
        private void StopJobDueToLowDiskSpace()
        {
            application.JobDirector.Stop();
            application.ServiceContainer.GetService<IMessageService>().ShowMessage("Job stopped due to low disk space.  Please free up space before continuing.","Disk Space Low",ShowMessageButtons.OK,ShowMessageImage.Error);
        }

        private bool DiskSpaceBelowMin()
        {
            return application.ProjectManager.CurrentProject.GetAvailableDiskSpace() <= minFreeDiskSpace;
        }

        private bool JobIsRunning()
        {
            return application.JobDirector.State == JobState.Started;
        }
    }
}
