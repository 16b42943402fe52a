/*
 * Exposes a host ProjectInfo through IProjectInfo. Every property reads through to the wrapped
 * object on each access, so nothing is cached and later changes to it show through. The debugger
 * shows each instance by DisplayName and Guid.
 */
using System;

using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    [System.Diagnostics.DebuggerDisplay("{DisplayName}, Guid: {Guid}")]
    public class ProjectInfoAdapter : IProjectInfo
    {
        private Rendario.Applications.Perseus.Interfaces.ProjectInfo projectInfo;

        public ProjectInfoAdapter(Rendario.Applications.Perseus.Interfaces.ProjectInfo projectInfo)
        {
            // The reference is stored without a null check, so a null here makes every property
            // throw on access.
            this.projectInfo = projectInfo;
        }

        public string Description
        {
            get { return projectInfo.Description; }
        }

        public string DisplayName
        {
            get { return projectInfo.DisplayName; }
        }

        public Guid Guid
        {
            get { return projectInfo.Guid; }
        }

        public string FileSystemLocation
        {
            get { return projectInfo.FileSystemLocation; }
        }
    }
}
