/*
 * Tests the job task service on a host project. Tasks are filed under a layer whether they are
 * added with the project layer or with its adapter. State changes are reported per layer, together
 * with whether any task there still runs. Making another project current empties the per-layer
 * lists. xUnit builds a new instance of this class for each test, so each test gets its own host
 * and service.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Interfaces;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class JobTaskServiceTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly JobTaskService service;

        public JobTaskServiceTests()
        {
            // The service is created before Open, so it already exists when the current project is
            // first set.
            service = new JobTaskService(host.Application);
            host.Open();
        }

        public void Dispose()
        {
            host.Dispose();
        }

        [Fact]
        public void TasksAreKeptPerLayerAndReportWhetherAnyRuns()
        {
            var changed = new List<Guid>();
            var running = new List<bool>();
            service.JobTaskCollectionChanged += (s, e) => changed.Add(e.LayerGuid);
            service.JobTaskStateChanged += (s, e) => { Assert.Equal(host.TileLayer.Guid, e.LayerGuid); running.Add(e.TasksRunning); };
            var first = (JobTask)service.CreateTask();
            var second = (JobTask)service.CreateTask();

            service.AddBackgroundLayerTask(host.TileLayer, first);
            // Adding through the adapter must land in the same list as adding the raw layer. That
            // is why both Guids collected below are the tile layer's.
            service.AddBackgroundLayerTask(Adapters.CreateAdapter(host.TileLayer), second);
            first.State = JobState.Started;
            second.State = JobState.Started;
            first.State = JobState.Idle;
            second.State = JobState.Idle;

            Assert.Equal(new[] { host.TileLayer.Guid, host.TileLayer.Guid }, changed);
            // Trace: first starts (true), second starts (true), first goes idle while second still
            // runs (true), then second goes idle (false). That gives four state events.
            Assert.Equal(new[] { true, true, true, false }, running);
            Assert.Equal(new[] { first, second }, service.GetBackgroundLayerTasks(host.TileLayer));
            // A layer that never had a task yields an empty sequence, not null.
            Assert.Empty(service.GetBackgroundLayerTasks(host.Scans));

            service.RemoveBackgroundTask(first);

            Assert.Equal(new[] { second }, service.GetBackgroundLayerTasks(Adapters.CreateAdapter(host.TileLayer)));
        }

        [Fact]
        public void OpeningAnotherProjectForgetsThePreviousProjectsTasks()
        {
            service.AddBackgroundLayerTask(host.TileLayer, service.CreateTask());
            var changed = new List<Guid>();
            service.JobTaskCollectionChanged += (s, e) => changed.Add(e.LayerGuid);

            // Replacing the current project raises a single collection change carrying Guid.Empty,
            // because the reset is not tied to one layer.
            host.Application.ProjectManager.CurrentProject = TestHost.NewProject(System.IO.Path.Combine(host.Folder, "Other"));

            Assert.Empty(service.GetBackgroundLayerTasks(host.TileLayer));
            Assert.Equal(new[] { Guid.Empty }, changed);
        }
    }
}
