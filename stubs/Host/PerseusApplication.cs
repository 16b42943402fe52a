// Stand-in for the desktop application that hosts the services (it is not rebuilt): it creates the
// managers below and hands them to the services through IPerseusApplication. State is kept and
// events are raised from the project model's changes; nothing is canned.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Host
{
    public class PerseusApplication : IPerseusApplication
    {
        public PerseusApplication(Version version)
        {
            ServiceContainer = new ServiceContainer();
            ProjectWatcher = new ProjectWatcher();
            ProjectManager = new ProjectManager(ProjectWatcher);
            ConfigurationManager = new ConfigurationManager();
            PluginContainer = new PluginContainer();
            JobDirector = new JobDirector();
            TileLayerManager = new TileLayerManager();
            ImagePyramidManager = new ImagePyramidManager(ProjectManager);
            StitchManager = new StitchManager();
            PerseusApplicationInfo = new PerseusApplicationInfo(version);
        }

        public ServiceContainer ServiceContainer { get; private set; }

        public ProjectManager ProjectManager { get; private set; }

        public ProjectWatcher ProjectWatcher { get; private set; }

        public PluginContainer PluginContainer { get; private set; }

        public JobDirector JobDirector { get; private set; }

        public IConfigurationManager ConfigurationManager { get; private set; }

        public Interfaces.ITileLayerManager TileLayerManager { get; private set; }

        public IImagePyramidManager ImagePyramidManager { get; private set; }

        public IStitchManager StitchManager { get; private set; }

        public PerseusApplicationInfo PerseusApplicationInfo { get; private set; }

        IServiceFactory IPerseusApplication.ServiceContainer { get { return ServiceContainer; } }

        IProjectManager IPerseusApplication.ProjectManager { get { return ProjectManager; } }

        IProjectWatcher IPerseusApplication.ProjectWatcher { get { return ProjectWatcher; } }

        IPluginContainer IPerseusApplication.PluginContainer { get { return PluginContainer; } }

        IJobDirector IPerseusApplication.JobDirector { get { return JobDirector; } }

        /// <summary>
        /// Closes the application: raises Closing.
        /// </summary>
        public void Close()
        {
            var handler = Closing;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        public event EventHandler Closing;
    }

    /// <summary>
    /// The services the host registers, each under every interface it implements.
    /// </summary>
    public class ServiceContainer : IServiceFactory
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// Registers every service, then calls each one's Initialize(), if it has one.
        /// </summary>
        public void Start(params object[] servicesToStart)
        {
            foreach (object service in servicesToStart)
            {
                foreach (Type type in service.GetType().GetInterfaces())
                {
                    services[type] = service;
                }
            }
            foreach (object service in servicesToStart)
            {
                var initialize = service.GetType().GetMethod("Initialize", Type.EmptyTypes);
                if (initialize != null)
                    initialize.Invoke(service, null);
            }
        }

        public T GetService<T>()
        {
            object service;
            return services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }

    /// <summary>
    /// One settings object per settings type for the application's life; a settings interface is
    /// served by the stand-in class that implements it.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        private static readonly Dictionary<Type, Type> Implementations = new Dictionary<Type, Type>
        {
            { typeof(INavigationSettings), typeof(NavigationSettings) },
            { typeof(IUserInterfaceSettings), typeof(UserInterfaceSettings) },
            { typeof(IStitchingSettings), typeof(StitchingSettings) }
        };

        private readonly Dictionary<Type, object> settings = new Dictionary<Type, object>();

        public T GetSettings<T>()
        {
            lock (settings)
            {
                object value;
                if (!settings.TryGetValue(typeof(T), out value))
                {
                    Type type;
                    value = Activator.CreateInstance(Implementations.TryGetValue(typeof(T), out type) ? type : typeof(T));
                    settings[typeof(T)] = value;
                }
                return (T)value;
            }
        }
    }

    public class NavigationSettings : INavigationSettings
    {
        public IList<TransformData> NavigationImageAlignment { get; set; }
    }

    public class UserInterfaceSettings : IUserInterfaceSettings
    {
        public bool TilesXYLocked { get; set; }

        public bool TileHFWLocked { get; set; }

        public bool TotalHFWLocked { get; set; }
    }

    public class StitchingSettings : IStitchingSettings
    {
        public bool Autostitch { get; set; }
    }

    /// <summary>
    /// The plug-in objects the host loaded, in the order registered; the current one of a kind is
    /// the one the host made current, else the first.
    /// </summary>
    public class PluginContainer : IPluginContainer
    {
        private readonly List<object> plugins = new List<object>();
        private readonly Dictionary<Type, object> current = new Dictionary<Type, object>();

        public void Register(object plugin)
        {
            plugins.Add(plugin);
        }

        public void SetCurrentService<T>(T plugin)
        {
            current[typeof(T)] = plugin;
        }

        public IEnumerable<T> GetServices<T>()
        {
            return plugins.OfType<T>().ToList();
        }

        public T GetCurrentService<T>()
        {
            object plugin;
            return current.TryGetValue(typeof(T), out plugin) ? (T)plugin : GetServices<T>().FirstOrDefault();
        }

        public Plugin.Interfaces.ITileLayerManager GetTileLayerManager(ITileLayer tileLayer)
        {
            return GetServices<Plugin.Interfaces.ITileLayerManager>().FirstOrDefault(m => m.PluginGuid == tileLayer.PluginGuid);
        }
    }

    public class JobDirector : IJobDirector
    {
        public JobState State { get; private set; }

        public void Start()
        {
            State = JobState.Started;
        }

        public void Stop()
        {
            State = JobState.Idle;
        }
    }

    /// <summary>
    /// The licence manager of this stand-in licenses no option.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        public bool IsLicensed(LicensingOption option)
        {
            return false;
        }
    }

    public class ProjectHistory : IProjectHistory
    {
        private readonly ObservableCollection<ProjectInfo> projects = new ObservableCollection<ProjectInfo>();

        public ObservableCollection<ProjectInfo> Projects
        {
            get { return projects; }
        }
    }
}
