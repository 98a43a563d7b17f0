/*
 * Declares managed entry points into the native MVImgProcess.dll. They cover reading images from a
 * path and working on in-memory buffers: gray conversion, channel split and compose, geometry,
 * scaling, statistics, filtering, masks, arithmetic, histograms and border copies. The class holds
 * no state. Every member is a static extern whose arguments the runtime marshals and passes
 * straight to the native function, and it returns the native int result unchanged. The runtime
 * loads the library on the first call to any member, so a missing DLL or export shows up then as
 * DllNotFoundException or EntryPointNotFoundException, not at startup.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using System.Runtime.InteropServices;

using System.Drawing;
using System.Drawing.Imaging;

namespace Azure.Image.Processing
{
    /// <summary>
    /// Every binding uses default DllImport settings, so strings and char arrays are marshalled as
    /// ANSI, bool parameters become 4-byte Win32 BOOL values, and each native export is looked up
    /// by the method's own name.
    /// </summary>
    public class Invoke
    {
        #region Image Read/Write Operation
        /// <summary>
        /// lSrcPath goes out as an ANSI string, lDstData is pinned and passed as a bare pointer
        /// with no length, and the four ref ints are passed by address, so anything the native code
        /// writes to them is visible to the caller after return.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_IMG_Init(String lSrcPath, byte[] lDstData, ref int lDepth, ref int lWidth, ref int lHeight, ref int lReverse);

        /// <summary>
        /// Both path-based bindings get the destination as a pinned pointer only, and nothing here
        /// checks its size, so the caller must size the array for whatever the native routine
        /// writes.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_IMG_ToByte(byte[] lDstData, String lSrcPath);

        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_IMG_ToGray(byte[] lDstData, String lSrcPath);


        /// <summary>
        /// The depth, size and reverse arguments are forwarded unchanged, so they must describe the
        /// two arrays actually passed.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_ToGray(byte[] lSrcData, byte[] lDstData, int lDepth, int lWidth, int lHeight, int lReverse);

        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_RGB2Gray(byte[] lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep);

        /// <summary>
        /// The source is a raw pointer, so the caller must pin a managed buffer with fixed, or use
        /// unmanaged memory, and keep it valid for the whole call; the three output arrays are
        /// pinned by the runtime.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_RGBExtract(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstDataR, byte[] lDstDataG, byte[] lDstDataB, int iDstStep);

        /// <summary>
        /// Unlike the previous binding, all three outputs are raw pointers as well, so every buffer
        /// must be pinned or unmanaged by the caller.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_RGBExtractSingleChannel(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte* lDstDataR, byte* lDstDataG, byte* lDstDataB, int iDstStep);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_RGBCompose(byte* pSrcDataR, byte* pSrcDataG, byte* pSrcDataB, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Flip(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep, int iFlipMode);

        /// <summary>
        /// The destination width and height are passed separately from the source size, and dAngle
        /// is a double passed by value.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Rotate(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstWidth, int iDstHeight, int iDstStep, double dAngle);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Resize(byte* lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep, double xFactor, double yFactor);

        /// <summary>
        /// iValue is an int array passed as a pointer to its first element with no length, so its
        /// size is the caller's responsibility.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_SetPixel(byte[] lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, int iXPos, int iYPos, int[] iValue);

        /// <summary>
        /// Because int[] is blittable, the runtime pins it instead of copying it, so values the
        /// native code writes into iValue reach the caller even though arrays default to in-only
        /// marshalling.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_GetPixel(byte[] lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, int iXPos, int iYPos, int[] iValue);
        #endregion

        #region Scale

        /// <summary>
        /// Boolean is the same type as bool, so bIsInvert is also marshalled as a 4-byte BOOL.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_ScaleSingleChannel(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, int iMax, int iMin, double iGamma, byte* lDstData, int iDstStep, Boolean bIsInvert);

        /// <summary>
        /// Mixes a pinned managed destination with raw pointers for the source and saturation data,
        /// and every pointer must stay valid until the call returns.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Scale(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, int iMax, int iMin, double iGamma, byte[] lDstData, int iDstStep, byte* pSaturationData, int iSaturationStep, bool bSaturation, int iSaturatonValue, int iColorGradation, bool bIsInvert);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_SaturationScale(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, int iMax, int iMin, double iGamma, byte[] lDstData, int iDstStep, int iColor);

        /// <summary>
        /// All buffers here are managed arrays, so this binding needs no unsafe context; iMaxValue
        /// and iMinValue are passed by address.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_AutoScale(byte[] lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep, ref int iMaxValue, ref int iMinValue, byte[] lSaturationData, int iSaturationStep, bool bSaturation, int iSaturatonValue, int iColorGradation);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_GetAutoScaleValues(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, ref int iMaxValue, ref int iMinValue);

        #endregion

        #region Analyze

        /// <summary>
        /// ref ushort passes the address of a 2-byte variable, so only two bytes of caller storage
        /// are exposed to the native write; MVC_BUF_Min has the same shape.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Max(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, ref ushort iMaxValue);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Min(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, ref ushort iMinValue);

        #endregion

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Invert(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Despeckle(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_MedianFilter(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep);

        /// <summary>
        /// Crop takes no width or height, and pRect is an int array passed as a bare pointer with
        /// no length.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Crop(byte* pSrcData, int iSrcType, int iSrcStep, byte[] lDstData, int iDstStep, int[] pRect);

        /// <summary>
        /// pText is a char[] under the default ANSI setting, so it is copied in as single-byte
        /// characters rather than pinned. iTextLen travels separately because no array length is
        /// sent.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_TextOverlay(byte* pSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, char[] pText, int iTextLen, int[] pRect, byte[] lDstData);
        #region Saturation

        /// <summary>
        /// lSrcDstData is pinned and passed by pointer, so any native writes land directly in the
        /// caller's array.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_TextMask(byte[] lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lSrcDstData, int iMaskStep);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Animation(byte* lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lMaskData, int iMaskStep, int[] pRect, byte[] lDstData);

        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_SaturationMask(byte[] lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] lDstData, int iDstStep, int iMax);

        #endregion

        #region Knife-Edge

        #region Arithmetic

        /// <summary>
        /// There is no separate destination argument, so any output must go into one of the two
        /// pinned arrays.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_ImageAdd(byte[] lSrcDataDst, byte[] lSrcData, int iSrcType, int iSrcStep, int iWidth, int iHeight);

        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_ImageSubC(byte[] lSrcDstData, int iValue, int iSrcType, int iSrcStep, int iWidth, int iHeight);

        /// <summary>
        /// iDivisor is forwarded unchecked, so a zero value reaches the native routine as is.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_ImageDivC(byte[] lSrcDstData, int iDivisor, int iSrcType, int iSrcStep, int iWidth, int iHeight);

        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_ImageMulC(byte[] lSrcDstData, int iMultiplier, int iSrcType, int iSrcStep, int iWidth, int iHeight);

        /// <summary>
        /// float arrays are blittable and are pinned the same way as byte arrays, and
        /// iDivisorConstant is passed by value.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_AddDivided16uTo32f(byte[] lSrcData1, int iSrcStep, float[] lSrcData2, float[] lDstData, int iDstStep, int iWidth, int iHeight, int iDivisorConstant);


        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_Add16uTo32f(byte[] srcData, int iSrcStep, float[] dstData, int iDstStep, int iWidth, int iHeight);
        #endregion

        /// <summary>
        /// This reverses the float bindings: the float source is pinned by the runtime, while the
        /// byte destination is a raw pointer the caller must pin.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Scale32fTo16u(float[] lSrcData, int iSrcStep, byte* lDstData, int iDstStep, int iWidth, int iHeight);

        /// <summary>
        /// Takes only width and height, with no step arguments.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_DivC_32f_C1R(float[] srcImageBuf, int iDivisor, float[] dstImageBuf, int iWidth, int iHeight);

        [DllImport("MVImgProcess.dll")]
        public static extern int MVC_BUF_Sub16u(byte[] lSrc, byte[] lSrcDst, int iSrcStep, int iDstStep, int iWidth, int iHeight);

        /// <summary>
        /// int*[] is an array of raw pointers. The runtime pins the outer array, but each element
        /// must point at memory the caller keeps pinned or unmanaged for the whole call.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Histogram(byte[] lSrc, int iSrcStep, int iSrcType, int iWidth, int iHeight, int*[] pHist, int*[] pLevels, int[] nLevels);

        /// <summary>
        /// A single-channel form: pHist and pLevels are plain int arrays pinned for the call, and
        /// the level counts and bounds are scalars.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_HistogramEven_16u_C1R(byte* pSrc, int iSrcStep, int iWidth, int iHeight, int[] pHist, int[] pLevels, int nLevels, int nLowerLevel, int nUpperLevel);

        /// <summary>
        /// Here each level count and bound is an array, and each histogram and level buffer sits
        /// behind its own raw pointer.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_HistogramEven(byte* pSrcData, int iSrcStep, int iSrcType, int iWidth, int iHeight, int*[] pHist, int*[] pLevels, int[] nLevels, int[] nLowerLevel, int[] nUpperLevel);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_DivAndScale(byte* srcImageData, int iSrcStep, byte* oprImageData, int iOprStep, float[] resImageData, int iDstStep, int iWidth, int iHeight, int iUpperLimit);

        /// <summary>
        /// Takes the same arguments as MVC_BUF_DivAndScale plus a trailing iOffset.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_DivAndScaleWithROI(byte* srcImageData, int iSrcStep, byte* oprImageData, int iOprStep, float[] resImageData, int iDstStep, int iWidth, int iHeight, int iUpperLimit, int iOffset);

        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_CopyReplicateBorder(byte* srcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] dstData, int iDstStep, int iBorderSize);

        /// <summary>
        /// Takes the same arguments as the replicate-border binding plus constVal, passed by value.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_CopyConstBorder(byte* srcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte[] dstData, int iDstStep, int iBorderSize, int constVal);

        /// <summary>
        /// Both source and destination are raw pointers, so the runtime pins neither of them.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_Convert8bppTo16bpp(byte* srcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, byte* dstData, int iDstStep);

        /// <summary>
        /// pMean and pStdDev are passed by address as 8-byte doubles.
        /// </summary>
        [DllImport("MVImgProcess.dll")]
        public static extern unsafe int MVC_BUF_MeanStdDev(byte* srcData, int iSrcType, int iSrcStep, int iWidth, int iHeight, ref double pMean, ref double pStdDev);
        #endregion
    }
}
