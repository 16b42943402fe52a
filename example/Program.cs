/*
 * Main builds a project in the folder named by its one argument, registers one plug-in and starts
 * the host's services. It then uses the selection, image data and configuration services as a
 * plug-in would, and prints what each one returned. All services are created first and then handed
 * to the service container in a single Start call. Only after that is the project made current and
 * any service used. One Guid acts as the plug-in's identity and as the key under which its
 * settings are stored and read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;

namespace Example
{
    /// <summary>
    /// Does the host's part: creates the stand-in application, a project in the given folder and
    /// every service; then, as a plug-in would, selects a tile layer, files a raw image for one of
    /// its tiles and keeps its settings.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Identifies the example plug-in through ExamplePlugin.PluginGuid, and is also the key for
        /// StoreSettings and GetSettings in Main.
        /// </summary>
        private static readonly Guid PluginGuid = new Guid("0b8f6d2c-5e1a-4f3b-9c7d-2a4e6f8b0c1d");

        public static int Main(string[] args)
        {
            // Exactly one argument, the working folder, is accepted; any other count prints the
            // usage line and exits with 2.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Example.exe FOLDER");
                return 2;
            }
            // The path is made absolute, so the Project and AppData paths built from it do not
            // depend on the current directory. CreateDirectory does nothing if the folder already
            // exists.
            string folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);

            // The version given here reaches the configuration provider through
            // PerseusApplicationInfo.Version.
            var application = new PerseusApplication(new Version(2, 5));
            var plugin = new ExamplePlugin();
            // The plug-in is registered before the tile layer is created, so lookups among
            // registered plug-ins, such as one by plug-in Guid, can find it.
            application.PluginContainer.Register(plugin);

            var project = new PerseusProject(Path.Combine(folder, "Project"));
            // The project gets two groups; the tile layer is placed in the second one, Scans.
            project.LayerGroups.Add(new LayerGroup { DisplayName = "Preview Layer" });
            var scans = new LayerGroup { DisplayName = "Scans" };
            project.LayerGroups.Add(scans);
            TileLayer tileLayer = application.TileLayerManager.CreateNewTileLayer(plugin, scans, "Scan 1", new PointLength(0, 0), 0, 2, 3, 0.5, null);

            // This one lock service instance goes into the service list and is also handed to the
            // layer manager, so both see the same locks.
            var layerLocks = new LayerLockService();
            var selection = new SelectionService(application);
            var layers = new LayerManagerService(application, layerLocks);
            var imageData = new ImageDataService(application);
            var configuration = new ConfigurationProvider(application.ProjectManager, application.PerseusApplicationInfo.Version, Path.Combine(folder, "AppData"));
            var services = new List<object>
            {
                new AcquisitionRequestService(), new ApplicationService(application), configuration,
                new DiskSpaceMonitor(application), new DispatcherService { Dispatcher = Dispatcher.CurrentDispatcher },
                new HolderDefinitionService(application, Path.Combine(folder, "AppData")), new HolderService(application),
                imageData, new JobTaskService(application), layerLocks, new LayerTileLockService(), layers,
                new MessageService(), new ProjectManagerService(new ProjectHistory()), selection,
                new SelectionServiceHandler(application), new StitchingService(application), new SystemLockService(),
                new TileLayerCreationService(), new TileSetTemplatesService(application.TileLayerManager),
                new ViewerObjectsService(application), new ViewerService(application), new LicenseManager()
            };
            // The type Mono.Runtime exists only under Mono, so the WPF services are added only
            // when running on .NET.
            if (Type.GetType("Mono.Runtime") == null)
            {
                AddWpfServices(services, application);
            }
            // Start receives every service at once; the current project is set only afterwards.
            application.ServiceContainer.Start(services.ToArray());
            application.ProjectManager.CurrentProject = project;

            // As a plug-in: select the tile layer.
            selection.SelectLayer(layers.FindLayer(tileLayer.Guid));
            // CurrentLayer is a plug-in layer adapter. Casting it to LayerAdapter gives back the
            // project layer, whose display name here is Scan 1.
            Console.WriteLine("Selected layer: " + ((LayerAdapter)selection.CurrentLayer).Layer.DisplayName);

            // File a raw image for the tile at row 1, column 2.
            string rawImage = Path.Combine(folder, "raw.tif");
            // An 8 by 8 bitmap saved as TIFF serves as the raw image. Disposing the bitmap
            // releases the file before AddRawImage reads it.
            using (var bitmap = new Bitmap(8, 8))
            {
                bitmap.Save(rawImage, ImageFormat.Tiff);
            }
            imageData.AddRawImage(rawImage, tileLayer.Guid, 1, 2, 0, 0, 0, false);
            // The layer's raw data folder is located relative to the project's folder. Listing it
            // shows where the filed image ended up; GetFiles throws if that folder does not exist.
            foreach (string file in Directory.GetFiles(tileLayer.GetRawDataLocation(project.FileSystemLocation)))
            {
                Console.WriteLine("Raw image: " + file);
            }

            // Keep the plug-in's settings and read them back.
            configuration.StoreSettings(PluginGuid, new ExampleSettings { Exposure = 12.5, Objective = "20x" });
            // The settings are read back with the same Guid and type they were stored under.
            var settings = configuration.GetSettings<ExampleSettings>(PluginGuid);
            Console.WriteLine("Settings read back: exposure {0} ms, objective {1}", settings.Exposure, settings.Objective);
            return 0;
        }

        /// <summary>
        /// The services that need WPF; a method of their own, so that Mono never compiles it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddWpfServices(List<object> services, PerseusApplication application)
        {
            services.Add(new LayoutService(application));
            services.Add(new MenuPopulationService());
            services.Add(new UIPopulationService());
        }

        /// <summary>
        /// To the host this plug-in is only a Guid plus a data size estimate that leaves both
        /// counts as the caller passed them.
        /// </summary>
        private class ExamplePlugin : ITileLayerManager
        {
            public Guid PluginGuid
            {
                get { return Program.PluginGuid; }
            }

            public void EstimateDataSize(ITileLayer layer, ref long acquired, ref long whole)
            {
            }
        }
    }

    /// <summary>
    /// Both properties carry DataMember, so a data contract serializer writes and reads them; a
    /// property without the attribute would be skipped.
    /// </summary>
    [DataContract]
    public class ExampleSettings
    {
        [DataMember]
        public double Exposure { get; set; }

        [DataMember]
        public string Objective { get; set; }
    }
}
