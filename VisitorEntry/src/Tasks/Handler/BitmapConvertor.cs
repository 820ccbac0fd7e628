/*
 * Turns a System.Drawing bitmap into a WPF BitmapImage by encoding it as PNG in memory; null input
 * gives null.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace VisitorEntry.Tasks.Handler
{
    internal class BitmapConvertor
    {
        public static System.Windows.Media.Imaging.BitmapImage GetConvertedBitmap(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null) return null;

            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                memory.Position = 0;
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the whole stream during EndInit, so the image stays usable after
                // the using block disposes the stream.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                return bitmapImage;
            }
        }
    }
}
