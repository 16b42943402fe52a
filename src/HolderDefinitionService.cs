using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    using Rendario.Applications.Common;
    using Rendario.Applications.Perseus.HolderManager;
    using Rendario.Applications.Perseus.Plugin.Interfaces;
    using Rendario.Logging;
    using RENDARIO.Applications.Common.Utils;
    using System.Windows.Media;
    using IMessageService = Rendario.Applications.Perseus.Plugin.Interfaces.Services.IMessageService;

    /// <summary>
	/// Service for loading, saving and deleting holder definitions, local calibrations and local offsets.
	/// </summary>
	public class HolderDefinitionService : IHolderDefinitonManager
    {
        private const string ProjectHolderDirectoryName = "Holder";
        private const string ProjectHolderStorageDirectoryName = "StoredDefinitions";
        private const string PluginHolderDefinitionName = "HolderDefinition.dat";
        private const string CalibrationsDirectoryName = "HolderCalibrations";
        private const string CalibrationFileName = "Calibration.dat";

        private IServiceFactory serviceFactory;
        private IPerseusApplication application;

        private string appDataFolderPath;

        /// <summary>
        /// Initializes a new instance of the <see cref="HolderDefinitionService"/> class.
        /// </summary>
        /// <param name="application">The application.</param>
        public HolderDefinitionService(IPerseusApplication application, string appDataPath)
        {
            this.application = application;
            // The service container is captured once at construction and used later to look up the
            // message service.
            this.serviceFactory = application.ServiceContainer;
            this.appDataFolderPath = appDataPath;
        }

        /// <summary>
        /// Initialize service before being used.
        /// </summary>
        public void Initialize()
        {
        }

        #region IHolderDefinitonManager Members

        /// <summary>
        /// Loads save holder definition. If no definition is awailible, null will be returned.
        /// </summary>
        /// <param name="projectPath">The project path.</param>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>Holder definition instance.</returns>
        public IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo)
        {
            // Without a current holder provider there is no plugin GUID to key the storage path
            // on, so null is returned.
            var currentHolderProvider = application.PluginContainer.GetCurrentService<IHolderProvider>();
            if (currentHolderProvider != null)
            {
                return LoadPluginHolderDefinition(projectPath, holderInfo, currentHolderProvider.PluginGuid);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Loads save holder definition. If no definition is awailible, null will be returned.
        /// </summary>
        /// <param name="projectPath">The project path.</param>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>Holder definition instance.</returns>
        public IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holderInfo, Guid pluginGuid)
        {
            IHolderDefinition definition = null;

            try
            {
                string projectHolderPluginStoragePath = DetermineProjectHolderPluginStoragePath(projectPath, pluginGuid);
                // When several providers share a GUID, the first one wins. An unknown GUID leaves
                // the definition null.
                var holderProvider = this.application.PluginContainer.GetServices<IHolderProvider>().
                    FirstOrDefault(provider => provider.PluginGuid == pluginGuid);

                if (holderProvider != null)
                {
                    definition = holderProvider.GetHolderDefinition(holderInfo, projectHolderPluginStoragePath);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = string.Format("Cannot load definition of holder '{0}' for plugin {2}.\r\nError:\r\n{3}", holderInfo.Name, holderInfo.HolderGuid, pluginGuid, ex.Message);
                Log.WriteException(errorMessage, "Holder definition", "HolderManagerService", ex);
                var messageService = serviceFactory.GetService<IMessageService>();
                if (messageService != null)
                {
                    messageService.ShowMessage(errorMessage, "Holder definition");
                }
                else
                {
                    // An error is only rethrown when no message service exists to show it.
                    // Otherwise it is logged, shown, and the method returns null, so callers must
                    // handle null both for "not found" and for "failed".
                    throw;
                }
            }

            return definition;
        }

        /// <summary>
        /// Saves the current holder state.
        /// </summary>
        public void SavePluginHolderDefinitions(IHolderInfo holderInfo, string projectPath)
        {
            // Every registered provider gets its own folder under the project, keyed by its plugin
            // GUID, not only the current provider.
            foreach (var pHolderProvider in this.application.PluginContainer.GetServices<IHolderProvider>())
            {
                string storagePath = DetermineProjectHolderPluginStoragePath(projectPath, pHolderProvider.PluginGuid);
                // GetHolderDefinition is called outside the try. Its exceptions propagate
                // unwrapped and stop the loop, so later providers are not saved.
                var holderDefinition = pHolderProvider.GetHolderDefinition(holderInfo, storagePath);
                try
                {
                    // Providers that return no definition for this holder are skipped, and no
                    // folder is created for them.
                    if (holderDefinition != null)
                    {
                        SavePluginHolderDefinition(projectPath, holderInfo, pHolderProvider, holderDefinition);
                    }
                }
                catch (Exception ex)
                {
                    // The original exception is kept as the inner exception. The first failing
                    // provider aborts saving for all remaining providers.
                    throw new Exception(string.Format("Cannot load and save definition of holder '{0}' for plugin {2}.\r\nError:\r\n{3}", holderInfo.Name, holderInfo.HolderGuid, pHolderProvider.PluginGuid, ex.Message), ex);
                }
            }
        }

        /// <summary>
        /// Saves the plugin holder definition.
        /// </summary>
        /// <param name="projectPath">The project path.</param>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginHolderProvider">The plugin holder provider.</param>
        /// <param name="pluginHolderDefinition">The plugin holder definition.</param>
        public void SavePluginHolderDefinition(string projectPath, IHolderInfo holderInfo, IHolderProvider pluginHolderProvider, IHolderDefinition pluginHolderDefinition)
        {
            string storagePath = DetermineProjectHolderPluginStoragePath(projectPath, pluginHolderProvider.PluginGuid);
            // The provider writes into this folder, so it must exist before the save call.
            this.EnsureDirectoryExists(storagePath);
            pluginHolderProvider.SaveHolderDefinition(holderInfo, pluginHolderDefinition, storagePath);
        }

        /// <summary>
        /// Loads the local plugin calibration - calibration of the holder, stored in the client, i.e. is not one for the whole installation.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginGuid">The plugin GUID.</param>
        /// <returns>Plugin holder definition.</returns>
        public IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo, Guid pluginGuid)
        {
            var pluginHolderProvider = this.application.PluginContainer.GetServices<IHolderProvider>().
                    FirstOrDefault(provider => provider.PluginGuid == pluginGuid);
            // A GUID with no matching provider passes null through, which yields a null
            // calibration without any message.
            return LoadPluginLocalCalibration(holderInfo, pluginHolderProvider);
        }

        /// <summary>
        /// Loads the local plugin calibration - calibration of the holder, stored in the client, i.e. is not one for the whole installation.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>Plugin holder definition.</returns>
        public IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo)
        {
            var pluginHolderProvider = this.application.PluginContainer.GetCurrentService<IHolderProvider>();
            return this.LoadPluginLocalCalibration(holderInfo, pluginHolderProvider);
        }

        /// <summary>
        /// Saves the plugin calibration - calibration of the holder, stored in the client, i.e. is not one for the whole installation.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginHolderDefinition">The plugin holder definition.</param>
        public void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition)
        {
            var pluginHolderProvider = this.application.PluginContainer.GetCurrentService<IHolderProvider>();
            // When no current provider exists, nothing is saved and no error is raised.
            if (pluginHolderProvider != null)
            {
                this.SavePluginLocalCalibration(holderInfo, pluginHolderDefinition, pluginHolderProvider);
            }
        }

        /// <summary>
        /// Saves the plugin calibration - calibration of the holder, stored in the client, i.e. is not one for the whole installation.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginHolderDefinition">The plugin holder definition.</param>
        /// <param name="pluginGuid">The plugin GUID.</param>
        public void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition, Guid pluginGuid)
        {
            var pluginHolderProvider = this.application.PluginContainer.GetServices<IHolderProvider>().
                    FirstOrDefault(provider => provider.PluginGuid == pluginGuid);
            // An unknown plugin GUID makes this a silent no-op.
            if (pluginHolderProvider != null)
            {
                this.SavePluginLocalCalibration(holderInfo, pluginHolderDefinition, pluginHolderProvider);
            }
        }

        /// <summary>
        /// Deletes the plugin calibration - calibration of the holder, stored in the client, i.e. is not one for the whole installation.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        public void DeletePluginLocalCalibration(IHolderInfo holderInfo)
        {
            // The delete and offset methods resolve the current plugin through IHolderAcquisition.
            // The calibration load and save methods use IHolderProvider. The two can name
            // different plugins.
            var pluginHolderProvider = this.application.PluginContainer.GetCurrentService<IHolderAcquisition>();
            if (pluginHolderProvider != null)
            {
                this.DeletePluginLocalCalibration(holderInfo, pluginHolderProvider.PluginGuid);
            }
        }

        /// <summary>
        /// Deletes the plugin calibration - calibration of the holder, stored in the client, i.e. is not one for the whole installation.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginGuid">The plugin GUID.</param>
        public void DeletePluginLocalCalibration(IHolderInfo holderInfo, Guid pluginGuid)
        {
            var calibrationFilePath = DeterminePluginCalibrationFilePath(holderInfo, pluginGuid);
            // Deleting a calibration that does not exist is a no-op.
            if (File.Exists(calibrationFilePath))
            {
                File.Delete(calibrationFilePath);
            }
        }

        /// <summary>
        /// Saves the local local offset - offset matrix of the holder, stored in the client, i.e. is not one for the whole installation. Offset represents translatoin of positions in time of acquisition to microscope stage coordinates.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="offsetMatrix">The offset matrix.</param>
        public void SaveLocalOffset(IHolderInfo holderInfo, System.Windows.Media.Matrix offsetMatrix)
        {
            var pluginHolderProvider = this.application.PluginContainer.GetCurrentService<IHolderAcquisition>();
            if (pluginHolderProvider != null)
            {
                this.SaveLocalOffset(holderInfo, pluginHolderProvider.PluginGuid, offsetMatrix);
            }
        }

        /// <summary>
        /// Saves the local local offset - offset matrix of the holder, stored in the client, i.e. is not one for the whole installation. Offset represents translatoin of positions in time of acquisition to microscope stage coordinates.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="offsetMatrix">The offset matrix.</param>
        /// <param name="pluginGuid">The plugin GUID.</param>
        public void SaveLocalOffset(IHolderInfo holderInfo, Guid pluginGuid, System.Windows.Media.Matrix offsetMatrix)
        {
            // The offset file path comes from HolderManager.DetermineCalibrationFilePath, not from
            // DeterminePluginCalibrationFilePath, which the calibration methods use.
            var calibrationFilePath = HolderManager.DetermineCalibrationFilePath(holderInfo, pluginGuid);
            this.EnsureDirectoryExists(Path.GetDirectoryName(calibrationFilePath));
            // A new definition holding only the holder name, GUID and offset is written. Any other
            // content previously in the offset file is replaced.
            var localDefinition = new HolderDefinition(holderInfo.Name, holderInfo.HolderGuid);
            localDefinition.LocalOffsetMatrix = offsetMatrix;
            HolderManager.SaveDefinition(localDefinition, calibrationFilePath);
        }

        /// <summary>
        /// Loads the local local offset - offset matrix of the holder, stored in the client, i.e. is not one for the whole installation. Offset represents translatoin of positions in time of acquisition to microscope stage coordinates.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <returns>Offset matrix.</returns>
        public System.Windows.Media.Matrix? LoadLocalOffset(IHolderInfo holderInfo)
        {
            var pluginHolderProvider = this.application.PluginContainer.GetCurrentService<IHolderAcquisition>();
            if (pluginHolderProvider != null)
            {
                return this.LoadLocalOffset(holderInfo, pluginHolderProvider.PluginGuid);
            }

            return null;
        }

        /// <summary>
        /// Loads the local local offset - offset matrix of the holder, stored in the client, i.e. is not one for the whole installation. Offset represents translatoin of positions in time of acquisition to microscope stage coordinates.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginGuid">The plugin GUID.</param>
        /// <returns>Offset matrix.</returns>
        public System.Windows.Media.Matrix? LoadLocalOffset(IHolderInfo holderInfo, Guid pluginGuid)
        {
            var calibrationFilePath = HolderManager.DetermineCalibrationFilePath(holderInfo, pluginGuid);
            // A missing file means there is no local offset, and null is returned rather than an
            // exception.
            if (File.Exists(calibrationFilePath))
            {
                var localDefinition = HolderManager.LoadHolderDefinition(calibrationFilePath);
                // The stored matrix is returned as read. Whether it is set depends on what was
                // saved into the file.
                return localDefinition.LocalOffsetMatrix;
            }

            return null;
        }

        /// <summary>
        /// Deletes the local local offset - offset matrix of the holder, stored in the client, i.e. is not one for the whole installation. Offset represents translatoin of positions in time of acquisition to microscope stage coordinates.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        public void DeleteLocalOffset(IHolderInfo holderInfo)
        {
            var pluginHolderProvider = this.application.PluginContainer.GetCurrentService<IHolderAcquisition>();
            if (pluginHolderProvider != null)
            {
                this.DeleteLocalOffset(holderInfo, pluginHolderProvider.PluginGuid);
            }
        }

        /// <summary>
        /// Deletes the local local offset - offset matrix of the holder, stored in the client, i.e. is not one for the whole installation. Offset represents translatoin of positions in time of acquisition to microscope stage coordinates.
        /// </summary>
        /// <param name="holderInfo">The holder info.</param>
        /// <param name="pluginGuid">The plugin GUID.</param>
        public void DeleteLocalOffset(IHolderInfo holderInfo, Guid pluginGuid)
        {
            var calibrationFilePath = HolderManager.DetermineCalibrationFilePath(holderInfo, pluginGuid);
            // The existence check keeps repeated deletes from failing.
            if (File.Exists(calibrationFilePath))
            {
                File.Delete(calibrationFilePath);
            }
        }

        /// <summary>
        /// Deletes the project holder content.
        /// </summary>
        /// <param name="projectPath">The project path.</param>
        public void DeleteProjectHolderContent(string projectPath)
        {
            var projectHolderPath = this.DetermineProjectHolderPath(projectPath);
            if (Directory.Exists(projectHolderPath))
            {
                // This deletes recursively, removing the stored definitions of every plugin under
                // the project's Holder folder at once.
                Directory.Delete(projectHolderPath, true);
            }
        }

        /// <summary>
        /// Gets the list of files that are holder definitions.
        /// </summary>
        /// <returns>Holder definition files of all holder providers.</returns>
        public IList<string> GetHolderDefinitionFiles()
        {
            var result = new List<string>();
            foreach (var holderProvider in application.PluginContainer.GetServices<IHolderProvider>())
            {
                var files = holderProvider.GetHolderDefinitionFiles();
                // Providers that return null are skipped. Duplicate paths across providers are
                // kept as they are.
                if (files != null)
                {
                    result.AddRange(files);
                }
            }

            return result;
        }

        #endregion

        private string DeterminePluginCalibrationFilePath(IHolderInfo holderInfo, Guid pluginGuid)
        {
            // For example, this gives <calibration folder for holder and plugin>\Calibration.dat.
            return Path.Combine(HolderManager.DetermineCalibrationFolderPath(holderInfo, pluginGuid), CalibrationFileName);
        }

        private string DetermineProjectHolderPath(string projectPath)
        {
            return Path.Combine(projectPath, ProjectHolderDirectoryName);
        }

        private string DetermineProjectHolderStoragePath(string projectPath)
        {
            return Path.Combine(DetermineProjectHolderPath(projectPath), ProjectHolderStorageDirectoryName);
        }

        private string DetermineProjectHolderPluginStoragePath(string projectPath, Guid pluginGuid)
        {
            // For example, a project at C:\P gives C:\P\Holder\StoredDefinitions\<plugin GUID in
            // default "D" format>.
            return Path.Combine(DetermineProjectHolderStoragePath(projectPath), pluginGuid.ToString());
        }


        /// <summary>
        /// With FileMode.Open, a missing file yields null instead of FileNotFoundException. Any
        /// other mode always creates a stream.
        /// </summary>
        private Stream GetStream(string path, FileMode mode)
        {
            if (File.Exists(path) || mode != FileMode.Open)
            {
                return new FileStream(path, mode);
            }
            else
            {
                return null;
            }
        }

        private void EnsureDirectoryExists(string path)
        {
            // CreateDirectory also creates missing parents and does nothing if the folder already
            // exists, so it can be called before every save.
            Directory.CreateDirectory(path);
        }

        private IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holderInfo, IHolderProvider pluginHolderProvider)
        {
            IHolderDefinition result = null;
            if (pluginHolderProvider != null)
            {
                var calibrationFilePath = this.DeterminePluginCalibrationFilePath(holderInfo, pluginHolderProvider.PluginGuid);
                if (File.Exists(calibrationFilePath))
                {
                    // Any read failure is logged here and not propagated. The caller then gets
                    // null and falls back to default settings.
                    try
                    {
                        using (Stream stream = new FileStream(calibrationFilePath, FileMode.Open, FileAccess.Read))
                        {
                            try
                            {
                                result = pluginHolderProvider.GetHolderDefinition(holderInfo, stream);
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    // The provider may have read part of the stream before
                                    // failing. Rewinding lets the fallback deserializer start from
                                    // the first byte of the file.
                                    stream.Seek(0, System.IO.SeekOrigin.Begin);
                                    // This is the second attempt. The file is read as a
                                    // LocalHolderDefinition, with a binary fallback, so files the
                                    // provider cannot parse can still load.
                                    result = DataContractSerializer.DeserializeWithBinaryFallback<LocalHolderDefinition>(stream);
                                }
                                catch
                                {
                                    // If the fallback also fails, the provider's original
                                    // exception is rethrown, so the log below records why the
                                    // provider's own format could not be read rather than why the
                                    // fallback failed.
                                    throw ex;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException(string.Format("Cannot read local calibration. Holder: {0}, Plugin: {1}",
                            holderInfo.HolderGuid.ToString(),
                            pluginHolderProvider.PluginGuid.ToString()), "Holders", "Services.HolderManagerService", ex);
                    }

                    // This is reached when the file exists but nothing was loaded. That covers an
                    // exception and also a provider that returned null without throwing. The user
                    // is told once, and only if a message service is available.
                    if (result == null)
                    {
                        var messageService = this.application.ServiceContainer.GetService<IMessageService>();
                        if (messageService != null)
                        {
                            messageService.ShowMessage("Local calibration found for the holder, but could not be loaded, probably due to an obsolete content. Using default settings instead.", "Calibration error");
                        }
                    }
                }
            }

            return result;
        }

        private void SavePluginLocalCalibration(IHolderInfo holderInfo, IHolderDefinition pluginHolderDefinition, IHolderProvider pluginHolderProviderService)
        {
            var calibrationFilePath = DeterminePluginCalibrationFilePath(holderInfo, pluginHolderProviderService.PluginGuid);
            // The calibration folder may not exist yet on a new machine, so it is created before
            // opening the file.
            this.EnsureDirectoryExists(Path.GetDirectoryName(calibrationFilePath));
            // FileMode.Create truncates an existing calibration, so a shorter new definition
            // leaves no trailing old bytes.
            using (Stream stream = new FileStream(calibrationFilePath, FileMode.Create))
            {
                pluginHolderProviderService.SaveHolderDefinition(holderInfo, pluginHolderDefinition, stream);
            }
        }
    }
}
