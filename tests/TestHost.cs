/*
 * Builds an application with one registered TestPlugin for each test, plus a project in a new
 * temporary folder. Dispose deletes that folder. The project is created but not made current.
 * Tests call Wire to start services and then Open, so the services see the project arrive.
 * TestPlugin answers size estimates with whatever Acquired and Whole were set to.
 */
using System;
using System.IO;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Plugin.Services.Tests
{
    /// <summary>
    /// The stand-in application with a project in a new folder: a "Preview Layer" group and a
    /// "Scans" group holding a 3 x 2 tile layer of the test plug-in. Services are wired as the
    /// example wires them.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        public TestHost()
        {
            // A new Guid per host keeps each test's project in its own folder.
            Folder = Path.Combine(Path.GetTempPath(), "perseus-tests", Guid.NewGuid().ToString());
            Application = new PerseusApplication(new Version(2, 5));
            Plugin = new TestPlugin();
            Application.PluginContainer.Register(Plugin);
            Project = NewProject(Folder);
            // Index 1 is the Scans group, because NewProject adds the preview group first.
            Scans = Project.LayerGroups[1];
            // The layer is created through the tile layer manager, so it is tied to Plugin. The
            // tests treat the result as a grid of 3 columns by 2 rows.
            TileLayer = Application.TileLayerManager.CreateNewTileLayer(Plugin, Scans, "Scan", new PointLength(0, 0), 0, 2, 3, 0.5, null);
        }

        public string Folder { get; private set; }

        public PerseusApplication Application { get; private set; }

        public TestPlugin Plugin { get; private set; }

        public PerseusProject Project { get; private set; }

        public LayerGroup Scans { get; private set; }

        public TileLayer TileLayer { get; private set; }

        /// <summary>
        /// Also used to make a second project. It creates the folder and the two groups, and does
        /// not make the project current.
        /// </summary>
        public static PerseusProject NewProject(string folder)
        {
            Directory.CreateDirectory(folder);
            var project = new PerseusProject(folder);
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Preview Layer" });
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Scans" });
            return project;
        }

        public void Wire(params object[] services)
        {
            Application.ServiceContainer.Start(services);
        }

        public void Open()
        {
            Application.ProjectManager.CurrentProject = Project;
        }

        public void Dispose()
        {
            // The delete is recursive, so it also removes subfolders created under the folder,
            // such as Other.
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }
    }

    internal class TestPlugin : ITileLayerManager
    {
        public TestPlugin()
        {
            PluginGuid = Guid.NewGuid();
        }

        public Guid PluginGuid { get; private set; }

        public long Acquired { get; set; }

        public long Whole { get; set; }

        /// <summary>
        /// Ignores the layer and hands back the same configured totals on every call.
        /// </summary>
        public void EstimateDataSize(ITileLayer layer, ref long acquired, ref long whole)
        {
            acquired = Acquired;
            whole = Whole;
        }
    }
}
