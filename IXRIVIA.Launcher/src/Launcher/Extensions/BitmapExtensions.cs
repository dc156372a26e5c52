/*
 * Measures how varied a bitmap's colours are by reading the first three bytes of every pixel
 * straight from locked memory and summing a variance for each byte position. A result of zero
 * means every pixel has the same three bytes.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace IXRIVIA.Launcher.Extensions
{
    internal static partial class BitmapExtensions
    {
        public static unsafe double GetVariance(this Bitmap bmp)
        {
            // This algorithm is based on Welford's algorithm for computing variance.

            WelfordCollector
                redChannel = new WelfordCollector(),
                greenChannel = new WelfordCollector(),
                blueChannel = new WelfordCollector();

            // Locking in the bitmap's own format pins its pixel buffer, so it can be walked with a
            // raw pointer until UnlockBits.
            BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);
            int lineDelta = bitmapData.Stride;
            byte* pixelPointer = (byte*)(void*)bitmapData.Scan0;

            // Stride is a row's byte length including alignment padding. The loop steps 3 bytes
            // per pixel, so at width 10 with stride 32 it skips 32 - 30 = 2 bytes at the end of
            // each row.
            int rowPadding = lineDelta - bmp.Width * 3;

            for (int y = 0; y < bmp.Height; ++y)
            {
                for (int x = 0; x < bmp.Width; ++x)
                {
                    byte r = pixelPointer[0];
                    byte g = pixelPointer[1];
                    byte b = pixelPointer[2];

                    redChannel.Accumulate(r);
                    greenChannel.Accumulate(g);
                    blueChannel.Accumulate(b);

                    pixelPointer += 3;
                }

                pixelPointer += rowPadding;
            }

            bmp.UnlockBits(bitmapData);

            // The three variances are summed into one number. If only one byte position varies and
            // the others are constant, the result is that position's variance alone.
            return redChannel.Variance + greenChannel.Variance + blueChannel.Variance;
        }
    }
}
