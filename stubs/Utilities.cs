// Stand-in for the application's utilities assembly (namespace Rendario.Applications.Perseus.Utilities):
// reads an image file's pixel size and format with WPF's decoders.
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Rendario.Applications.Perseus.Utilities
{
    public static class ImageUtilities
    {
        /// <summary>
        /// False when the file cannot be decoded as an image.
        /// </summary>
        public static bool GetImageParameters(string path, ref int width, ref int height, ref PixelFormat format)
        {
            try
            {
                using (Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
                    width = frame.PixelWidth;
                    height = frame.PixelHeight;
                    format = frame.Format;
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
