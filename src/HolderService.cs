/*
 * Tracks the current project's holder and raises CurrentHolderChanged when it changes. Initialize
 * must be called to subscribe to holder changes and project switches, and both handlers recompute
 * the value from the current project.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class HolderService:IHolderService
    {
        private IPerseusApplication application;

        public HolderService(IPerseusApplication application)
        {
            this.application = application;
        }

        public void Initialize()
        {
            application.ProjectWatcher.HolderChanged += ProjectWatcher_HolderChanged;
            application.ProjectManager.CurrentProjectChanged += ProjectManager_CurrentProjectChanged;
        }

        void ProjectManager_CurrentProjectChanged(object sender, CurrentProjectChangedEventArgs e)
        {
            // A null current project makes the holder null, which still raises the event if a
            // holder was set before.
            CurrentHolder = application.ProjectManager.CurrentProject?.Holder;
        }

        void ProjectWatcher_HolderChanged(object sender, HolderChangedEventArgs e)
        {
            CurrentHolder = application.ProjectManager.CurrentProject?.Holder;
        }

        private void OnHolderChanged()
        {
            EventHandler handler = CurrentHolderChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }


        private IHolderInfo currentHolder;

        public IHolderInfo CurrentHolder
        {
            get { return currentHolder; }
            private set
            {
                // Comparing interface-typed values uses reference equality, so the event fires
                // only when a different instance is assigned, not for an equal but separate
                // object.
                if (currentHolder != value)
                {
                    currentHolder = value;
                    OnHolderChanged();
                }
            }
        }


        public event EventHandler CurrentHolderChanged;
    }
}
