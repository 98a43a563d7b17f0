using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Azure.Image.Processing
{
    public partial class MVImage
    {
        #region Histogram
        /// <summary>
        /// Even histogram of each channel (memory order): channel c gets nLevels[c] levels from
        /// nLowerLevel[c] to nUpperLevel[c] in pLevels[c, ..] and the counts of the nLevels[c] - 1
        /// bins between them in pHist[c, ..].
        /// </summary>
        public unsafe static void ImageHistogramEven(WriteableBitmap bitmap, int[,] pHist, int[,] pLevels, int[] nLevels, int[] nLowerLevel, int[] nUpperLevel)
        {
            int iPixelType;
            if (bitmap == null || (iPixelType = GetPixelType(bitmap.Format)) == 0)
                return;

            fixed (int* pHistData = pHist, pLevelsData = pLevels)
            {
                int*[] pHistRows = ChannelRows(pHistData, pHist, iPixelType);
                int*[] pLevelsRows = ChannelRows(pLevelsData, pLevels, iPixelType);
                byte* pSrc = (byte*)bitmap.BackBuffer.ToPointer();
                if (Invoke.MVC_BUF_HistogramEven(pSrc, bitmap.BackBufferStride, iPixelType, bitmap.PixelWidth, bitmap.PixelHeight,
                                                 pHistRows, pLevelsRows, nLevels, nLowerLevel, nUpperLevel) != 0)
                {
                    System.Diagnostics.Trace.WriteLine("ImageHistogramEven Failed!");
                }
            }
        }

        /// <summary>
        /// Histogram of each channel (memory order) over the levels that the caller puts in
        /// pLevels[c, ..]: pResults[c, k] counts the values from level k up to, not including, level
        /// k + 1.
        /// </summary>
        public unsafe static void ImageHistogram(BitmapSource bitmap, int[,] pResults, int[,] pLevels, int[] nLevels)
        {
            int iPixelType;
            if (bitmap == null || (iPixelType = GetPixelType(bitmap.Format)) == 0)
                return;

            int iStep = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            byte[] pSrc = new byte[iStep * bitmap.PixelHeight];
            bitmap.CopyPixels(pSrc, iStep, 0);
            fixed (int* pResultsData = pResults, pLevelsData = pLevels)
            {
                if (Invoke.MVC_BUF_Histogram(pSrc, iStep, iPixelType, bitmap.PixelWidth, bitmap.PixelHeight,
                                             ChannelRows(pResultsData, pResults, iPixelType), ChannelRows(pLevelsData, pLevels, iPixelType), nLevels) != 0)
                {
                    System.Diagnostics.Trace.WriteLine("ImageHistogram Failed!");
                }
            }
        }

        /// <summary>
        /// One pointer per channel into a pinned [channel, index] array.
        /// </summary>
        private unsafe static int*[] ChannelRows(int* pData, int[,] array, int iPixelType)
        {
            int*[] rows = new int*[ImageArithmetic.Channels(iPixelType)];
            for (int c = 0; c < rows.Length; c++)
            {
                rows[c] = pData + c * array.GetLength(1);
            }
            return rows;
        }
        #endregion

        #region Rank filters
        /// <summary>
        /// Background of an image whose signal is bright on a dark background: each sample becomes
        /// the value a third of the way up (QuickMedian's rank) its rank x rank neighbourhood.
        /// </summary>
        public static WriteableBitmap RankRGBFilter(WriteableBitmap srcImage, int rank)
        {
            return RankFilter(srcImage, rank, false);
        }

        /// <summary>
        /// Illumination of a visible-light image whose objects are dark on a bright background: each
        /// sample becomes the value a third of the way down its kernelSize x kernelSize
        /// neighbourhood.
        /// </summary>
        public static WriteableBitmap RankVisibleFilter(WriteableBitmap srcImage, int kernelSize)
        {
            return RankFilter(srcImage, kernelSize, true);
        }

        private unsafe static WriteableBitmap RankFilter(WriteableBitmap srcImage, int size, bool bFromTop)
        {
            int iPixelType;
            if (srcImage == null || size < 1 || (iPixelType = GetPixelType(srcImage.Format)) == 0)
                return srcImage;

            int width = srcImage.PixelWidth, height = srcImage.PixelHeight, radius = size / 2;
            int nChannels = ImageArithmetic.Channels(iPixelType);
            bool b16Bit = ImageArithmetic.Is16Bit(iPixelType);
            ushort flip = (ushort)(bFromTop ? (b16Bit ? 65535 : 255) : 0);
            ushort[] window = new ushort[(2 * radius + 1) * (2 * radius + 1)];
            WriteableBitmap result = new WriteableBitmap(width, height, srcImage.DpiX, srcImage.DpiY, srcImage.Format, srcImage.Palette);
            byte* pSrc = (byte*)srcImage.BackBuffer.ToPointer();
            result.Lock();
            byte* pDst = (byte*)result.BackBuffer.ToPointer();
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    for (int c = 0; c < nChannels; c++)
                    {
                        int n = 0;
                        for (int j = Math.Max(0, y - radius); j <= Math.Min(height - 1, y + radius); j++)
                        {
                            byte* pRow = pSrc + j * srcImage.BackBufferStride;
                            for (int i = Math.Max(0, x - radius); i <= Math.Min(width - 1, x + radius); i++)
                            {
                                int index = i * nChannels + c;
                                window[n++] = (ushort)(flip ^ (b16Bit ? ((ushort*)pRow)[index] : pRow[index]));
                            }
                        }
                        int k = 0;
                        QuickMedian(window, n, ref k);
                        ushort value = (ushort)(flip ^ window[k]);
                        byte* pOut = pDst + y * result.BackBufferStride;
                        if (b16Bit)
                            ((ushort*)pOut)[x * nChannels + c] = value;
                        else
                            pOut[x * nChannels + c] = (byte)value;
                    }
                }
            }
            result.AddDirtyRect(new Int32Rect(0, 0, width, height));
            result.Unlock();
            return result;
        }
        #endregion
    }
}
