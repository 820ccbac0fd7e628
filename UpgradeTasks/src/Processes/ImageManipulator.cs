/*
 * Recolors images pixel by pixel with GetPixel and SetPixel, skipping fully transparent pixels and
 * keeping each pixel's alpha. AdjustBrightness works on a new Bitmap copy. Both Colorize overloads
 * cast the input to Bitmap, change it in place and return that same object.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace UpgradeTasks.Processes
{
    public static class ImageManipulator
    {
        public static Image AdjustBrightness(Image image, double factor)
        {
            Bitmap bitmap = new Bitmap(image);
            
            for (int i = 0; i < bitmap.Width; i++) {
                for (int j = 0; j < bitmap.Height; j++) {
                    var pixel = bitmap.GetPixel(i, j);
                    if (pixel.A > 0) {
                        // Each channel is scaled by factor and truncated, and only the upper bound
                        // is clamped, so factor must not be negative. Example: factor 1.5 turns R
                        // 200 into 300, clamped to 255, and G 100 into 150.
                        int r = (int) (factor * pixel.R);
                        int g = (int) (factor * pixel.G);
                        int b = (int) (factor * pixel.B);

                        if (r > 255) r = 255;
                        if (g > 255) g = 255;
                        if (b > 255) b = 255;

                        var adjustedPixel = Color.FromArgb(pixel.A, r, g, b);
                        bitmap.SetPixel(i, j, adjustedPixel);
                    }
                }
            }

            return bitmap;
        }

        public static Image Colorize(Image image, Color color)
        {
            Bitmap bitmap = (Bitmap) image;

            for (int i = 0; i < bitmap.Width; i++) {
                for (int j = 0; j < bitmap.Height; j++) {
                    var pixel = bitmap.GetPixel(i, j);
                    if (pixel.A > 0) {                        
                        // Every visible pixel gets the same RGB, which turns the image into a
                        // single-color silhouette with its transparency intact.
                        var colorizedPixel = Color.FromArgb(pixel.A, color.R, color.G, color.B);
                        bitmap.SetPixel(i, j, colorizedPixel);
                    }
                }
            }

            return bitmap;
        }

        public static Image Colorize(Image image, Color srcColor, Color destColor, float threshold)
        {           
            Bitmap bitmap = (Bitmap)image;

            for (int i = 0; i < bitmap.Width; i++) {
                for (int j = 0; j < bitmap.Height; j++) {
                    var pixel = bitmap.GetPixel(i, j);
                    if (pixel.A > 0) {
                        // The distance is the sum of absolute channel differences, from 0 to 765,
                        // divided by 765 to give 0..1. Example: pixel (250,10,10) against source
                        // (255,0,0) gives 5+10+10=25, about 0.033, which is below a threshold of
                        // 0.1, so the pixel is recolored.
                        var colorDistance = Math.Abs(pixel.R - srcColor.R) + Math.Abs(pixel.G - srcColor.G) + Math.Abs(pixel.B - srcColor.B);
                        if ((colorDistance / 765f) < threshold) {
                            var colorizedPixel = Color.FromArgb(pixel.A, destColor.R, destColor.G, destColor.B);
                            bitmap.SetPixel(i, j, colorizedPixel);
                        }
                    }
                }
            }

            return bitmap;
        }
    }   
}
