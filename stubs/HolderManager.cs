// Stand-in for the application's holder manager assembly (namespace
// Rendario.Applications.Perseus.HolderManager): where a holder's local calibration files live on
// this machine, and the holder definition that keeps a local offset, saved as a data contract.
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Windows.Media;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using DataContractSerializer = RENDARIO.Applications.Common.Utils.DataContractSerializer;

namespace Rendario.Applications.Perseus.HolderManager
{
    public static class HolderManager
    {
        /// <summary>
        /// The user's local application data folder, RENDARIO\Maps\HolderCalibrations\holder\plug-in.
        /// </summary>
        public static string DetermineCalibrationFolderPath(IHolderInfo holderInfo, Guid pluginGuid)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RENDARIO", "Maps", "HolderCalibrations", holderInfo.HolderGuid.ToString(), pluginGuid.ToString());
        }

        public static string DetermineCalibrationFilePath(IHolderInfo holderInfo, Guid pluginGuid)
        {
            return Path.Combine(DetermineCalibrationFolderPath(holderInfo, pluginGuid), "LocalOffset.dat");
        }

        public static void SaveDefinition(HolderDefinition definition, string path)
        {
            using (Stream stream = new FileStream(path, FileMode.Create))
            {
                DataContractSerializer.Serialize(stream, definition);
            }
        }

        public static HolderDefinition LoadHolderDefinition(string path)
        {
            using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                return DataContractSerializer.DeserializeWithBinaryFallback<HolderDefinition>(stream);
            }
        }
    }

    [DataContract]
    public class HolderDefinition : IHolderDefinition
    {
        public HolderDefinition(string name, Guid holderGuid)
        {
            Name = name;
            HolderGuid = holderGuid;
        }

        [DataMember]
        public string Name { get; private set; }

        [DataMember]
        public Guid HolderGuid { get; private set; }

        [DataMember]
        public Matrix? LocalOffsetMatrix { get; set; }
    }

    /// <summary>
    /// A holder definition kept on this machine alone, with no plug-in's content.
    /// </summary>
    [DataContract]
    public class LocalHolderDefinition : IHolderDefinition
    {
    }
}
