/*
 * Tests HolderDefinitionService and HolderService with two in-memory holder plug-ins registered in
 * the host's plug-in container. Project definitions are stored under Holder\StoredDefinitions with
 * one folder per provider Guid; local calibrations go through the provider's stream methods into
 * the folder DetermineCalibrationFolderPath names for the holder and provider. When no provider
 * Guid is passed, the service asks the current IHolderProvider, which the tests expect to be the
 * first one registered until SetCurrentService picks another. A message is shown only when a
 * calibration cannot be read at all. The HolderService tests count CurrentHolderChanged as the
 * project and its holder change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using RENDARIO.Applications.Common.Utils;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class HolderTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly HolderDefinitionService service;
        private readonly MessageService messages = new MessageService();
        /// <summary>
        /// Two providers, of which tests give data only to the first; the empty second shows that
        /// lookups go by provider Guid.
        /// </summary>
        private readonly TestHolderProvider first = new TestHolderProvider(), second = new TestHolderProvider();
        private readonly Holder holder = new Holder { Name = "Slide", HolderGuid = Guid.NewGuid() };
        private readonly List<string> shown = new List<string>();

        public HolderTests()
        {
            service = new HolderDefinitionService(host.Application, Path.Combine(host.Folder, "AppData"));
            host.Wire(service, messages);
            host.Application.PluginContainer.Register(first);
            host.Application.PluginContainer.Register(second);
            // Collects every prompt's text so tests can count how many failures were reported.
            messages.MessagePromted += (s, e) => shown.Add(e.Message);
        }

        public void Dispose()
        {
            // Removes any calibration a test left for this holder with the first provider before
            // the host is released.
            service.DeletePluginLocalCalibration(holder, first.PluginGuid);
            host.Dispose();
        }

        [Fact]
        public void DefinitionsAreStoredInTheProjectPerProvider()
        {
            // The definition exists only in memory; saving makes the provider write it as
            // definition.txt in its storage folder.
            first.Definitions[holder.HolderGuid] = new TestDefinition("first");

            service.SavePluginHolderDefinitions(holder, host.Folder);

            string stored = Path.Combine(host.Folder, "Holder", "StoredDefinitions");
            // Only the provider that has a definition for this holder gets a folder, named by its
            // PluginGuid.
            Assert.Equal(new[] { first.PluginGuid.ToString() }, Directory.GetDirectories(stored).Select(Path.GetFileName));
            // Without a Guid the load goes to the current provider (the first), which reads
            // definition.txt back.
            Assert.Equal("first", ((TestDefinition)service.LoadPluginHolderDefinition(host.Folder, holder)).Text);
            Assert.Null(service.LoadPluginHolderDefinition(host.Folder, holder, second.PluginGuid));
            // An unknown provider Guid gives null rather than an exception.
            Assert.Null(service.LoadPluginHolderDefinition(host.Folder, holder, Guid.NewGuid()));

            host.Application.PluginContainer.SetCurrentService<IHolderProvider>(second);
            // With the second provider current, the default load finds nothing, although the first
            // provider's folder still exists.
            Assert.Null(service.LoadPluginHolderDefinition(host.Folder, holder));

            service.DeleteProjectHolderContent(host.Folder);

            Assert.False(Directory.Exists(Path.Combine(host.Folder, "Holder")));
        }

        [Fact]
        public void WithNoProviderNoDefinitionLoads()
        {
            // A bare application with no plug-ins registered: loading gives null and the file list
            // is empty, with no exception.
            var application = new Host.PerseusApplication(new Version(2, 5));
            var alone = new HolderDefinitionService(application, host.Folder);

            Assert.Null(alone.LoadPluginHolderDefinition(host.Folder, holder));
            Assert.Empty(alone.GetHolderDefinitionFiles());
        }

        [Fact]
        public void LocalCalibrationsRoundTripThroughTheProvidersStreams()
        {
            // Saved through the current provider's stream writer; its reader accepts only the text
            // "calibrated", so this one round trips.
            service.SavePluginLocalCalibration(holder, new TestDefinition("calibrated"));

            Assert.Equal("calibrated", ((TestDefinition)service.LoadPluginLocalCalibration(holder)).Text);
            Assert.Null(service.LoadPluginLocalCalibration(holder, second.PluginGuid));

            service.DeletePluginLocalCalibration(holder);

            Assert.Null(service.LoadPluginLocalCalibration(holder, first.PluginGuid));
            // Neither the normal round trip nor the missing calibration of the second provider
            // raises a message.
            Assert.Empty(shown);
        }

        [Fact]
        public void AnUnreadableCalibrationFallsBackToTheLocalDefinition()
        {
            // The provider cannot read "unreadable", and the file is not a LocalHolderDefinition
            // either, so the load gives null and shows one message.
            service.SavePluginLocalCalibration(holder, new TestDefinition("unreadable"), first.PluginGuid);
            Assert.Null(service.LoadPluginLocalCalibration(holder));
            Assert.Single(shown);

            // Replaces the calibration file with a data-contract LocalHolderDefinition; the
            // provider still fails on it, but the service now falls back to that type, and no
            // second message appears.
            string file = Path.Combine(HolderManager.HolderManager.DetermineCalibrationFolderPath(holder, first.PluginGuid), "Calibration.dat");
            using (var stream = File.Create(file))
            {
                DataContractSerializer.Serialize(stream, new LocalHolderDefinition());
            }

            Assert.IsType<LocalHolderDefinition>(service.LoadPluginLocalCalibration(holder));
            Assert.Single(shown);
        }

        [Fact]
        public void LocalOffsetsRoundTripAMatrix()
        {
            // Identity with a translation of 2.5 and -3; Matrix is a struct, so Equal compares the
            // values after the round trip.
            var offset = new Matrix(1, 0, 0, 1, 2.5, -3);

            service.SaveLocalOffset(holder, offset);

            Assert.Equal(offset, service.LoadLocalOffset(holder));

            service.DeleteLocalOffset(holder);

            // After the delete, the load gives null instead of a default matrix.
            Assert.Null(service.LoadLocalOffset(holder));
        }

        [Fact]
        public void DefinitionFilesOfEveryProviderAreJoined()
        {
            // Only the first provider has files; the second's Files is null, yet the joined list
            // holds just a.dat and b.dat, so a null list adds nothing.
            first.Files = new[] { "a.dat", "b.dat" };

            Assert.Equal(new[] { "a.dat", "b.dat" }, service.GetHolderDefinitionFiles());
        }

        [Fact]
        public void CurrentHolderFollowsTheProjectAndItsHolder()
        {
            var holders = new HolderService(host.Application);
            host.Wire(holders);
            int changes = 0;
            holders.CurrentHolderChanged += (s, e) => changes++;
            // The holder is set before the project opens; opening must make it current.
            host.Project.Holder = holder;

            host.Open();
            Assert.Same(holder, holders.CurrentHolder);

            var other = new Holder();
            // Swapping the holder on the open project updates CurrentHolder at once.
            host.Project.Holder = other;
            Assert.Same(other, holders.CurrentHolder);

            host.Application.ProjectManager.CurrentProject = TestHost.NewProject(Path.Combine(host.Folder, "Other"));
            Assert.Null(holders.CurrentHolder);
            // Three changes: opening, the holder swap and the swap to a project without a holder.
            Assert.Equal(3, changes);

            // Setting null on a project whose holder is already null raises no further change.
            host.Application.ProjectManager.CurrentProject.Holder = null;
            Assert.Equal(3, changes);
        }

        [Fact]
        public void ClosingTheProjectClearsTheCurrentHolder()
        {
            var holders = new HolderService(host.Application);
            host.Wire(holders);
            host.Project.Holder = holder;
            host.Open();
            int changes = 0;
            holders.CurrentHolderChanged += (s, e) => changes++;

            // Closing the project is a single change, to null.
            host.Application.ProjectManager.CurrentProject = null;

            Assert.Null(holders.CurrentHolder);
            Assert.Equal(1, changes);
        }

        private class Holder : IHolderInfo
        {
            public string Name { get; set; }

            public Guid HolderGuid { get; set; }
        }

        private class TestDefinition : IHolderDefinition
        {
            public TestDefinition(string text)
            {
                Text = text;
            }

            public string Text { get; private set; }
        }

        /// <summary>
        /// A holder plug-in: keeps its definitions in memory and writes them as text; it cannot
        /// read a definition whose text is "unreadable".
        /// </summary>
        private class TestHolderProvider : IHolderProvider, IHolderAcquisition
        {
            /// <summary>
            /// In-memory definitions keyed by holder Guid; GetHolderDefinition falls back to them
            /// when no file is stored.
            /// </summary>
            public readonly Dictionary<Guid, TestDefinition> Definitions = new Dictionary<Guid, TestDefinition>();

            public TestHolderProvider()
            {
                PluginGuid = Guid.NewGuid();
            }

            public Guid PluginGuid { get; private set; }

            public IEnumerable<string> Files { get; set; }

            public IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, string storagePath)
            {
                // A definition.txt in the storage folder wins over the in-memory entry; with
                // neither present the result is null.
                string file = Path.Combine(storagePath, "definition.txt");
                TestDefinition definition;
                Definitions.TryGetValue(holderInfo.HolderGuid, out definition);
                return File.Exists(file) ? new TestDefinition(File.ReadAllText(file)) : definition;
            }

            public void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition definition, string storagePath)
            {
                File.WriteAllText(Path.Combine(storagePath, "definition.txt"), ((TestDefinition)definition).Text);
            }

            /// <summary>
            /// Any text other than "calibrated" throws InvalidDataException, which is what the
            /// unreadable-calibration test relies on.
            /// </summary>
            public IHolderDefinition GetHolderDefinition(IHolderInfo holderInfo, Stream stream)
            {
                string text = new StreamReader(stream).ReadToEnd();
                if (text != "calibrated")
                    throw new InvalidDataException(text);
                return new TestDefinition(text);
            }

            public void SaveHolderDefinition(IHolderInfo holderInfo, IHolderDefinition definition, Stream stream)
            {
                // The writer is flushed but not disposed, so the stream the service passed in
                // stays open for the service to close.
                var writer = new StreamWriter(stream);
                writer.Write(((TestDefinition)definition).Text);
                writer.Flush();
            }

            public IEnumerable<string> GetHolderDefinitionFiles()
            {
                // Null unless a test sets it.
                return Files;
            }
        }
    }
}
