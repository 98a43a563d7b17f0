using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Azure.Image.Processing
{
    /// <summary>
    /// This class implement Despeckle3x3 filter for a 3x3 neiborhood
    /// </summary>
    public partial class Despeckle3x3Filter
    {
        /// <summary>
        /// Core of 3x3 filter to get rid of noise from the current sourceImage object
        /// </summary>
        /// <param name="sourceImage">Selected image channel from source image based on the filter mask value and filter visibility flag 
        /// in the main image object</param>
        public WriteableBitmap Execute(WriteableBitmap sourceImage)
        {
            // A null image, a zero width and a zero height all throw ArgumentNullException, so
            // callers cannot tell a missing image from an empty one by the exception type.
            if (sourceImage == null || sourceImage.PixelWidth == 0 || sourceImage.PixelHeight == 0)
            {
                throw new ArgumentNullException("Source image for filter cannot be null or empty.");
            }

            PixelFormat bitmapFormat = sourceImage.Format;

            WriteableBitmap filteredImage = null;

            // Only 16 bits per pixel is processed. 8, 24 and 32 bits throw
            // NotImplementedException, and any other depth throws ArgumentException, so
            // filteredImage is always set when the method returns.
            switch (bitmapFormat.BitsPerPixel)
            {
                case 8:                 //8bit per pixel image
                    throw new NotImplementedException("8-bit image channel format is not yet implemented.");
                case 16:                //16bit per pixel image               
                    filteredImage = Process16BitChannel(sourceImage);
                    break;
                case 24:                //24bit per pixel image               
                    throw new NotImplementedException("24-bit image channel format is not yet implemented.");
                case 32:                 //32bit per pixel image               
                    throw new NotImplementedException("32-bit image channel format is not yet implemented.");
                default:
                    throw new ArgumentException("Unsupported image channel format.");
            }
            return filteredImage;
        }
    }
}
