/*
 * Tests ApplicationService, the plug-in facing layer over the host application, against a fresh
 * TestHost to which each test's service is passed through host.Wire. The tests drive the host
 * (open, save, clear the project, close) and record which service events fire and in what order,
 * and check that an exception from one handler is written to Trace without stopping the handlers
 * after it. Other tests cover the disk space and settings pass-throughs, the duplicate checks on
 * state sequences, and how ProjectManagerService mirrors a ProjectHistory list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class ApplicationServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own host, which
        /// Dispose releases.
        /// </summary>
        private readonly TestHost host = new TestHost();
        private readonly ApplicationService service;

        public ApplicationServiceTests()
        {
            service = new ApplicationService(host.Application);
            host.Wire(service);
        }

        public void Dispose()
        {
            host.Dispose();
        }

        [Fact]
        public void PluginsHearOfProjectsSavesAndClosing()
        {
            var heard = new List<string>();
            service.CurrentProjectChanging += (s, e) => heard.Add("changing");
            // Records whether CurrentProject equals an adapter for the host project at the moment
            // the event runs, so the expected "changed True" shows the property is already updated
            // when CurrentProjectChanged is raised.
            service.CurrentProjectChanged += (s, e) => heard.Add("changed " + (service.CurrentProject == Adapters.CreateAdapter(host.Project)));
            service.CurrentProjectWillBeSaved += (s, e) => heard.Add("will be saved");
            service.CurrentProjectHasBeenSaved += (s, e) => heard.Add("saved");
            service.Closing += (s, e) => heard.Add("closing");

            host.Open();
            host.Application.ProjectManager.Save();
            // Clearing the project is a second change and raises changing and changed again, this
            // time with CurrentProject no longer matching the host project.
            host.Application.ProjectManager.CurrentProject = null;
            host.Application.Close();

            Assert.Equal(new[] { "changing", "changed True", "will be saved", "saved", "changing", "changed False", "closing" }, heard);
            Assert.Null(service.CurrentProject);
            Assert.Equal(new Version(2, 5), service.Version);
        }

        [Fact]
        public void AThrowingHandlerIsLoggedAndDoesNotStopTheOthers()
        {
            var log = new StringTraceListener();
            // The listener is global to the process, so it is removed before the asserts run; a
            // failing assert then cannot leave it attached for other tests.
            Trace.Listeners.Add(log);
            bool reached = false;
            // The first handler throws; the second must still run, and the exception text must
            // reach the trace log.
            service.Closing += (s, e) => { throw new InvalidOperationException("plug-in failure"); };
            service.Closing += (s, e) => reached = true;

            host.Application.Close();

            Trace.Listeners.Remove(log);
            Assert.True(reached);
            Assert.Contains("plug-in failure", log.Text);
        }

        [Fact]
        public void DiskSpaceAndSettingsComeFromTheApplication()
        {
            // Before any project is open the reported space is 0; after opening it must be
            // positive.
            Assert.Equal(0, service.GetAvailableDiskSpace());

            host.Open();

            Assert.True(service.GetAvailableDiskSpace() > 0);
            // Assert.Same requires the very object the configuration manager holds, not an equal
            // copy.
            Assert.Same(host.Application.ConfigurationManager.GetSettings<IStitchingSettings>(), service.GetSettings<IStitchingSettings>());
        }

        [Fact]
        public void StateSequencesAreHeldOnce()
        {
            var sequence = new Sequence();

            service.AddStateSequence(sequence);

            // A second add of the same sequence throws, and so does removing one that is no longer
            // held, so each sequence is kept once.
            Assert.Throws<ArgumentException>(() => service.AddStateSequence(sequence));

            service.RemoveStateSequence(sequence);

            Assert.Throws<ArgumentException>(() => service.RemoveStateSequence(sequence));
        }

        [Fact]
        public void RecentProjectsMirrorTheHistoryOncePerGuid()
        {
            var history = new ProjectHistory();
            var old = new ProjectInfo { Guid = Guid.NewGuid(), DisplayName = "Old" };
            history.Projects.Add(old);
            // The history holds two entries with the same Guid before the service is built from
            // it.
            history.Projects.Add(new ProjectInfo { Guid = old.Guid });
            var projects = new ProjectManagerService(history);
            var added = new ProjectInfo { Guid = Guid.NewGuid(), DisplayName = "New" };

            history.Projects.Add(added);
            history.Projects.Add(new ProjectInfo { Guid = added.Guid });

            // The later-added project comes first and each Guid appears once, although the history
            // holds two entries of each.
            Assert.Equal(new[] { added.Guid, old.Guid }, projects.Projects.Select(p => p.Guid));
            // The display name comes from the first entry of that Guid ("New"), not from the
            // unnamed duplicate.
            Assert.Equal("New", ((ProjectInfoAdapter)projects.Projects[0]).DisplayName);

            // Only the first entry with the old Guid leaves the history; its duplicate stays, yet
            // the mirror drops that Guid entirely.
            history.Projects.Remove(old);

            Assert.Equal(new[] { added.Guid }, projects.Projects.Select(p => p.Guid));

            // The history is now the old duplicate, added and added's duplicate; moving added to
            // the front changes no membership, so the mirror stays as it was and the old Guid does
            // not come back.
            history.Projects.Move(1, 0);

            Assert.Equal(new[] { added.Guid }, projects.Projects.Select(p => p.Guid));

            history.Projects.Clear();

            Assert.Empty(projects.Projects);
        }

        /// <summary>
        /// The smallest possible sequence: States gives a new empty list on each read and
        /// WantsToStart is never raised; only its identity matters to the add and remove checks.
        /// </summary>
        private class Sequence : IApplicationStateSequence
        {
            public IList<IApplicationState> States
            {
                get { return new List<IApplicationState>(); }
            }

            public event EventHandler<ApplicationDataEventArgs> WantsToStart;
        }
    }
}
