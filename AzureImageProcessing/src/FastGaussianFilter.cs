using System;
using System.Windows.Media.Imaging;
using System.Drawing;

namespace Azure.Image.Processing
{
    /// <summary>
    /// This class performs a fast Gaussian Convolution
    /// </summary>
    ///
    public class FastGaussianFilter
    {
        private Size kernel;
        /// <summary>
        /// Kernel Size, this is supposed to be odd number (2*n + 1)
        /// </summary>
        public Size Kernel
        {
            // A width or height below 3 is raised to 3. Even values are stored as given and only
            // rounded to odd inside Apply.
            set
            {
                // kernel size must be at least 3
                if (value.Width < 3)
                {
                    value.Width = 3;
                }

                if (value.Height < 3)
                {
                    value.Height = 3;
                }

                kernel = value;
            }
            get
            {
                return kernel;
            }
        }


        /// <summary>
        /// Constructor for the Fast Gaussian Filter class
        /// </summary>
        /// <param name="kernel">Kernel Size, assuming odd number</param>
        public FastGaussianFilter(Size kernel)
        {
            Kernel = kernel;
        }


        /// <summary>
        /// Apply gaussian filter
        /// </summary>
        /// <param name="srcImage"></param>
        /// <returns>bool</returns>
        unsafe public bool Apply(ref WriteableBitmap srcImage)
        {
            if (srcImage.Format.BitsPerPixel != 16)
            {
                return false;
            }

            // Only Kernel.Width is read. The same one-dimensional kernel serves both the
            // horizontal and the vertical pass, so Height has no effect on the result.
            int ksize = Kernel.Width;
            // Even sizes round up: 4 gives 4/2*2+1 = 5, and 5 stays 5.
            ksize = (ksize / 2 * 2) + 1; // make sure kernel size is an odd number {2*n + 1}

            /// Makesure the filter parameters are valid
            if (ksize > srcImage.PixelWidth - 3 || ksize > srcImage.PixelHeight - 3)
            {
                // Returns false with the image unchanged unless at least 3 pixels remain beyond
                // the kernel. For example, a 10-pixel-wide image accepts ksize up to 7.
                return false;
            }

            /// This is will determine how many aixel will be included in the filtering the one the left and the right side of the 
            /// pixel under evaluation
            /// ostatic for example kernel has been set to 5, halfKSize will be 2, and it means that filter will apply gurrasian filter weight to 2 piexls 
            /// on left and right side of the current pixel that will be evaluated
            int halfKSize = ksize / 2;
            // Sigma grows with the kernel. With ksize 5, sigma is 1.0 and the kernel spans plus or
            // minus 2 sigma.
            double sigma = ksize / 5.0;

            double[] kernelx = new double[ksize];

            // This scale factor cancels out, because each output is divided by the sum of the
            // weights it actually used.
            double preCalc = (ksize / (Math.Sqrt(2 * Math.PI) * sigma));
            double twoSigmaSquared = (sigma * sigma * 2);
            for (int i = 0; i < ksize; i++)
            {
                kernelx[i] = preCalc * Math.Exp(-(((i - halfKSize) * (i - halfKSize)) / twoSigmaSquared));
            }

            // The horizontal pass reads the clone and writes srcImage, so every sum sees
            // unfiltered neighbours rather than pixels already written in this pass.
            WriteableBitmap tempImg = srcImage.Clone();
            srcImage.Lock();
            tempImg.Lock();

            ushort* s = (ushort*)srcImage.BackBuffer.ToPointer();
            ushort* d = (ushort*)tempImg.BackBuffer.ToPointer();

            // BackBufferStride is in bytes; halving it gives the row length in 2-byte pixels.
            int Stride = srcImage.BackBufferStride / 2;

            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            for (int y = 0; y < height; y++)
            {
                ushort* sd = d + y * Stride;
                ushort* ss = s + y * Stride;
                for (int x = 0; x < width; x++)
                {
                    int lks = 0;
                    // Near an edge the kernel is truncated instead of padded. With ksize 5 at x =
                    // 0, weights 2..4 apply to pixels 0..2.
                    if (x < halfKSize)
                    {
                        lks = halfKSize - x;
                    }
                    int fos = ksize;
                    if ((width - x - 1) < halfKSize)
                    {
                        fos = ksize - (halfKSize - (width - x - 1));
                    }
                    int tx = x - (halfKSize - lks);
                    double temp1 = 0;
                    double temp2 = 0;

                    for (int k = lks; k < fos; k++)
                    {
                        temp1 += sd[tx] * kernelx[k];
                        temp2 += kernelx[k];
                        tx++;
                    }
                    // Dividing by the summed weights renormalises a truncated kernel so edge
                    // pixels keep their brightness. The cast truncates toward zero.
                    ss[x] = (ushort)(temp1 / temp2);
                }
            }
            srcImage.Unlock();
            tempImg.Unlock();
            tempImg = null;

            // A fresh clone is taken so the vertical pass reads the horizontally filtered values.
            tempImg = srcImage.Clone();
            d = (ushort*)tempImg.BackBuffer.ToPointer();
            srcImage.Lock();
            tempImg.Lock();

            for (int y = 0; y < height; y++)
            {
                ushort* sd = d + y * Stride;
                ushort* ss = s + y * Stride;
                int lks = 0;
                if (y < halfKSize)
                {
                    lks = halfKSize - y;
                }
                int fos = ksize;
                if ((height - y - 1) < halfKSize)
                {
                    fos = ksize - (halfKSize - (height - y - 1));
                }

                for (int x = 0; x < width; x++)
                {
                    // ty starts halfKSize - lks rows above the current pixel and moves down one
                    // row for each weight.
                    int ty = x - Stride * (halfKSize - lks);
                    double temp1 = 0;
                    double temp2 = 0;

                    for (int k = lks; k < fos; k++)
                    {
                        temp1 += sd[ty] * kernelx[k];
                        temp2 += kernelx[k];
                        ty += Stride;
                    }

                    ss[x] = (ushort)(temp1 / temp2);
                }
            }

            srcImage.Unlock();
            tempImg.Unlock();
            tempImg = null;

            return true;
        }
    }
}
