/*
 * Flat-field corrects a 16-bit image in place by scaling each source pixel against the matching
 * pixel of a same-sized flat image, using the flat image's overall mean as the reference level.
 * The reversed mode multiplies instead of divides, so it reapplies the flat-field shading that the
 * normal mode removes. It returns false and leaves the source untouched when the sizes differ or
 * the flat mean is zero.
 */
using System.Windows.Media.Imaging;

namespace Azure.Image.Processing
{
    /// <summary>
    /// <para>Flat field image correction</para>
    /// </summary>
    public class FlatFieldCalibrate
    {
        /// <summary>
        /// Flat field image correction
        /// </summary>
        /// <param name="theSrcImage">Source image</param>
        /// <param name="theFlatImage">Flat image</param>
        /// <param name="bReversed">Determines whether or not it is reversed</param>
        /// <returns>bool</returns>
        unsafe public static bool Apply(ref WriteableBitmap theSrcImage, ref WriteableBitmap theFlatImage, bool bReversed)
        {
            ushort uWidth = (ushort)theSrcImage.PixelWidth;
            ushort uHeight = (ushort)theSrcImage.PixelHeight;

            if (theFlatImage.PixelWidth != uWidth || theFlatImage.PixelHeight != uHeight)
            {
                return false;
            }

            // The region spans the whole image, so the average covers every flat pixel.
            System.Drawing.Rectangle thisRect = new System.Drawing.Rectangle(0,0,theSrcImage.PixelWidth, theSrcImage.PixelHeight);

             // get average of the entire flat image
            ImageStatistics imgStat = new ImageStatistics();
            double dblFlatAve = imgStat.GetAverage(theFlatImage, thisRect);
            // A zero mean would make every corrected value zero in the normal mode, and would mean
            // dividing by zero in the reversed mode, so the method stops before writing anything.
            if (dblFlatAve == 0)
            {
                return false;
            }
            for (ushort y = 0; y < uHeight; y++)
            {
                // The stride is in bytes, and halving it gives the row length in 16-bit pixels,
                // which may be longer than the width because of row padding.
                ushort *pSrc = (ushort*)theSrcImage.BackBuffer.ToPointer() + y * (theSrcImage.BackBufferStride / 2);
                ushort *pFlat = (ushort*)theFlatImage.BackBuffer.ToPointer() + y * (theFlatImage.BackBufferStride / 2);
                if (!bReversed)
                {
                    for (ushort x = 0; x < uWidth; x++)
                    {
                        // A zero flat pixel leaves the source pixel unchanged rather than dividing
                        // by zero.
                        if (pFlat[x] != 0)
                        {
                            // Adding 0.5 before truncating rounds to the nearest value; for
                            // example, a mean of 1000 with source 500 and flat 800 gives 625.5,
                            // which truncates to 625.
                            int thisValue = (int)(0.5 + (dblFlatAve * pSrc[x] / pFlat[x]));
                            // make sure this value is between 0 to 65535
                            if (thisValue > 65535)
                            {
                                thisValue = 65535;
                            }
                            else if (thisValue < 0)
                            {
                                thisValue = 0;
                            }

                            pSrc[x] = (ushort)thisValue;
                        }
                    }
                }
                else
                {
                    for (ushort x = 0; x < uWidth; x++)
                    {
                        // Here the flat pixel multiplies instead; with a mean of 1000, source 500
                        // and flat 800 the result is 400.5, which truncates to 400.
                        int thisValue = (int)(0.5 + (((double)pSrc[x] * pFlat[x]) / dblFlatAve));
                        // make sure this value is between 0 to 65535
                        if (thisValue > 65535)
                        {
                            thisValue = 65535;
                        }
                        else if (thisValue < 0)
                        {
                            thisValue = 0;
                        }

                        pSrc[x] = (ushort)thisValue;
                    }
                }
            }

            return true;
        }
    }
}
