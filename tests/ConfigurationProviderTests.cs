/*
 * Tests ConfigurationProvider, which stores each plug-in's data in a file named after the plug-in
 * Guid with a .data extension. Settings go into a version folder (2.5 here) under the app-data
 * folder given to the constructor, or under RENDARIO\Maps in the machine's common application data
 * folder when the provider is built from a project alone. Project data goes in the project folder
 * and layer data in the layer's metadata folder. The tests cover round trips in the data contract
 * and binary formats, repeated deletes, what happens with no open project, and how Initialize
 * carries older settings forward.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    public class ConfigurationProviderTests : IDisposable
    {
        private readonly TestHost host = new TestHost();
        private readonly string appData;
        private readonly ConfigurationProvider provider;
        /// <summary>
        /// A new Guid per test instance, so the file written to the machine-wide folder never meets
        /// a file from another test or run.
        /// </summary>
        private readonly Guid plugin = Guid.NewGuid();

        public ConfigurationProviderTests()
        {
            appData = Path.Combine(host.Folder, "AppData");
            provider = new ConfigurationProvider(host.Application.ProjectManager, new Version(2, 5), appData);
            host.Wire(provider);
        }

        public void Dispose()
        {
            host.Dispose();
        }

        private ILayerPluginInfo LayerInfo
        {
            // Builds a new adapter over the host's tile layer on each read, cast to the layer view
            // that the layer data methods take.
            get { return (ILayerPluginInfo)Adapters.CreateAdapter(host.TileLayer); }
        }

        [Fact]
        public void SettingsReadBackFromTheVersionFolder()
        {
            provider.StoreSettings(plugin, new Settings { Value = "kept" });

            Assert.Equal("kept", provider.GetSettings<Settings>(plugin).Value);
            Assert.True(File.Exists(Path.Combine(appData, "2.5", plugin + ".data")));

            // Overwrites the stored file with BinaryFormatter output; reading it back proves the
            // provider accepts binary-formatted files as well as the ones it writes, which is why
            // Settings carries both serialization attributes.
            using (var file = File.Create(Path.Combine(appData, "2.5", plugin + ".data")))
            {
                new BinaryFormatter().Serialize(file, new Settings { Value = "binary" });
            }
            Assert.Equal("binary", provider.GetSettings<Settings>(plugin).Value);

            provider.DeleteSettings(plugin);
            // A second delete of a file that is already gone must not throw.
            provider.DeleteSettings(plugin);

            Assert.False(File.Exists(Path.Combine(appData, "2.5", plugin + ".data")));

            // Built from the project alone, the provider writes to the common application data
            // folder, still under a 2.5 version folder.
            var shared = new ConfigurationProvider(host.Project);
            shared.StoreSettings(plugin, new Settings { Value = "shared" });

            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RENDARIO\\Maps", "2.5", plugin + ".data")));
            // This file lies outside the test's own folder, so the test deletes it itself.
            shared.DeleteSettings(plugin);
        }

        [Fact]
        public void ProjectAndLayerDataLiveInTheProject()
        {
            host.Open();
            // Layer data sits under the project folder joined with the layer's MetaDataLocation,
            // in a file named from the plug-in Guid.
            string layerFile = Path.Combine(host.Folder, host.TileLayer.MetaDataLocation, plugin + ".data");

            provider.StoreProjectData(plugin, new Settings { Value = "project" });
            provider.StoreLayerData(plugin, LayerInfo, new Settings { Value = "layer" });

            Assert.Equal("project", provider.GetProjectData<Settings>(plugin).Value);
            Assert.Equal("layer", provider.GetLayerData<Settings>(plugin, LayerInfo).Value);
            Assert.True(File.Exists(Path.Combine(host.Folder, plugin + ".data")));
            Assert.True(File.Exists(layerFile));
            // Each plug-in gets its own PluginData\<guid> folder inside the project folder.
            Assert.Equal(Path.Combine(host.Folder, "PluginData", plugin.ToString()), provider.GetPluginProjectFolder(plugin));

            provider.DeleteProjectData(plugin);
            provider.DeleteLayerData(plugin, LayerInfo);
            // A second delete of the layer data must not throw either.
            provider.DeleteLayerData(plugin, LayerInfo);

            Assert.False(File.Exists(Path.Combine(host.Folder, plugin + ".data")));
            Assert.False(File.Exists(layerFile));
        }

        [Fact]
        public void LayerDataCanBeStoredIntoAnotherProjectsFolder()
        {
            string other = Path.Combine(host.Folder, "Other");

            // No project is open in this test; the overload that takes an explicit project folder
            // writes beneath that folder's copy of the layer's metadata path.
            provider.StoreLayerData(plugin, other, LayerInfo, new Settings { Value = "elsewhere" });

            Assert.True(File.Exists(Path.Combine(other, host.TileLayer.MetaDataLocation, plugin + ".data")));
        }

        [Fact]
        public void WithNoProjectDataReadsAsDefaultAndTheRestThrows()
        {
            // With no project open, reads give null (the default for a class) while deletes and
            // the folder lookup throw NoProjectException.
            Assert.Null(provider.GetProjectData<Settings>(plugin));
            Assert.Null(provider.GetLayerData<Settings>(plugin, LayerInfo));
            Assert.Throws<NoProjectException>(() => provider.DeleteProjectData(plugin));
            Assert.Throws<NoProjectException>(() => provider.DeleteLayerData(plugin, LayerInfo));
            Assert.Throws<NoProjectException>(() => provider.GetPluginProjectFolder(plugin));
        }

        [Fact]
        public void InitializeCopiesOlderSettingsWithoutOverwriting()
        {
            // fromOld exists in both 2.3 and 2.4, fromRoot only loose in the app-data folder, and
            // current both loose and already in 2.5; other.data does not have a Guid name.
            Guid fromOld = Guid.NewGuid(), fromRoot = Guid.NewGuid(), current = Guid.NewGuid();
            Directory.CreateDirectory(Path.Combine(appData, "2.3"));
            Directory.CreateDirectory(Path.Combine(appData, "2.4"));
            File.WriteAllText(Path.Combine(appData, "2.3", fromOld + ".data"), "2.3");
            File.WriteAllText(Path.Combine(appData, "2.4", fromOld + ".data"), "2.4");
            File.WriteAllText(Path.Combine(appData, fromRoot + ".data"), "root");
            File.WriteAllText(Path.Combine(appData, current + ".data"), "root");
            File.WriteAllText(Path.Combine(appData, "other.data"), "other");
            File.WriteAllText(Path.Combine(appData, "2.5", current + ".data"), "2.5");

            provider.Initialize();

            // The newest older version wins: 2.4's copy is taken over 2.3's.
            Assert.Equal("2.4", File.ReadAllText(Path.Combine(appData, "2.5", fromOld + ".data")));
            // Loose files in the app-data folder are copied into the version folder as well.
            Assert.Equal("root", File.ReadAllText(Path.Combine(appData, "2.5", fromRoot + ".data")));
            // A file already in 2.5 keeps its content and is not overwritten by the loose one.
            Assert.Equal("2.5", File.ReadAllText(Path.Combine(appData, "2.5", current + ".data")));
            // Files whose names are not Guids are not copied.
            Assert.False(File.Exists(Path.Combine(appData, "2.5", "other.data")));
        }

        /// <summary>
        /// Both attributes are needed: the provider's own writes and the BinaryFormatter overwrite
        /// in the first test serialize this same type.
        /// </summary>
        [Serializable]
        [DataContract]
        public class Settings
        {
            [DataMember]
            public string Value { get; set; }
        }
    }
}
