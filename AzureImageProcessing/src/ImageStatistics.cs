using System.Windows.Media.Imaging;

namespace Azure.Image.Processing
{
    /// <summary>
    /// Statistics over a region of an image.
    /// </summary>
    public class ImageStatistics
    {
        /// <summary>
        /// Average of every sample inside the rectangle (clipped to the image); 0 when it is empty.
        /// </summary>
        public unsafe double GetAverage(WriteableBitmap image, System.Drawing.Rectangle rect)
        {
            rect.Intersect(new System.Drawing.Rectangle(0, 0, image.PixelWidth, image.PixelHeight));
            int iPixelType = MVImage.GetPixelType(image.Format);
            if (iPixelType == 0 || rect.Width <= 0 || rect.Height <= 0)
            {
                return 0;
            }

            int nChannels = ImageArithmetic.Channels(iPixelType);
            bool b16Bit = ImageArithmetic.Is16Bit(iPixelType);
            double dSum = 0;
            byte* pData = (byte*)image.BackBuffer.ToPointer();
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                byte* pRow = pData + y * image.BackBufferStride;
                for (int i = rect.Left * nChannels; i < rect.Right * nChannels; i++)
                {
                    dSum += b16Bit ? ((ushort*)pRow)[i] : pRow[i];
                }
            }
            return dSum / ((double)rect.Width * rect.Height * nChannels);
        }
    }
}
