using System.Windows.Media.Imaging;

namespace Azure.Image.Processing
{
    public partial class Despeckle3x3Filter
    {
        /// <summary>
        /// Despeckles a 16-bit channel: a pixel brighter or darker than all its eight neighbours takes
        /// their 3x3 median (MVImage.Despeckle).
        /// </summary>
        private WriteableBitmap Process16BitChannel(WriteableBitmap sourceImage)
        {
            return new WriteableBitmap(MVImage.Despeckle(sourceImage));
        }
    }
}
