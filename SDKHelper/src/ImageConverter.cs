/*
 * Turns a GDI+ bitmap into a WPF image by encoding it as PNG in memory and decoding it back.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace SDKHelper;

public static class ImageConverter
{
    public static System.Windows.Media.ImageSource ConvertBitmapToImageSource(this System.Drawing.Bitmap image)
    {
        using MemoryStream memory = new ();
        image.Save(memory, ImageFormat.Png);
        memory.Position = 0;

        BitmapImage bitmapImage = new ();
        bitmapImage.BeginInit();
        bitmapImage.StreamSource = memory;
        // OnLoad decodes during EndInit, so the stream can be disposed when the method returns.
        // Freeze makes the image usable from other threads.
        bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
        bitmapImage.EndInit();
        bitmapImage.Freeze();

        return bitmapImage;
    }
}
