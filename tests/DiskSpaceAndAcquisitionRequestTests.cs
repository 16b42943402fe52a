/*
 * Tests DiskSpaceMonitor, which reacts to tiles being marked acquired, and
 * AcquisitionRequestService, which hands requested layer Guids to whatever delegate is assigned.
 * The monitor is expected to act only while the job director runs: then it stops the job and
 * prompts through the MessageService.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class DiskSpaceAndAcquisitionRequestTests : IDisposable
    {
        private readonly TestHost host = new TestHost();

        public void Dispose()
        {
            host.Dispose();
        }

        [Fact]
        public void AnAcquiredTileWithTooLittleSpaceStopsTheRunningJob()
        {
            var messages = new MessageService();
            host.Wire(new DiskSpaceMonitor(host.Application), messages);
            host.Open();
            var shown = new ManualResetEvent(false);
            MessagePromptEventArgs message = null;
            messages.MessagePromted += (s, e) => { message = e; shown.Set(); };

            // With the job idle an acquired tile must raise no prompt; the 200 ms pause gives a
            // prompt raised on another thread time to appear.
            host.TileLayer.Tiles[0, 0].Acquired = true;
            Thread.Sleep(200);
            Assert.False(shown.WaitOne(0));

            host.Application.JobDirector.Start();
            host.TileLayer.Tiles[1, 0].Acquired = true;

            // Acquiring during a running job must prompt within 10 s, leave the director Idle and
            // start with the low disk space text.
            Assert.True(shown.WaitOne(TimeSpan.FromSeconds(10)));
            Assert.Equal(JobState.Idle, host.Application.JobDirector.State);
            Assert.StartsWith("Job stopped due to low disk space.", message.Message);
        }

        [Fact]
        public void AcquisitionRequestsReachTheAssignedHandler()
        {
            var service = new AcquisitionRequestService();
            var layers = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // A request made before any handler is assigned must not throw; only the later one
            // reaches the handler, which gets the same array instance.
            service.RequestAcquisition(layers);
            IEnumerable<Guid> requested = null;
            service.AcquisitionRequested = (s, e) => requested = e.Data;

            service.RequestAcquisition(layers);

            Assert.Same(layers, requested);
        }
    }
}
