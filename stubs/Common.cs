// Stand-in for the application's common assemblies (namespaces Rendario.Applications.Common,
// Rendario.Applications.Common.Pyramid and RENDARIO.Applications.Common.Utils): file name checks,
// the image pyramid interfaces, and the data contract serializer with its binary fallback.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Rendario.Applications.Common
{
    public static class FileNameHelper
    {
        /// <summary>
        /// True when name cannot serve as a file name: empty, blank, or holding a character that no
        /// file name may hold. The reason names the field.
        /// </summary>
        public static bool IsInvalid(string name, string fieldName, out string reason)
        {
            reason = null;
            if (string.IsNullOrWhiteSpace(name))
            {
                reason = fieldName + " must not be empty.";
            }
            else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.IndexOfAny(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                reason = fieldName + " contains characters that are not allowed in a file name.";
            }
            return reason != null;
        }
    }

    public interface IImagePyramidSpaceCalculator
    {
        long AcquiredSpace { get; }

        long TotalSpace { get; }

        void Run();

        event EventHandler Finished;
    }
}

namespace Rendario.Applications.Common.Pyramid
{
    public interface IImagePyramidCreator
    {
        void Run();

        event EventHandler Finished;
    }

    public interface IImagePyramid
    {
        Size ImageSize { get; }
    }
}

namespace RENDARIO.Applications.Common.Utils
{
    public static class DataContractSerializer
    {
        public static void Serialize(Stream stream, object data)
        {
            new System.Runtime.Serialization.DataContractSerializer(data.GetType()).WriteObject(stream, data);
        }

        /// <summary>
        /// Reads a data contract; a stream that does not hold one is read again from its start with
        /// the binary formatter. An empty stream gives the default value.
        /// </summary>
        public static T DeserializeWithBinaryFallback<T>(Stream stream)
        {
            if (stream.Length == 0)
            {
                return default(T);
            }
            long start = stream.Position;
            try
            {
                return (T)new System.Runtime.Serialization.DataContractSerializer(typeof(T)).ReadObject(stream);
            }
            catch (Exception)
            {
                stream.Seek(start, SeekOrigin.Begin);
                return (T)new BinaryFormatter().Deserialize(stream);
            }
        }
    }
}
