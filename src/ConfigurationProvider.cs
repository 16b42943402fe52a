/*
 * Stores and loads per-plugin data as files named after the plugin's Guid with a .data extension,
 * in three scopes: global settings under a versioned folder of the common application data
 * directory, project data in the project folder, and layer data in a layer's metadata folder
 * inside the project. Initialize must run first so that settings from earlier minor versions are
 * copied into the current versioned folder. Every path is built by one of the Determine methods.
 * The public Get methods open streams with OpenOrCreate and return null on failure, while the
 * Store methods open with Create and rethrow on failure; the private Serialize and Deserialize
 * helpers close each stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RENDARIO.Applications.Common.Utils;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    public class ConfigurationProvider : IConfigurationProvider
    {
        /// <summary>
        /// Relative folder under the common application data directory; versioned subfolders such
        /// as 2.5 sit below it, and the folder itself is the last place searched for older settings
        /// files.
        /// </summary>
        private const string PerseusAppDataDir = "RENDARIO\\Maps";
        private const string PluginDataFolder = "PluginData";
        private readonly string appDataPath;
        /// <summary>
        /// Every data file is named as the plugin Guid in its default hyphenated text form followed
        /// by this extension.
        /// </summary>
        private readonly string extension = ".data";
        /// <summary>
        /// Only the project-based constructor keeps this 2.5 default; the other constructors
        /// overwrite it with the version they are given.
        /// </summary>
        private readonly Version appVersion = new Version(2, 5);
        /// <summary>
        /// Folder for the current major.minor version, e.g. version 2.5 gives appDataPath combined
        /// with 2.5; settings files are read from and written to here.
        /// </summary>
        private string perseusVersionAppDataDir;
        private readonly IProjectManager projectManager;
        /// <summary>
        /// When set, this project takes precedence over the project manager's current project in
        /// the Project property.
        /// </summary>
        private PerseusProject project;


        /// <summary>
        /// Binds the provider to one fixed project and stores no project manager, so Project
        /// resolves to the given project whenever it is non-null.
        /// </summary>
        public ConfigurationProvider(PerseusProject project)
        {
            this.project = project;
            appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PerseusAppDataDir);
            perseusVersionAppDataDir = Path.Combine(appDataPath, string.Format("{0}.{1}", appVersion.Major, appVersion.Minor));
        }

        /// <summary>
        /// Uses the common application data directory as the root; the version's Major and Minor
        /// pick the versioned settings folder.
        /// </summary>
        public ConfigurationProvider(IProjectManager projectManager, Version appVersion)
            : this(projectManager, appVersion, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), PerseusAppDataDir))
        {
        }

        /// <summary>
        /// Takes the settings root from the caller instead of the common application data
        /// directory.
        /// </summary>
        public ConfigurationProvider(IProjectManager projectManager, Version appVersion, string appDataPath)
        {
            this.projectManager = projectManager;
            this.appVersion = appVersion;
            this.appDataPath = appDataPath;
            perseusVersionAppDataDir = Path.Combine(appDataPath, string.Format("{0}.{1}", appVersion.Major, appVersion.Minor));
        }

        public void Initialize()
        {
            UpgradeIfNeeded();
        }

        /// <summary>
        /// Creates the current versioned folder, then copies plugin settings from earlier minor
        /// versions of the same major version and finally from the unversioned root. For 2.5 the
        /// search order is 2.4, 2.3, 2.2, 2.1, 2.0 and then the root; because an existing target is
        /// never overwritten, the first folder in that order holding a given Guid's file wins.
        /// Failures to create the folder or copy a file are logged and skipped rather than thrown.
        /// </summary>
        private void UpgradeIfNeeded()
        {
            if (!Directory.Exists(perseusVersionAppDataDir))
            {
                try
                {
                    Directory.CreateDirectory(perseusVersionAppDataDir);
                }
                catch (Exception e)
                {
                    Log.WriteException("Cannot create settings directory " + perseusVersionAppDataDir, "Developer2",  "ConfigurationProvider", e);
                }
            }

            List<string> dataDirsToSearch = new List<string>();

            // Counts down so newer minor versions are searched first; a Minor of 0 adds no
            // versioned folders, and only the root is searched.
            for (int i = appVersion.Minor - 1; i >= 0; i--)
            {
                dataDirsToSearch.Add(Path.Combine(appDataPath, string.Format("{0}.{1}", appVersion.Major, i)));
            }

            dataDirsToSearch.Add(appDataPath);

            foreach (string d in dataDirsToSearch)
            {

                if (Directory.Exists(d))
                {
                    // Only files directly in the folder are considered, so the versioned
                    // subfolders' files are not picked up again when the root is searched.
                    var settingsFiles = Directory.EnumerateFiles(d, "*" + extension, SearchOption.TopDirectoryOnly);

                    foreach (string settingsFile in settingsFiles)
                    {
                        var fileName = Path.GetFileNameWithoutExtension(settingsFile);
                        Guid pluginGuid;

                        // Files whose names are not Guids are ignored. The target name is rebuilt
                        // from the parsed Guid, so a source name in another Guid format, such as
                        // braced, is written in the hyphenated form the Determine methods use.
                        if (Guid.TryParse(fileName, out pluginGuid))
                        {
                            var targetFile = Path.Combine(perseusVersionAppDataDir, pluginGuid + extension);

                            // An existing file in the current version is kept, so repeated
                            // Initialize calls copy nothing new.
                            if (!File.Exists(targetFile))
                            {
                                try
                                {
                                    File.Copy(settingsFile, targetFile);

                                }
                                catch (Exception e)
                                {
                                    Log.WriteException("Cannot copy settings file to " + targetFile, "Developer2",  "ConfigurationProvider", e);
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the active project: the fixed project if given, otherwise whatever the project
        /// manager currently holds, so results can change between calls when projects switch.
        /// </summary>
        private PerseusProject Project
        {
            get
            {
                if (project != null)
                    return project;

                return projectManager.CurrentProject;
            }
        }

        private string DetermineSettingsPath(Guid pluginGuid)
        {
            return Path.Combine(perseusVersionAppDataDir, pluginGuid + extension);
        }

        /// <summary>
        /// An explicit projectPath replaces the current project's location as the root, so no
        /// current project is needed; without it, a missing project throws NoProjectException. The
        /// result is the root, then the layer's metadata location, then the Guid file name.
        /// </summary>
        private string DetermineLayerDataPath(Guid pluginGuid, ILayerPluginInfo layerPluginInfo, string projectPath = null)
        {
            string root;

            if (projectPath != null)
            {
                root = projectPath;
            }
            else
            {
                ThrowIfNoProject();
                root = Project.FileSystemLocation;
            }

            return Path.Combine(root, layerPluginInfo.MetaDataLocation, pluginGuid + extension);
        }

        private string DetermineProjectDataPath(Guid pluginGuid)
        {
            ThrowIfNoProject();
            return Path.Combine(Project.FileSystemLocation, pluginGuid + extension);
        }

        private void ThrowIfNoProject()
        {
            if (Project == null)
            {
                throw new NoProjectException();
            }
        }
        
        public Stream GetSettingsStream(Guid pluginGuid)
        {
            return GetSettingsStream(pluginGuid, FileMode.OpenOrCreate);
        }

        /// <summary>
        /// Settings streams sit in the versioned folder, which is created if missing. With Create
        /// the error is logged and rethrown so StoreSettings fails; any other mode logs and returns
        /// null, which GetSettings turns into default(T).
        /// </summary>
        private Stream GetSettingsStream(Guid pluginGuid, FileMode mode)
        {
            try
            {
                var settingsPath = DetermineSettingsPath(pluginGuid);
                Directory.CreateDirectory(Path.GetDirectoryName(settingsPath));

                return new FileStream(settingsPath, mode);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception thrown when trying to create settings stream", "Developer2",  "ConfigurationProvider", e);
                if (mode == FileMode.Create)
                    throw;
                return null;
            }
        }

        public Stream GetProjectDataStream(Guid pluginGuid)
        {
            return GetProjectDataStream(pluginGuid, FileMode.OpenOrCreate);
        }

        /// <summary>
        /// Same error handling as the settings stream; NoProjectException from a missing project is
        /// raised inside the try, so readers get null while Create rethrows it.
        /// </summary>
        private Stream GetProjectDataStream(Guid pluginGuid, FileMode mode)
        {
            try
            {
                var dataPath = DetermineProjectDataPath(pluginGuid);

                Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
                return new FileStream(dataPath, mode);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception thrown when trying to create project data stream", "Developer2",  "ConfigurationProvider", e);
                if (mode == FileMode.Create)
                    throw;
                return null;
            }
        }

        public Stream GetLayerDataStream(Guid pluginGuid, ILayerPluginInfo layerPluginInfo)
        {
            return GetLayerDataStream(pluginGuid, layerPluginInfo, FileMode.OpenOrCreate);
        }

        private Stream GetLayerDataStream(Guid pluginGuid, ILayerPluginInfo pluginInfo, FileMode mode)
        {
            try
            {
                var dataPath = DetermineLayerDataPath(pluginGuid, pluginInfo);

                // Modes that need an existing file return null instead of creating folders or an
                // empty file when no layer data exists yet.
                if (mode == FileMode.Open || mode == FileMode.Append || mode == FileMode.Truncate)
                {
                    if (File.Exists(dataPath))
                    {
                        return new FileStream(dataPath, mode);
                    }

                    return null;
                }

                // Creating modes make the metadata folder first, since FileStream does not create
                // directories.
                Directory.CreateDirectory(Path.GetDirectoryName(dataPath));
                return new FileStream(dataPath, mode);
            }
            catch (Exception e)
            {
                Log.WriteException("Exception thrown when trying to create layer data stream", "Developer2",  "ConfigurationProvider", e);
                if (mode == FileMode.Create)
                    throw;
                return null;
            }
        }

        /// <summary>
        /// Create truncates any earlier file, and because that mode rethrows open failures,
        /// Serialize is not handed a null stream.
        /// </summary>
        public void StoreSettings(Guid pluginGuid, object data)
        {
            Serialize(GetSettingsStream(pluginGuid, FileMode.Create), data);
        }

        public void StoreProjectData(Guid pluginGuid, object data)
        {
            Serialize(GetProjectDataStream(pluginGuid, FileMode.Create), data);
        }

        public void StoreLayerData(Guid pluginGuid, ILayerPluginInfo layerPluginInfo, object data)
        {
            Serialize(GetLayerDataStream(pluginGuid, layerPluginInfo, FileMode.Create), data);
        }

        /// <summary>
        /// Unlike the other overload, this one does not catch or log exceptions, and the root comes
        /// from projectPath instead of the current project.
        /// </summary>
        public void StoreLayerData(Guid pluginGuid, string projectPath, ILayerPluginInfo layerPluginInfo, object data)
        {
            var dataPath = DetermineLayerDataPath(pluginGuid, layerPluginInfo, projectPath);

            Directory.CreateDirectory(Path.GetDirectoryName(dataPath));

            using (Stream s = new FileStream(dataPath, FileMode.Create))
            {
                Serialize(s, data);
            }
        }

        /// <summary>
        /// OpenOrCreate means a missing settings file is created empty before being read; null from
        /// a failed open yields default(T).
        /// </summary>
        public T GetSettings<T>(Guid pluginGuid)
        {
            Stream s = GetSettingsStream(pluginGuid);

            if (s == null)
                return default(T);

            return Deserialize<T>(s);
        }

        public T GetProjectData<T>(Guid pluginGuid)
        {
            Stream s = GetProjectDataStream(pluginGuid);

            if (s == null)
                return default(T);

            return Deserialize<T>(s);
        }

        public T GetLayerData<T>(Guid pluginGuid, ILayerPluginInfo layerPluginInfo)
        {
            Stream s = GetLayerDataStream(pluginGuid, layerPluginInfo);

            if (s == null)
                return default(T);

            return Deserialize<T>(s);
        }

        /// <summary>
        /// Retrieves Plugin data folder within the project directory.
        /// </summary>
        /// <param name="pluginGuid">The Guid of the requesting Plugin</param>
        /// <returns>Path to the Plugin's data folder, whether the folder exists or not.</returns>
        public string GetPluginProjectFolder(Guid pluginGuid)
        {
            ThrowIfNoProject();
            
            return GetPluginProjectFolder(Project.FileSystemLocation, pluginGuid);
        }

        /// <summary>
        /// Retrieves Plugin data folder within the project directory.
        /// </summary>
        /// <param name="projectFileSystemLocation">The project's location on disk</param>
        /// <param name="pluginGuid">The Guid of the requesting Plugin</param>
        /// <returns>Path to the Plugin's data folder, whether the folder exists or not.</returns>
        public string GetPluginProjectFolder(string projectFileSystemLocation, Guid pluginGuid)
        {
            // For example, a project location combined with PluginData and then the Guid's
            // hyphenated text gives one subfolder per plugin.
            var pluginDataFolder = Path.Combine(projectFileSystemLocation, PluginDataFolder);

            return Path.Combine(pluginDataFolder, pluginGuid.ToString());
        }

        /// <summary>
        /// Takes ownership of the stream and disposes it after reading, so callers must not use it
        /// afterwards.
        /// </summary>
        private T Deserialize<T>(Stream s)
        {
            T result;

            //Closes stream
            using (s)
            {
                result = DataContractSerializer.DeserializeWithBinaryFallback<T>(s);
            }

            return result;
        }

        /// <summary>
        /// Also owns the stream it is given and disposes it once the data is written.
        /// </summary>
        private void Serialize(Stream s, object data)
        {
            //Closes stream
            using (s)
            {
                DataContractSerializer.Serialize(s, data);
            }
        }

        /// <summary>
        /// A missing file is skipped rather than reported, but a missing current project still
        /// throws NoProjectException from the path lookup, which is outside any try.
        /// </summary>
        public void DeleteLayerData(Guid pluginGuid, ILayerPluginInfo layerPluginInfo)
        {
            var dataPath = DetermineLayerDataPath(pluginGuid, layerPluginInfo);

            if (File.Exists(dataPath))
            {
                File.Delete(dataPath);
            }
        }

        public void DeleteProjectData(Guid pluginGuid)
        {
            var dataPath = DetermineProjectDataPath(pluginGuid);

            if (File.Exists(dataPath))
            {
                File.Delete(dataPath);
            }
        }

        /// <summary>
        /// Settings deletion needs no project because the path depends only on the versioned
        /// folder.
        /// </summary>
        public void DeleteSettings(Guid pluginGuid)
        {
            var dataPath = DetermineSettingsPath(pluginGuid);

            if (File.Exists(dataPath))
            {
                File.Delete(dataPath);
            }
        }
    }
}
