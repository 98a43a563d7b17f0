using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Azure.Image.Processing
{
    /// <summary>
    /// Sample by sample arithmetic on images of the pixel types that MVImage.GetPixelType names;
    /// results are rounded and clamped to the pixel range, and come back as new images.
    /// </summary>
    public class ImageArithmetic
    {
        /// <summary>
        /// a - b; both images have the same size and format.
        /// </summary>
        public WriteableBitmap SubtractImage(WriteableBitmap a, WriteableBitmap b)
        {
            return Combine(a, b, (x, y) => x - y);
        }

        /// <summary>
        /// a + b; both images have the same size and format. A null a (no sum yet) gives b as it is.
        /// </summary>
        public WriteableBitmap AddImage(ref WriteableBitmap a, ref WriteableBitmap b)
        {
            if (a == null)
                return b;
            return Combine(a, b, (x, y) => x + y);
        }

        /// <summary>
        /// Every sample times the factor.
        /// </summary>
        public WriteableBitmap Multiply(WriteableBitmap image, double factor)
        {
            return Combine(image, null, (x, y) => x * factor);
        }

        internal static int Channels(int iPixelType)
        {
            return (iPixelType == MVImage.P8uC1 || iPixelType == MVImage.P16uC1) ? 1 : 3;
        }

        internal static bool Is16Bit(int iPixelType)
        {
            return iPixelType == MVImage.P16uC1 || iPixelType == MVImage.P16uC3;
        }

        private unsafe static WriteableBitmap Combine(WriteableBitmap a, WriteableBitmap b, Func<double, double, double> operation)
        {
            int iPixelType = MVImage.GetPixelType(a.Format);
            if (iPixelType == 0 || (b != null && (b.Format != a.Format || b.PixelWidth != a.PixelWidth || b.PixelHeight != a.PixelHeight)))
            {
                throw new ArgumentException("The images must have the same size and a supported format.");
            }

            int nSamples = a.PixelWidth * Channels(iPixelType);
            bool b16Bit = Is16Bit(iPixelType);
            double dMax = b16Bit ? 65535 : 255;
            WriteableBitmap result = new WriteableBitmap(a.PixelWidth, a.PixelHeight, a.DpiX, a.DpiY, a.Format, a.Palette);
            result.Lock();
            for (int y = 0; y < a.PixelHeight; y++)
            {
                byte* pA = (byte*)a.BackBuffer.ToPointer() + y * a.BackBufferStride;
                byte* pB = b == null ? null : (byte*)b.BackBuffer.ToPointer() + y * b.BackBufferStride;
                byte* pDst = (byte*)result.BackBuffer.ToPointer() + y * result.BackBufferStride;
                for (int i = 0; i < nSamples; i++)
                {
                    double x = b16Bit ? ((ushort*)pA)[i] : pA[i];
                    double v = b == null ? 0 : (b16Bit ? ((ushort*)pB)[i] : pB[i]);
                    double r = Math.Round(Math.Max(0, Math.Min(dMax, operation(x, v))));
                    if (b16Bit)
                        ((ushort*)pDst)[i] = (ushort)r;
                    else
                        pDst[i] = (byte)r;
                }
            }
            result.AddDirtyRect(new Int32Rect(0, 0, a.PixelWidth, a.PixelHeight));
            result.Unlock();
            return result;
        }
    }
}
