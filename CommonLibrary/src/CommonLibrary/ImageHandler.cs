using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CommonLibrary
{
    /// <summary>
    /// Image helpers shared by the client's plate views (ApplicationModel, ProtocolUIControls) and the ActiveX controls:
    /// WPF BitmapImage to GDI+ Bitmap, recolouring of a well-group mask, and the mask hit test.
    /// </summary>
    public static class ImageHandler
    {
        /// <summary>
        /// Re-encodes the image as PNG in memory. A GDI+ Bitmap made from a stream needs that
        /// stream for its whole lifetime, so a copy is returned and the stream can be disposed.
        /// </summary>
        public static System.Drawing.Bitmap BitmapImage2Bitmap(BitmapImage bitmapImage)
        {
            using (MemoryStream outStream = new MemoryStream())
            {
                BitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage as BitmapSource));
                enc.Save(outStream);
                using (System.Drawing.Bitmap retVal = new System.Drawing.Bitmap(outStream))
                {
                    return new System.Drawing.Bitmap(retVal);
                }
            }
        }

        /// <summary>
        /// Changes the color of a BitmapImage to the replaceColor specified: the mask's drawn pixels
        /// (opaque black, or any non-transparent grey) take the colour, all others become transparent.
        /// </summary>
        public static WriteableBitmap ColorizeAlphaW(BitmapImage bmpImage, Color replaceColor)
        {
            int width, height;
            double dpiX, dpiY;
            byte[] pixels = Colorize(bmpImage, replaceColor.R, replaceColor.G, replaceColor.B, 255, out width, out height, out dpiX, out dpiY);
            WriteableBitmap stampEngine = new WriteableBitmap(width, height, dpiX, dpiY, PixelFormats.Pbgra32, null);
            stampEngine.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            return stampEngine;
        }

        /// <summary>
        /// The same recolouring as ColorizeAlphaW, as a GDI+ bitmap; alpha (0..1) is the opacity of the
        /// coloured pixels, so the controls draw closed well groups faded (0.3).
        /// </summary>
        public static System.Drawing.Bitmap ColorizeAlpha(BitmapImage bmpImage, System.Drawing.Color replaceColor, double alpha = 1.0)
        {
            int width, height;
            double dpiX, dpiY;
            byte a = (byte)Math.Round(255 * Math.Max(0.0, Math.Min(1.0, alpha)));
            byte[] pixels = Colorize(bmpImage, replaceColor.R, replaceColor.G, replaceColor.B, a, out width, out height, out dpiX, out dpiY);

            // Format32bppArgb keeps its bytes as B, G, R, A: the same order as the WPF pixels.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
                System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int y = 0; y < height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(pixels, y * width * 4, data.Scan0 + y * data.Stride, width * 4);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// True when the pixel (x, y) of the mask is not fully transparent; points outside the mask
        /// are no hit.
        /// </summary>
        public static bool IsMaskHit(BitmapImage mask, int x, int y)
        {
            if (mask == null || x < 0 || y < 0 || x >= mask.PixelWidth || y >= mask.PixelHeight)
            {
                return false;
            }
            byte[] pixel = new byte[4];
            new FormatConvertedBitmap(mask, PixelFormats.Bgra32, null, 0).CopyPixels(new Int32Rect(x, y, 1, 1), pixel, 4, 0);
            return pixel[3] != 0;
        }

        /// <summary>
        /// Decodes the image to B, G, R, A bytes and recolours it: pixels that are opaque black, or
        /// non-transparent grey other than black, get the colour with alpha a; every other pixel
        /// becomes transparent.
        /// </summary>
        private static byte[] Colorize(BitmapImage bmpImage, byte r, byte g, byte b, byte a,
            out int width, out int height, out double dpiX, out double dpiY)
        {
            using (MemoryStream memStream = new MemoryStream())
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bmpImage));
                encoder.Save(memStream);
                BitmapDecoder decoder = BitmapDecoder.Create(memStream, BitmapCreateOptions.None, BitmapCacheOption.Default);
                BitmapFrame frame = decoder.Frames[0];
                width = frame.PixelWidth;
                height = frame.PixelHeight;
                dpiX = frame.DpiX;
                dpiY = frame.DpiY;
                // The copy below reads 4 bytes a pixel, whatever format the PNG was stored in.
                BitmapSource source = frame.Format == PixelFormats.Bgra32 ? (BitmapSource)frame : new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
                byte[] pixels = new byte[width * height * 4];
                source.CopyPixels(pixels, width * 4, 0);

                for (int x = 0; x < pixels.Length / 4; x++)
                {
                    byte B = pixels[x * 4];
                    byte G = pixels[x * 4 + 1];
                    byte R = pixels[x * 4 + 2];
                    byte A = pixels[x * 4 + 3];
                    if ((R == 0 && G == 0 && B == 0 && A == 255) || (A != 0 && R == G && G == B && R != 0))
                    {
                        pixels[x * 4] = b;
                        pixels[x * 4 + 1] = g;
                        pixels[x * 4 + 2] = r;
                        pixels[x * 4 + 3] = a;
                    }
                    else
                    {
                        pixels[x * 4] = 0;
                        pixels[x * 4 + 1] = 0;
                        pixels[x * 4 + 2] = 0;
                        pixels[x * 4 + 3] = 0;
                    }
                }
                return pixels;
            }
        }
    }
}
