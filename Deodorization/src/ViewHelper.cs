/*
 * Converts a System.Drawing bitmap into a WPF image source. It encodes the bitmap as PNG into a
 * memory stream, then decodes that stream into a frozen BitmapImage.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Deodorization {
    /// <summary>
    /// 界面工具类
    /// </summary>
    public class ViewHelper {
        /// <summary>
        /// bitmap 转 imageSource
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static System.Windows.Media.ImageSource ConvertBitmapToImageSource(Bitmap bitmap) {
            BitmapImage bitmapImage = new BitmapImage();

            using(System.IO.MemoryStream memoryStream = new System.IO.MemoryStream()) {
                bitmap.Save(memoryStream, ImageFormat.Png);
                // Rewinds the stream so that decoding starts at the first byte Save wrote.
                memoryStream.Position = 0;

                bitmapImage.BeginInit();
                // OnLoad makes EndInit read all pixels immediately, which is what lets the stream
                // be disposed when the using block ends.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = memoryStream;
                bitmapImage.EndInit();
                // Frozen images are read-only and can be used from threads other than the one that
                // created them.
                bitmapImage.Freeze();
            }

            return bitmapImage;
        }
    }
}
