/*
 * Static WPF bitmap helpers for an imaging application. They load and save BMP, JPEG and TIFF
 * files, with a serialized ImageInfo record embedded in the metadata, and provide a long set of
 * pixel operations. Most operations follow one pattern: GetPixelType maps the WPF pixel format to
 * a numeric code, where 0 means unsupported and usually ends the call; a row stride rounded to 4
 * bytes is computed; the source back buffer or a copied byte array goes to an Invoke.MVC_BUF_*
 * routine with a fresh destination buffer; and a new 96-dpi bitmap is built from that buffer. A
 * second group works on 16-bit gray samples through pointers or through AForge (percentile gain,
 * Otsu threshold, blob extraction) to build masks, auto-scale limits and flat-field images. These
 * build on each other: histogram helpers feed the auto-scale and threshold code, and blob masks
 * feed BorderExclusion. Pointer-based routines read the source back buffer in place, so the bitmap
 * must stay alive and unchanged for the whole call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using Microsoft.Win32;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Media;
using ImgArithmetic = Azure.Image.Processing.ImageArithmetic;
using PixelFormat = System.Windows.Media.PixelFormat;
using System.Diagnostics;
using AForge.Imaging;


namespace Azure.Image.Processing
{
    public partial class MVImage
    {
        /// <summary>
        /// Pixel-type codes returned by GetPixelType and handed to the Invoke routines as
        /// iPixelType; GetPixelType returns 0 for every other format, which callers treat as
        /// unsupported. P8uC3 is Bgr24 and P8uC3_1 is Rgb24, so the two 8-bit colour byte orders
        /// reach the Invoke side as different codes.
        /// </summary>
        public const int P8uC1 = 1;
        public const int P16uC1 = 2;
        public const int P8uC3 = 3;
        public const int P16uC3 = 4;
        public const int P8uC3_1 = 5;
        public const int FlipHorizontal = 5;
        public const int FlipVertical = 6;
        /// <summary>
        /// File-type codes compared by every Save overload. In the stream overloads any other value
        /// writes nothing; in the path overload the file is still created (or truncated) but left
        /// empty.
        /// </summary>
        public const int BMP_FILE = 3;
        public const int JPG_FILE = 2;
        public const int TIFF_FILE = 1;

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap2BitmapImage gets from GetHbitmap; each
        /// GetHbitmap call creates a new GDI object that stays allocated until this is called.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
        #region Image Load/Save
        /// <summary>
        /// Reads a file into an editable WriteableBitmap. The BitmapImage properties must be set
        /// between BeginInit and EndInit, because the image reads them only when EndInit runs.
        /// </summary>
        public static WriteableBitmap Load(string sFileName)
        {
            WriteableBitmap result = null;
            BitmapImage bitmapImg;
            try
            {
                bitmapImg = new BitmapImage();
                bitmapImg.BeginInit();

                bitmapImg.UriSource = new Uri(sFileName, UriKind.RelativeOrAbsolute);
                // OnLoad decodes the whole image during EndInit and releases the file, so it can
                // be overwritten or deleted afterwards. IgnoreImageCache makes a second load of
                // the same path read the disk again instead of WPF's image cache.
                // PreservePixelFormat keeps formats such as Gray16 instead of converting them to a
                // display format.
                bitmapImg.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImg.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreImageCache;
                bitmapImg.EndInit();
                // Freezing makes the decoded image immutable and usable across threads; the
                // WriteableBitmap built from it holds its own copy of the pixels that callers can
                // change.
                bitmapImg.Freeze();
                result = new WriteableBitmap(bitmapImg);
                return result;

            }
            catch (Exception)
            {
                throw;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Encodes src as one frame into an already open stream and closes the stream on success.
        /// Encoder errors are shown in a message box and swallowed, so the caller gets no exception
        /// and the stream stays open in that case; an unknown iType writes nothing and also leaves
        /// the stream open.
        /// </summary>
        public static void Save(FileStream stream, int iType, BitmapSource src)
        {
             if (iType == BMP_FILE)
		    {
			    BmpBitmapEncoder BmpEncoder = new BmpBitmapEncoder();
			    BitmapFrame Frame = BitmapFrame.Create(src);
			    BmpEncoder.Frames.Add(Frame);
			    try
			    {
				    BmpEncoder.Save(stream);
				    stream.Flush();
				    stream.Close();
			    }
			    catch (Exception e)
			    {
				    System.Windows.MessageBox.Show(e.Message.ToString());
			    }
		    }
		    else if (iType == JPG_FILE)
		    {
			    JpegBitmapEncoder JpgEncoder = new JpegBitmapEncoder();
			    BitmapFrame Frame = BitmapFrame.Create(src);
			    JpgEncoder.Frames.Add(Frame);
			    try
			    {
				    JpgEncoder.Save(stream);
				    stream.Flush();
				    stream.Close();
			    }
			    catch (Exception e)
			    {
				    System.Windows.MessageBox.Show(e.Message.ToString());
			    }
		    }
		    else if (iType == TIFF_FILE)
		    {
			    TiffBitmapEncoder TiffEncoder = new TiffBitmapEncoder();
			    // TIFF is always uncompressed in this overload; the overload with bCompressed can
			    // choose LZW instead.
			    TiffEncoder.Compression = TiffCompressOption.None;
		        BitmapFrame Frame = BitmapFrame.Create(src);
			    TiffEncoder.Frames.Add(Frame);
			    try
			    {
				    TiffEncoder.Save(stream);
				    stream.Flush();
				    stream.Close();
			    }
			    catch (Exception e)
			    {
				    System.Windows.MessageBox.Show(e.Message.ToString());
			    }
		    }
        }


        /// <summary>
        /// Same flow as the three-argument overload, except that bCompressed selects LZW (true) or
        /// no compression (false) for TIFF; the flag has no effect on BMP or JPEG.
        /// </summary>
        public static void Save(FileStream stream, int iFileType, BitmapSource srcImage, bool bCompressed)
        {
		      if (iFileType == BMP_FILE)
		      {
			      BmpBitmapEncoder BmpEncoder = new BmpBitmapEncoder();
			      BitmapFrame Frame = BitmapFrame.Create(srcImage);
			      BmpEncoder.Frames.Add(Frame);
			      try
			      {
				      BmpEncoder.Save(stream);
				      stream.Flush();
				      stream.Close();
			      }
			      catch (Exception e)
			      {
				      System.Windows.MessageBox.Show(e.Message.ToString());
			      }
		      }
		      else if (iFileType == JPG_FILE)
		      {
			      JpegBitmapEncoder JpgEncoder = new JpegBitmapEncoder();
			      BitmapFrame Frame = BitmapFrame.Create(srcImage);
			      JpgEncoder.Frames.Add(Frame);
			      try
			      {
				      JpgEncoder.Save(stream);
				      stream.Flush();
				      stream.Close();
			      }
			      catch (Exception e)
			      {
				      System.Windows.MessageBox.Show(e.Message.ToString());
			      }
		      }
		      else if (iFileType == TIFF_FILE)
		      {
			      TiffBitmapEncoder TiffEncoder = new TiffBitmapEncoder();
			      if (bCompressed == true)
			      {
				      TiffEncoder.Compression = TiffCompressOption.Lzw;
			      }
			      else
			      {
				      TiffEncoder.Compression = TiffCompressOption.None;
			      }
			      BitmapFrame Frame = BitmapFrame.Create(srcImage);
			      TiffEncoder.Frames.Add(Frame);
			      try
			      {
				      TiffEncoder.Save(stream);
				      stream.Flush();
				      stream.Close();
			      }
			      catch (Exception e)
			      {
				      System.Windows.MessageBox.Show(e.Message.ToString());
			      }
		      }
         }

        /// <summary>
        /// Creates or truncates the file at strFilePath, optionally inverts the image, forces 300
        /// dpi, stamps the product version into srcImageInfo and writes the image. For JPEG and
        /// TIFF the serialized ImageInfo goes into a metadata tag that ReadMetadata reads back; BMP
        /// gets pixels only. Encoder errors are rethrown here, unlike in the stream overloads.
        /// srcImageInfo is changed by the call: SoftwareVersion always, and SelectedChannel while a
        /// TIFF is being written.
        /// </summary>
        public static void Save(string strFilePath, BitmapSource srcImage, ImageInfo srcImageInfo, int iFileType, bool bCompressed)
        {
            using(FileStream stream = new FileStream(strFilePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
            {
                /// Invert to Tiff
                BitmapSource invertImage = null;
                BitmapMetadata metadata = null;

                // A null info is replaced by a default ImageInfo, so the version stamp and
                // metadata payload can still be written; in that case no inversion is considered.
                if (srcImageInfo == null)
                {
                    srcImageInfo = new ImageInfo();
                }
                else if (srcImageInfo.CaptureType.Contains("Chemi")&&(srcImageInfo.LightSourceChan1==10)&&(srcImageInfo.IsInvertChecked_Mix == true) &&(iFileType == TIFF_FILE))
                { 
                    // Inversion needs all four conditions, so a chemi capture saved as JPEG or BMP
                    // keeps its original pixels. Invert returns null for formats GetPixelType
                    // doesn't know, and the next check then falls back to the source image.
                    invertImage = MVImage.Invert(new WriteableBitmap(srcImage));
                }

                if (invertImage == null)
                {
                    invertImage = srcImage;
                }

                //RECUPERO DPI
                if(invertImage.DpiX != 300)
                {
                    // The pixels are reused unchanged with new 300-dpi values: width, height,
                    // format, palette and the back buffer with its own stride go straight to
                    // BitmapSource.Create. The cast needs invertImage to be a WriteableBitmap;
                    // Invert's result is one, and srcImage must be one whenever its DpiX is not
                    // 300.
                    int width = invertImage.PixelWidth;
                    int height = invertImage.PixelHeight;
                    int stride = ((WriteableBitmap)invertImage).BackBufferStride;
                    // Buffer size is rows times the back-buffer stride, e.g. 200 rows at a
                    // 304-byte stride give 60800 bytes.
                    int pixelsSize = height * stride;
                    invertImage = BitmapSource.Create(width, height, 300, 300, invertImage.Format, invertImage.Palette, ((WriteableBitmap)invertImage).BackBuffer, pixelsSize, stride);
                }



                // The version comes from the entry assembly, the running application's executable;
                // storing it in srcImageInfo makes it travel inside the serialized metadata
                // payload.
                FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location);
                srcImageInfo.SoftwareVersion = fileVersion.ProductVersion;

                if (iFileType == BMP_FILE)
                {
                    BmpBitmapEncoder BmpEncoder = new BmpBitmapEncoder();
                    BitmapFrame Frame = BitmapFrame.Create(invertImage);
                    BmpEncoder.Frames.Add(Frame);

                    try
                    {
                        BmpEncoder.Save(stream);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
                else if (iFileType == JPG_FILE)
                {
                    JpegBitmapEncoder JpgEncoder = new JpegBitmapEncoder();
                    // Metadata taken from a decoded image is frozen, so it is cloned to get a
                    // writable copy; an image without metadata gets a fresh JPEG metadata
                    // container instead.
                    if (invertImage.Metadata != null)
                    {
                        metadata = (BitmapMetadata)invertImage.Metadata.Clone();
                    }
                    else
                    {
                        metadata = new BitmapMetadata("jpg");    
                    }

                    metadata.ApplicationName = "cSeries";
                    // ImageInfo is serialized with BinaryFormatter; ByteArrayToObject reverses it
                    // when ReadMetadata reads the same query path back.
                    byte[] payload = ObjectToByteArray(srcImageInfo);

                    // The same tag id is used for TIFF below, but the query path depends on the
                    // container: inside the EXIF block of APP1 for JPEG, directly in the IFD for
                    // TIFF. ReadMetadata must use exactly these paths to find the payload.
                    metadata.SetQuery("/app1/ifd/exif:{uint=40092}", payload);

                    // Thumbnail and colour contexts are passed as null, so the frame carries only
                    // the pixels and the prepared metadata.
                    BitmapFrame Frame = BitmapFrame.Create(invertImage, null, metadata, null);

                 

                    JpgEncoder.Frames.Add(Frame);
                    // Quality 100 is the highest level the JPEG encoder accepts, keeping
                    // compression loss as low as it allows.
                    JpgEncoder.QualityLevel = 100;

                    try
                    {
                        JpgEncoder.Save(stream);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    finally
                    {
                        Frame = null;
                        payload = null;
                    }
                }
                else if (iFileType == TIFF_FILE)
                {
                    TiffBitmapEncoder TiffEncoder = new TiffBitmapEncoder();
                    if (bCompressed == true)
                    {
                        TiffEncoder.Compression = TiffCompressOption.Lzw;
                    }
                    else
                    {
                        TiffEncoder.Compression = TiffCompressOption.None;
                    }
                    if (invertImage.Metadata != null)
                    {
                        metadata = (BitmapMetadata)invertImage.Metadata.Clone();
                    }
                    else
                    {
                        metadata = new BitmapMetadata("tiff");
                    }

                    // SelectedChannel is set to ChannelMix only for the serialized copy, so every
                    // saved TIFF records the mixed channel; the caller's value is put back after
                    // the encoder has written the frame.
                    ImageChannelType prevChannel = srcImageInfo.SelectedChannel;
                    srcImageInfo.SelectedChannel = ImageChannelType.ChannelMix;


                    metadata.ApplicationName = "cSeries";
                    byte[] payload = ObjectToByteArray(srcImageInfo);

                    // For TIFF the payload goes straight into the IFD under a ushort tag id, the
                    // path ReadMetadata queries for .tif and .tiff files.
                    metadata.SetQuery("/ifd/{ushort=40092}", payload);

                    BitmapFrame Frame = BitmapFrame.Create(invertImage, null, metadata, null);


                    TiffEncoder.Frames.Add(Frame);
                    try
                    {
                      TiffEncoder.Save(stream);
                      srcImageInfo.SelectedChannel = prevChannel;

                      payload = null;
                      Frame = null;
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                stream.Close();
                stream.Dispose();
            }
        }

        /// <summary>
        /// Rewrites an existing JPEG so that comments sit under the same EXIF query Save uses. The
        /// file is decoded with OnLoad inside the using block, so all pixels and metadata are in
        /// memory before the stream closes; the file is then deleted and recreated with CreateNew,
        /// and the whole image is encoded again. A path that does not exist is ignored.
        /// </summary>
        private static void AddMetadataToJpeg(string imageFilePath, byte[] comments)
        {
            BitmapDecoder decoder = null;
            BitmapFrame Frame = null;

            FileInfo fileInfo = new FileInfo(imageFilePath);
            if (System.IO.File.Exists(imageFilePath))
            {
                using (Stream fileStream = System.IO.File.Open(imageFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    decoder = new JpegBitmapDecoder(fileStream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);
                }

                Frame = (decoder.Frames[0]);
                BitmapMetadata oMetadata = (BitmapMetadata)Frame.Metadata;

                if (Frame != null)
                {
                    // Frame metadata is frozen, so the clone is the object that receives the new
                    // query.
                    BitmapMetadata metadata = (BitmapMetadata)Frame.Metadata.Clone();
                    //Add or remove property

                    if (metadata != null)
                    {
                        metadata.SetQuery("/app1/ifd/exif:{uint=40092}", comments);
                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                        // The decoded frame's thumbnail and colour contexts are carried into the
                        // new frame, so only the metadata differs from the decoded image.
                        encoder.Frames.Add(BitmapFrame.Create(Frame, Frame.Thumbnail, metadata, Frame.ColorContexts));

                        fileInfo.Delete();
                        using (Stream fileStream = File.Open(imageFilePath, FileMode.CreateNew, FileAccess.ReadWrite))
                        {
                            encoder.Save(fileStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the ImageInfo that Save stored in a TIFF or JPEG file. It returns null when the
        /// extension is neither (including .bmp and .jpeg), when the file has no metadata, or when
        /// the tag is absent, because ByteArrayToObject turns a null query result into null. Any
        /// exception, including a SerializationException from ImageInfoBinder for an unexpected
        /// type, reaches the caller.
        /// </summary>
        public static ImageInfo ReadMetadata(string filename)
        {
            ImageInfo result = null;
            ImageFormat imageFormat = GetImageFormat(filename);
            BitmapSource decoder = null;
            BitmapMetadata metadata = null;
            try
            {
                // new Uri(filename) needs an absolute path; a relative one throws
                // UriFormatException, which reaches the caller through the catch below. OnLoad
                // keeps the file from staying open after decoding.
                decoder = BitmapFrame.Create(new Uri(filename), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

                if (decoder != null)
                {
                    metadata = (BitmapMetadata)decoder.Metadata;

                    if (metadata != null)
                    {
                        if (imageFormat == ImageFormat.Tiff)
                        {
                            result = (ImageInfo)ByteArrayToObject((byte[])metadata.GetQuery("/ifd/{ushort=40092}"));
                        }
                        else if (imageFormat == ImageFormat.Jpeg)
                        {
                            result = (ImageInfo)ByteArrayToObject((byte[])metadata.GetQuery("/app1/ifd/exif:{uint=40092}"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result = null;
                throw ex;
            }
            finally
            {
                decoder = null;
                metadata = null;
            }
            return result;
        }

        /// <summary>
        /// Decides the format from the extension alone, case-insensitively, without opening the
        /// file: .bmp, .jpg, .tif and .tiff are known. Anything else, including .jpeg or a name
        /// without an extension, returns null.
        /// </summary>
        public static ImageFormat GetImageFormat(string strFileName)
        {
            FileInfo fi = new FileInfo(strFileName);
            string extension = fi.Extension;
            switch (extension.ToLower())
            {
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".jpg":
                    return ImageFormat.Jpeg;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Null gives null. Otherwise the whole object graph is written with BinaryFormatter, so
        /// every type reachable from obj must be serializable or the call throws.
        /// </summary>
        public static byte[] ObjectToByteArray(object obj)
        {
            if (obj == null)
            {
                return null;
            }
            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            bf.Serialize(ms, obj);
            return ms.ToArray();
        }

        /// <summary>
        /// Inverse of ObjectToByteArray. The bytes are written into a MemoryStream and rewound to
        /// position 0 before deserializing; without the Seek, Deserialize would start reading at
        /// the end of the stream. The binder decides which types may be created.
        /// </summary>
        public static object ByteArrayToObject(byte[] arrBytes)
        {
            if (arrBytes == null)
            {
                return null;
            }
            MemoryStream ms = new MemoryStream();
            BinaryFormatter bf = new BinaryFormatter { Binder = new ImageInfoBinder() };
            ms.Write(arrBytes, 0, arrBytes.Length);
            ms.Seek(0, SeekOrigin.Begin);
            return bf.Deserialize(ms);
        }

        /// <summary>
        /// Lets the metadata bytes hold ImageInfo and its channel type alone; any other type
        /// throws instead of being created.
        /// </summary>
        private sealed class ImageInfoBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // assemblyName is ignored; typeName is looked up only in ImageInfo's own assembly.
                // An unknown name gives null, which matches neither allowed type and so also
                // throws.
                Type type = typeof(ImageInfo).Assembly.GetType(typeName);
                if (type != typeof(ImageInfo) && type != typeof(ImageChannelType))
                {
                    throw new SerializationException("Unexpected type in image metadata: " + typeName);
                }
                return type;
            }
        }


        //ファイルをOpenするためのFileDialog
        /// <summary>
        /// Open a Image File To get its Absolute FileName and return SafeFileName.
        /// </summary>
        /// <param name="sFileName">Selected Image Absolute FileName.</param>
        /// <returns></returns>
        public static String SelectImage(ref String sFileName)
        {
            // On cancel the method returns an empty string and leaves sFileName untouched. On
            // success sFileName gets the name without its folder (SafeFileName), and the return
            // value is the full path.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // The filter order puts TIFF first, so it is the filter selected when the dialog
            // opens.
            openFileDialog.Filter = "TIF Files(.TIFF)|*.tif|BMP Files(.BMP)|*.bmp|JPG Files(.JPG)|*.jpg|All Files|*.*";
            openFileDialog.Title = "Select a Valid File";
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() == false)
                return "";

            sFileName = openFileDialog.SafeFileName;

            return openFileDialog.FileName;
        }
        #endregion

        #region Channels
        /// <summary>
        /// Inverts through Invoke.MVC_BUF_Invert, which receives the source back buffer and a
        /// managed pData array of the same size; the result is built from pData at 96 dpi without a
        /// palette. Null input or a format GetPixelType doesn't know gives null.
        /// </summary>
        public unsafe static WriteableBitmap Invert(WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte* pDst = null;
            byte[] pData = null;
            // Row stride rounded up to whole 4-byte words. For 101 Bgr24 pixels: 101*24 = 2424
            // bits, (2424+31)/32 = 76 words, 76*4 = 304 bytes instead of 303. Source and
            // destination share it because the format stays the same.
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            int iDstBufWidthBytes = iBufWidthBytes;
            pData = new byte[iDstBufWidthBytes * bitmap.PixelHeight];

            pDst = (byte*)bitmap.BackBuffer.ToPointer();
            Invoke.MVC_BUF_Invert(pDst, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, pData);
            //renew BitmapSource from pData
            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, bitmap.Format, null, pData, iDstBufWidthBytes));
            pData = null;
            return Ret;
        }

        /// <summary>
        /// Returns the largest sample found by MVC_BUF_Max, or 0 for null or unsupported input, so
        /// a returned 0 can mean either a failure or an all-zero image. The value passes through a
        /// ushort, so it lies in 0..65535.
        /// </summary>
        public unsafe static int Max(WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return 0;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return 0;
            ushort maxPixel = 0;
          
            byte* pDst;
            pDst = null;
            int iStep = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            pDst = (byte*)bitmap.BackBuffer.ToPointer();
            Invoke.MVC_BUF_Max(pDst, iPixelType, iStep, bitmap.PixelWidth, bitmap.PixelHeight, ref maxPixel);

            return maxPixel;
        }

        /// <summary>
        /// Counterpart of Max: the smallest sample, or 0 for null or unsupported input, which is
        /// also a legitimate minimum.
        /// </summary>
        public unsafe static int Min(WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return 0;


            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return 0;

            ushort minPixel = 0;
          

            byte* pDst;
            pDst = null;
            int iStep = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            pDst = (byte*)bitmap.BackBuffer.ToPointer();
            Invoke.MVC_BUF_Min (pDst, iPixelType, iStep, bitmap.PixelWidth, bitmap.PixelHeight, ref minPixel);
            
            return minPixel;
        }

        /// <summary>
        /// Compute Mean Stddev
        /// </summary>
        public unsafe static void MeanStdDev(WriteableBitmap srcimg, ref double dMean, ref double dStdDev)
        {
            // Both outputs are zeroed first, so every early return leaves 0 and 0. Only Gray16
            // passes the next check, and the GetPixelType test after it then always succeeds.
            dMean = 0; dStdDev = 0;
            if (srcimg == null)
                return;
            if (srcimg.Format != System.Windows.Media.PixelFormats.Gray16)
                return;

            int iPixelType;
            if ((iPixelType = GetPixelType(srcimg.Format)) == 0)
                return;

            byte* pSource;
            // The bitmap's real BackBufferStride is passed instead of a computed one, so any row
            // padding in the back buffer is respected.
            int iStep = srcimg.BackBufferStride; //Get BitmapSource Step
            pSource = (byte*)srcimg.BackBuffer.ToPointer();
            Invoke.MVC_BUF_MeanStdDev(pSource, iPixelType, iStep, srcimg.PixelWidth, srcimg.PixelHeight, ref dMean, ref dStdDev);

        }

        /// <summary>
        /// Splits a Bgr24 or Rgb48 image into three single-plane bitmaps, returned in the order of
        /// the R, G and B destination buffers given to MVC_BUF_RGBExtract. Other formats give null.
        /// </summary>
        public unsafe static WriteableBitmap[] RGBExtract(WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return null;
            if ((bitmap.Format != System.Windows.Media.PixelFormats.Bgr24) && (bitmap.Format != System.Windows.Media.PixelFormats.Rgb48))
                return null;

            int iPixelType;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;
            WriteableBitmap[] pRet = new WriteableBitmap[3];
            byte* pSrcBuf = null;
            byte[] pDstBuf_R = null;
            byte[] pDstBuf_G = null;
            byte[] pDstBuf_B = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            pSrcBuf = (byte*)bitmap.BackBuffer.ToPointer();
            PixelFormat DstPixelFormat;
            if (bitmap.Format == System.Windows.Media.PixelFormats.Bgr24)
            {
                DstPixelFormat = System.Windows.Media.PixelFormats.Gray8;
            }
            else if (bitmap.Format == System.Windows.Media.PixelFormats.Rgb48)
            {
                DstPixelFormat = System.Windows.Media.PixelFormats.Gray16;
            }
            else
            {
                return null;
            }
            DstPixelFormat = bitmap.Format;
            int iDstBufWidthBytes = ((bitmap.PixelWidth * DstPixelFormat.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step



            try
            {
                {
                    // Each destination buffer holds PixelHeight full rows at iDstBufWidthBytes,
                    // the size BitmapSource.Create reads from it below.
                    pDstBuf_R = new byte[iDstBufWidthBytes * bitmap.PixelHeight];
                    pDstBuf_G = new byte[iDstBufWidthBytes * bitmap.PixelHeight];
                    pDstBuf_B = new byte[iDstBufWidthBytes * bitmap.PixelHeight];

                    Invoke.MVC_BUF_RGBExtract(pSrcBuf, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, pDstBuf_R, pDstBuf_G, pDstBuf_B, iDstBufWidthBytes);
                    // renew BitmapSource from pData

                    pRet[0] = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, DstPixelFormat, null, pDstBuf_R, iDstBufWidthBytes));
                    pRet[1] = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, DstPixelFormat, null, pDstBuf_G, iDstBufWidthBytes));
                    pRet[2] = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, DstPixelFormat, null, pDstBuf_B, iDstBufWidthBytes));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            pDstBuf_R = null;
            pDstBuf_G = null;
            pDstBuf_B = null;
            // The temporary arrays were just dropped; a forced full collection, run twice around
            // waiting for finalizers, frees them right away instead of at the next natural
            // collection.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return pRet;
        }

        /// <summary>
        /// Splits Bgr24 into three Gray8 planes or Rgb48 into three Gray16 planes. The Invoke
        /// routine writes straight into the locked back buffers of the three new bitmaps, so no
        /// intermediate array or copy is needed.
        /// </summary>
        public unsafe static WriteableBitmap[] RGBExtractSingleChannel(WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return null;
            if ((bitmap.Format != System.Windows.Media.PixelFormats.Bgr24) && (bitmap.Format != System.Windows.Media.PixelFormats.Rgb48))
                return null;

            int iPixelType;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;
            WriteableBitmap[] pRet = new WriteableBitmap[3];

            byte* pSrcBuf = null;
            WriteableBitmap BitmapR = null, BitmapG = null, BitmapB = null;
            byte* pDstBuf_R = null;
            byte* pDstBuf_G = null;
            byte* pDstBuf_B = null;

            int iWidth = bitmap.PixelWidth;
            int iHeight = bitmap.PixelHeight;

            // The source's real BackBufferStride is used; the three destinations share BitmapR's
            // stride, since they have the same width and format and so equal strides.
            int iBufWidthBytes = bitmap.BackBufferStride;
            pSrcBuf = (byte*)bitmap.BackBuffer.ToPointer();

            
             
            PixelFormat DstPixelFormat;
            if (bitmap.Format == System.Windows.Media.PixelFormats.Bgr24)
            {
            	DstPixelFormat = System.Windows.Media.PixelFormats.Gray8;
	        }
            else if (bitmap.Format == System.Windows.Media.PixelFormats.Rgb48) 
            { 
	            DstPixelFormat = System.Windows.Media.PixelFormats.Gray16;
            }
            else 
            {
        	    return null;
            }

            try
            {
                {
                    BitmapR = new WriteableBitmap(iWidth, iHeight, 96, 96, DstPixelFormat, null);
                    BitmapG = new WriteableBitmap(iWidth, iHeight, 96, 96, DstPixelFormat, null);
                    BitmapB = new WriteableBitmap(iWidth, iHeight, 96, 96, DstPixelFormat, null);
                    BitmapR.Lock();
                    BitmapG.Lock();
                    BitmapB.Lock();
                    pDstBuf_R = (byte*)BitmapR.BackBuffer.ToPointer();
                    pDstBuf_G = (byte*)BitmapG.BackBuffer.ToPointer();
                    pDstBuf_B = (byte*)BitmapB.BackBuffer.ToPointer();
                    int iBufWidthBytesR = BitmapR.BackBufferStride;
                    Invoke.MVC_BUF_RGBExtractSingleChannel(pSrcBuf, iPixelType, iBufWidthBytes, iWidth, iHeight, pDstBuf_R, pDstBuf_G, pDstBuf_B, iBufWidthBytesR);
                    // For Bgr24 the array holds BitmapB, BitmapG, BitmapR, the reverse of the
                    // Rgb48 order; Bgr24 stores each pixel's bytes as blue, green, red, while
                    // Rgb48 stores red, green, blue.
                    if (bitmap.Format == System.Windows.Media.PixelFormats.Bgr24) 
                    {
                    	pRet[0] = BitmapB;
	                    pRet[1] = BitmapG;
	                    pRet[2] = BitmapR;
                    }
                    else
                    {
                        pRet[0] = BitmapR;
                        pRet[1] = BitmapG;
                        pRet[2] = BitmapB;
                    }
                    BitmapR.Unlock();
                    BitmapG.Unlock();
                    BitmapB.Unlock();

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return pRet;
        }

        #endregion
        #region Scale
        /// <summary>
        /// Renders a gray or colour image of 8 or 16 bits as an Rgb24 display image. The min/max
        /// window, gamma, saturation and colour options all go to MVC_BUF_Scale. Formats outside
        /// the six listed come back as the same object rather than null. bitmapSaturation must not
        /// be null: its format is read to size its stride even when bSaturation is false.
        /// </summary>
        public unsafe static WriteableBitmap Scale(	int iMax, int iMin, double iGamma,
                                                    WriteableBitmap bitmap, WriteableBitmap bitmapSaturation, bool bSaturation, int iSaturationValue, int iColorGradation, bool bIsInvert)
        {
            if (bitmap == null)
                return null;

            if (bitmap.Format!=System.Windows.Media.PixelFormats.Gray8&&bitmap.Format!=System.Windows.Media.PixelFormats.Indexed8 
                && bitmap.Format != System.Windows.Media.PixelFormats.Bgr24 
                && bitmap.Format != System.Windows.Media.PixelFormats.Rgb24 
                && bitmap.Format != System.Windows.Media.PixelFormats.Gray16 
                && bitmap.Format != System.Windows.Media.PixelFormats.Rgb48)
                return bitmap;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte* pSrc = null;
            byte[] pDst = null;
            byte* pSaturation = null;
            int iWidth = bitmap.PixelWidth;
            int iHeight = bitmap.PixelHeight;
            int iBufWidthBytes = 0;
            int iDstBufWidthBytes = 0;
            int iBufSaturationWidthBytes = 0;

            WriteableBitmap Ret = null;
            PixelFormat DstPixelFormat;

            if ((bitmap.Format == System.Windows.Media.PixelFormats.Gray16) ||(bitmap.Format == System.Windows.Media.PixelFormats.Rgb48)||
                (bitmap.Format == System.Windows.Media.PixelFormats.Bgr24) ||(bitmap.Format == System.Windows.Media.PixelFormats.Rgb24)|| 
                (bitmap.Format == System.Windows.Media.PixelFormats.Gray8) || (bitmap.Format == System.Windows.Media.PixelFormats.Indexed8))
            {
                DstPixelFormat = System.Windows.Media.PixelFormats.Rgb24;
            }
            else return null;

            // Three separate strides, because source, destination and saturation image may differ
            // in bits per pixel; width 101 gives 204 bytes for Gray16 and 304 for Rgb24.
            iBufWidthBytes = ((iWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            iDstBufWidthBytes = ((iWidth * DstPixelFormat.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            iBufSaturationWidthBytes = ((iWidth * bitmapSaturation.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step

            try
            {
                pSrc = (byte*)bitmap.BackBuffer.ToPointer();
                pSaturation = (byte*)bitmapSaturation.BackBuffer.ToPointer();
                // The output goes into a managed array and is then copied into the new bitmap with
                // WritePixels, so the result shares no buffer with either input.
                pDst = new byte[iDstBufWidthBytes * iHeight];

                Invoke.MVC_BUF_Scale(	pSrc, iPixelType, iBufWidthBytes, iWidth, iHeight,
                                        iMax, iMin, iGamma,
                                        pDst, iDstBufWidthBytes,
                                        pSaturation, iBufSaturationWidthBytes, bSaturation, iSaturationValue,iColorGradation, bIsInvert);

                //	renew BitmapSource from pData
                Ret = new WriteableBitmap(iWidth, iHeight, 96, 96, DstPixelFormat, null);
                if (Ret != null)
                    Ret.WritePixels(new System.Windows.Int32Rect(0, 0, iWidth, iHeight), pDst, iDstBufWidthBytes, 0);

            }
            catch (Exception ex)
            {
                throw ex;
            }
            pDst = null;

            return Ret;
        }

        /// <summary>
        /// Maps an 8- or 16-bit image through the min/max window and gamma to a Gray8 image,
        /// optionally inverted. Both bitmaps are locked around the Invoke call, which writes
        /// directly into the result's back buffer at its own stride. A 16-bit format such as Bgr565
        /// passes the depth check, but GetPixelType returns 0 for it, giving null.
        /// </summary>
        public unsafe static WriteableBitmap ScaleSingleChannel(int iMax, int iMin, double iGamma, WriteableBitmap bitmap, bool bIsInvert)
        {
            if (bitmap == null)
                return null;
            if ((bitmap.Format.BitsPerPixel) != 16 && (bitmap.Format.BitsPerPixel != 8))
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            int iWidth = bitmap.PixelWidth;
            int iHeight = bitmap.PixelHeight;
            int iBufWidthBytes = bitmap.BackBufferStride;		//Get BitmapSource Step
            byte* pSrc = null;
            byte* pDst = null;
            WriteableBitmap Ret = null;
            PixelFormat DstPixelFormat = System.Windows.Media.PixelFormats.Gray8;
            try
            {
                Ret = new WriteableBitmap(iWidth, iHeight, 96, 96, DstPixelFormat, null);
                int iDstBufWidthBytes = Ret.BackBufferStride;

                bitmap.Lock();
                Ret.Lock();

                pSrc = (byte*)bitmap.BackBuffer.ToPointer();
                pDst = (byte*)Ret.BackBuffer.ToPointer();
                Invoke.MVC_BUF_ScaleSingleChannel(	pSrc, iPixelType, iBufWidthBytes, iWidth, iHeight,
                                                    iMax, iMin, iGamma,
                                                    pDst, iDstBufWidthBytes, bIsInvert);

                bitmap.Unlock();
                Ret.Unlock();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            ;
            return Ret;
        }

        /// <summary>
        /// Scales a Gray16 or Rgb48 image with the given window, gamma and iColor into an 8-bit
        /// buffer (Gray8 or Rgb24). It then converts that buffer to Bgr24, so the result is Bgr24
        /// for both inputs. Any other format gives null.
        /// </summary>
        public unsafe static WriteableBitmap SaturationScale(int iMax, int iMin, double iGamma, int iColor, WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return null;
            if (bitmap.Format != System.Windows.Media.PixelFormats.Gray16 && bitmap.Format != System.Windows.Media.PixelFormats.Rgb48)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte* pSrc = null;
            byte[] pDst = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step

            pSrc = (byte*)bitmap.BackBuffer.ToPointer();
            PixelFormat DstPixelFormat;
            if (bitmap.Format == System.Windows.Media.PixelFormats.Gray16)
            {
                DstPixelFormat = System.Windows.Media.PixelFormats.Gray8;
            }
            else if (bitmap.Format == System.Windows.Media.PixelFormats.Rgb48)
            {
                DstPixelFormat = System.Windows.Media.PixelFormats.Rgb24;
            }
            else
            {
                return null;
            }
            // Destination stride for the 8-bit intermediate, e.g. Gray16 input of width 101 gives
            // Gray8 rows of (808+31)/32*4 = 104 bytes.
            int iDstBufWidthBytes = ((bitmap.PixelWidth * DstPixelFormat.BitsPerPixel + 31) / 32) * 4;
            pDst = new byte[iDstBufWidthBytes * bitmap.PixelHeight];

            Invoke.MVC_BUF_SaturationScale(pSrc, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight,
                                           iMax, iMin, iGamma, pDst, iDstBufWidthBytes, iColor);
            //	renew BitmapSource
            WriteableBitmap tmp = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, DstPixelFormat, null, pDst, iDstBufWidthBytes));
            // FormatConvertedBitmap converts on demand; wrapping it in a WriteableBitmap at the
            // end pulls the converted Bgr24 pixels into an editable bitmap.
            FormatConvertedBitmap pRet_fcb = new System.Windows.Media.Imaging.FormatConvertedBitmap();
            pRet_fcb.BeginInit();
            pRet_fcb.DestinationFormat = System.Windows.Media.PixelFormats.Bgr24;
            pRet_fcb.Source = tmp;
            pRet_fcb.EndInit();
            tmp = null;
            pDst = null;
            return new WriteableBitmap(pRet_fcb);
        }
        #endregion

        #region AutoScale
        /// <summary>
        /// Like Scale, but MVC_BUF_AutoScale also chooses the window. It receives iMaxValue and
        /// iMinValue by reference, and whatever it leaves there is returned to the caller. Source
        /// and saturation pixels are first copied into managed arrays, so the call never works on
        /// either back buffer. Only Gray16 and Rgb48 are accepted, and the output is Rgb24.
        /// </summary>
        public static WriteableBitmap AutoScale(WriteableBitmap bitmap, ref int iMaxValue, ref int iMinValue, WriteableBitmap bitmapSaturation, bool bSaturation, int iSaturationValue, int iColorGradation)
        {
            if (bitmap == null)
                return null;
            if (bitmap.Format != System.Windows.Media.PixelFormats.Gray16 && bitmap.Format != System.Windows.Media.PixelFormats.Rgb48)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte[] pSrc = null;
            byte[] pDst = null;
            byte[] pSaturation = null;

            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            pSrc = new byte[bitmap.PixelHeight * iBufWidthBytes];
            bitmap.CopyPixels(pSrc, iBufWidthBytes, 0);

            PixelFormat DstPixelFormat;
            if (bitmap.Format == System.Windows.Media.PixelFormats.Gray16 || bitmap.Format == System.Windows.Media.PixelFormats.Rgb48)
            {
                DstPixelFormat = System.Windows.Media.PixelFormats.Rgb24;
            }
            else
            {
                pSrc = null;
                return null;
            }
            int iDstBufWidthBytes = ((bitmap.PixelWidth * DstPixelFormat.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            pDst = new byte[iDstBufWidthBytes * bitmap.PixelHeight];

            // bitmapSaturation must not be null. CopyPixels copies all of it into a buffer sized
            // from bitmap's width and height, so it can't be wider or taller than bitmap.
            int iSaturationWidthBytes = ((bitmap.PixelWidth * bitmapSaturation.Format.BitsPerPixel + 31) / 32) * 4; //Get BitmapSource Step
            pSaturation = new byte[iSaturationWidthBytes * bitmap.PixelHeight];
            bitmapSaturation.CopyPixels(pSaturation, iSaturationWidthBytes, 0);

            Invoke.MVC_BUF_AutoScale(	pSrc, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight,
                                        pDst, iDstBufWidthBytes,
                                        ref iMaxValue, ref iMinValue,
                                        pSaturation, iSaturationWidthBytes, bSaturation, iSaturationValue, iColorGradation);

            //	renew BitmapSource from pData
            WriteableBitmap bitmapRet = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, DstPixelFormat, null, pDst, iDstBufWidthBytes));
            pSaturation = null;
            pDst = null;
            pSrc = null;

            return bitmapRet;
        }
        #endregion

        #region GetPixel & SetPixel
        public unsafe static void SetPixel(int iXPos, int iYPos, int[] pValue, BitmapSource bitmap)
        {
            if (bitmap == null)
            {
                return;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
            {
                return;
            }
            byte[] pBuf = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pBuf = new byte[bitmap.PixelHeight * iBufWidthBytes];
            bitmap.CopyPixels(pBuf, iBufWidthBytes, 0);
            Invoke.MVC_BUF_SetPixel(pBuf, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, iXPos, iYPos, pValue);
            pBuf = null;
        }
        /// <summary>
        /// A managed copy of the whole image is made for one lookup, so every call costs a full
        /// pixel copy; the three-element iValue handed to MVC_BUF_GetPixel is what the caller gets
        /// back.
        /// </summary>
        public unsafe static int[] GetPixel(int iXPos, int iYPos, BitmapSource bitmap)
        {
            if (bitmap == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
            {
                return null;
            }
            byte[] pBuf = null;
            int[] iValue = new int[3];
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pBuf = new byte[bitmap.PixelHeight * iBufWidthBytes];
            bitmap.CopyPixels(pBuf, iBufWidthBytes, 0);
            Invoke.MVC_BUF_GetPixel(pBuf, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, iXPos, iYPos, iValue);
            pBuf = null;
            return iValue;
        }
        #endregion

        #region Crop
        /// <summary>
        /// Copies rect out of the source into a new bitmap of the same format. Rect values are
        /// truncated to int, e.g. X 10.9 becomes 10 and Width 50.5 becomes 50, and the same
        /// truncated values size the buffer, the ROI and the result, so these stay consistent. The
        /// ROI reaches MVC_BUF_Crop as {x, y, width, height}.
        /// </summary>
        public unsafe static WriteableBitmap Crop(Rect rect, WriteableBitmap srcBitmap)
        {
            if (srcBitmap == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcBitmap.Format)) == 0)
            {
                return null;
            }
            byte* pBuf = null;
            byte[] pRetBuf = null;
            PixelFormat DestBitmapPixelFormat = srcBitmap.Format;
            int iBufWidthBytes = ((srcBitmap.PixelWidth * DestBitmapPixelFormat.BitsPerPixel + 31) / 32) * 4;

            pBuf = (byte*)srcBitmap.BackBuffer.ToPointer();

            
            // The crop's stride comes from its own width, e.g. a 50-pixel Gray16 crop uses
            // (800+31)/32*4 = 100 bytes.
            int iRetBufWidthBytes = ((int)rect.Width * DestBitmapPixelFormat.BitsPerPixel + 31) / 32 * 4;
            pRetBuf = new byte[iRetBufWidthBytes * (int)rect.Height];
            int[] iRoi = { (int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height };
            Invoke.MVC_BUF_Crop(pBuf, iPixelType, iBufWidthBytes, pRetBuf, iRetBufWidthBytes, iRoi);

            // WritePixels copies the crop buffer into the result's back buffer at the crop stride.
            WriteableBitmap Ret = new WriteableBitmap((int)rect.Width, (int)rect.Height, 96, 96, DestBitmapPixelFormat, null);
            if (Ret != null)
                Ret.WritePixels(new System.Windows.Int32Rect(0, 0, (int)rect.Width, (int)rect.Height), pRetBuf, iRetBufWidthBytes, 0);

            pRetBuf = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

            return Ret;
        }

        /// <summary>
        /// Same crop as the WriteableBitmap overload, but the source is first copied into a
        /// WriteableBitmap to get a back-buffer pointer, and the result is a plain BitmapSource
        /// built from the crop buffer.
        /// </summary>
        public unsafe static BitmapSource Crop(Rect rect, BitmapSource srcBitmap)
        {
            if (srcBitmap == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcBitmap.Format)) == 0)
            {
                return null;
            }
            byte* pBuf = null;
            byte[] pRetBuf = null;
            WriteableBitmap srcWriteableBitmap = new WriteableBitmap(srcBitmap);
            PixelFormat DestBitmapPixelFormat = srcWriteableBitmap.Format;
            int iBufWidthBytes = ((srcWriteableBitmap.PixelWidth * DestBitmapPixelFormat.BitsPerPixel + 31) / 32) * 4;

            pBuf = (byte*)srcWriteableBitmap.BackBuffer.ToPointer();

            int iRetBufWidthBytes = ((int)rect.Width * DestBitmapPixelFormat.BitsPerPixel + 31) / 32 * 4;
            pRetBuf = new byte[iRetBufWidthBytes * (int)rect.Height];
            int[] iRoi = { (int)rect.X, (int)rect.Y, (int)rect.Width, (int)rect.Height };
            Invoke.MVC_BUF_Crop(pBuf, iPixelType, iBufWidthBytes, pRetBuf, iRetBufWidthBytes, iRoi);

            BitmapSource Ret = BitmapSource.Create((int)rect.Width, (int)rect.Height, 96, 96, srcWriteableBitmap.Format, null, pRetBuf, iRetBufWidthBytes);
            pRetBuf = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            return Ret;

        }
        #endregion

        #region Despeckle
        /// <summary>
        /// Returns the pixels packed with no row padding. The stride is width times whole bytes per
        /// pixel, e.g. 101 Gray16 pixels give 202-byte rows where the 4-byte-aligned stride would
        /// be 204. Formats below 8 bits round up to one byte per pixel: (1+7)/8 = 1.
        /// </summary>
        public static byte[] GetBytesFromBitmapSource(BitmapSource bmp) 
        { 
            int width = bmp.PixelWidth; 
            int height = bmp.PixelHeight; 
            int bytesPerPixel = (bmp.Format.BitsPerPixel + 7) / 8; 
            int stride = width * bytesPerPixel; 
            byte[] pixelBytes = new byte[height * stride]; 
            bmp.CopyPixels(pixelBytes, stride, 0); 
            return pixelBytes; 
        } 
        /// <summary>
        /// Filters into a new buffer with the same size, stride and format. The result is returned
        /// as a BitmapSource, not a WriteableBitmap, at 96 dpi without a palette; null or
        /// unsupported input gives null.
        /// </summary>
        public unsafe static BitmapSource Despeckle(WriteableBitmap bitmap)
        {
            if (bitmap == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
            {
                return null;
            }

            byte* pSrc = null;
            byte[] pRet = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pSrc = (byte*)bitmap.BackBuffer.ToPointer();

            int iRetBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pRet = new byte[iRetBufWidthBytes * bitmap.PixelHeight];

            Invoke.MVC_BUF_Despeckle(pSrc, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, pRet, iRetBufWidthBytes);

            BitmapSource Ret = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, bitmap.Format, null, pRet, iRetBufWidthBytes);
            pRet = null;
            return Ret;
        }
        #endregion

        #region Rotate
        /// <summary>
        /// Rotates by dAngle degrees into a buffer sized from the rotated corners, so the output
        /// size generally differs from the input. The computed size and the original angle in
        /// degrees both go to MVC_BUF_Rotate.
        /// </summary>
        public unsafe static WriteableBitmap Rotate(double dAngle, WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte* pSrc = null;
            byte[] pRet = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pSrc = (byte*)bitmap.BackBuffer.ToPointer();

            //calculate dest dimensions
            double angle = (-dAngle * Math.Acos(0) / 90);
            int dstBufWidthBytes;
            int iRetBufWidthBytes;
            int dstWidth, dstHeight;
            {
                int iWidth = bitmap.PixelWidth;
                int iHeight = bitmap.PixelHeight;
                // cs and si use the radian angle computed above, which is negated: Math.Acos(0) is
                // π/2, so angle = -dAngle·π/180. For example, dAngle 90 gives -π/2, cs ≈ 0 and si
                // = -1.
                double cs = Math.Cos(angle);
                double si = Math.Sin(angle);
                Point A = new Point(0, 0);
                Point B = new Point(iWidth, 0);
                Point C = new Point(0, iHeight);
                Point D = new Point(iWidth - 1, iHeight);
                Point A1 = new Point();
                Point B1 = new Point();
                Point C1 = new Point();
                Point D1 = new Point();
                Point Min = new Point();
                Point Max = new Point();
                Point TL = new Point();
                Point BR = new Point();
                A1.X = A.X;
                A1.Y = A.Y;
                // Each corner is rotated about the origin and floored; A stays at (0,0). Worked
                // example, a 100×50 image at dAngle 90: B1 = (0,-100), C1 = (50,0), and D from
                // (99,50) becomes D1 = (50,-99).
                B1.X = (long)Math.Floor(B.X * cs - B.Y * si);
                B1.Y = (long)Math.Floor(B.X * si + B.Y * cs);
                C1.X = (long)Math.Floor(C.X * cs - C.Y * si);
                C1.Y = (long)Math.Floor(C.X * si + C.Y * cs);
                D1.X = (long)Math.Floor(D.X * cs - D.Y * si);
                D1.Y = (long)Math.Floor(D.X * si + D.Y * cs);
                // Bounding box of the four rotated corners; in the example Min = (0,-100) and Max
                // = (50,0).
                Min.X = Math.Min(Math.Min(A1.X, B1.X), Math.Min(C1.X, D1.X));
                Min.Y = Math.Min(Math.Min(A1.Y, B1.Y), Math.Min(C1.Y, D1.Y));
                Max.X = Math.Max(Math.Max(A1.X, B1.X), Math.Max(C1.X, D1.X));
                Max.Y = Math.Max(Math.Max(A1.Y, B1.Y), Math.Max(C1.Y, D1.Y));
                // Two extra pixels are added to the right and bottom extents. The example gives
                // dstWidth = 2+50-0 = 52 and dstHeight = 2+0-(-100) = 102.
                TL.X = Min.X; TL.Y = 2 + Max.Y;
                BR.X = 2 + Max.X; BR.Y = Min.Y;
                dstWidth = (int)(BR.X - Min.X);
                dstHeight = (int)(TL.Y - Min.Y);
                dstBufWidthBytes = ((dstWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
                iRetBufWidthBytes = dstBufWidthBytes;
            }

            pRet = new byte[iRetBufWidthBytes * dstHeight];


            // The Invoke call receives the destination width, height and stride chosen here, plus
            // dAngle in degrees rather than the radian value used for sizing.
            Invoke.MVC_BUF_Rotate(pSrc, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, pRet, dstWidth, dstHeight, iRetBufWidthBytes, dAngle);

            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(dstWidth, dstHeight, 96, 96, bitmap.Format, null, pRet, iRetBufWidthBytes));
            pRet = null;
            return Ret;
        }

        /// <summary>
        /// Rotates with WPF's TransformedBitmap instead of the Invoke routine and keeps the source
        /// format. TransformedBitmap supports only rotations in multiples of 90 degrees.
        /// </summary>
        public static WriteableBitmap RotateNoChange(double dAngle, WriteableBitmap bitmap)
        {
            if (bitmap == null)
                return null;

            TransformedBitmap TransformBitmap = new TransformedBitmap();
            TransformBitmap.BeginInit();
            TransformBitmap.Source = bitmap;
            RotateTransform myTransform = new RotateTransform(dAngle);
            TransformBitmap.Transform = myTransform;
            TransformBitmap.EndInit();

            return new WriteableBitmap(TransformBitmap);
        }
        #endregion

        #region Flip
        /// <summary>
        /// Mirrors the image through MVC_BUF_Flip; mode is passed through unchanged. Unlike most
        /// routines here, an unsupported format returns the input object itself rather than null.
        /// </summary>
        public unsafe static WriteableBitmap Flip(WriteableBitmap bitmap, int mode)
        {
            if (bitmap == null)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return bitmap;

            byte* pSrc = null;
            byte[] pRet = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pSrc = (byte*)bitmap.BackBuffer.ToPointer();

            int iRetBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pRet = new byte[iRetBufWidthBytes * bitmap.PixelHeight];


            Invoke.MVC_BUF_Flip(pSrc, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, pRet, iRetBufWidthBytes, mode);

            // Only Indexed8 needs its palette: without it the index values in the new bitmap would
            // have no colour table. Other formats pass null.
            BitmapPalette myPalette = null;
            if (bitmap.Format == System.Windows.Media.PixelFormats.Indexed8)
            {
                myPalette = bitmap.Palette;
            }

            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, bitmap.Format, myPalette, pRet, iRetBufWidthBytes));
            pRet = null;
            return Ret;
        }

        /// <summary>
        /// Same TransformedBitmap rotation as RotateNoChange, with the bitmap and angle arguments
        /// in the other order.
        /// </summary>
        public static WriteableBitmap WpfRotate(WriteableBitmap srcBitmap, double angle)
        {
            if (srcBitmap == null)
                return null;

            RotateTransform transform = new RotateTransform(angle);

            TransformedBitmap TransformBitmap = new TransformedBitmap();
            TransformBitmap.BeginInit();
            TransformBitmap.Source = srcBitmap;
            TransformBitmap.Transform = transform;
            TransformBitmap.EndInit();

            return new WriteableBitmap(TransformBitmap);
        }

        /// <summary>
        /// Axis selector for WpfFlip: Horizontal negates X (mirrors left to right), Vertical
        /// negates Y (mirrors top to bottom).
        /// </summary>
        public enum FlipAxis
        {
            Horizontal = 0,
            Vertical = 1
        }

        /// <summary>
        /// Mirrors with a ScaleTransform of -1 on one axis. A FlipAxis value outside the two
        /// members keeps both scales at 1, so the result is an unmirrored copy.
        /// </summary>
        public static WriteableBitmap WpfFlip(WriteableBitmap srcBitmap, FlipAxis flip)
        {
            if (srcBitmap == null)
                return null;

            double scaleX = 1.0, scaleY = 1.0;

            if (flip == FlipAxis.Horizontal)
            {
                scaleX = -1.0;
                scaleY = 1.0;
            }
            else if (flip == FlipAxis.Vertical)
            {
                scaleX = 1.0;
                scaleY = -1.0;
            }

            Transform transform = new ScaleTransform(scaleX, scaleY);
            TransformedBitmap TransformBitmap = new TransformedBitmap();
            TransformBitmap.BeginInit();
            TransformBitmap.Source = srcBitmap;
            TransformBitmap.Transform = transform;
            TransformBitmap.EndInit();

            return new WriteableBitmap(TransformBitmap);
        }
        #endregion

        #region Text Overlay
        /// <summary>
        /// Indexed8 is treated as one 8-bit channel, so routines given it work on palette indices
        /// rather than colours. Formats with alpha, 32-bit, floating-point or packed 16-bit colour
        /// formats return 0.
        /// </summary>
        public static int GetPixelType(System.Windows.Media.PixelFormat pf)
        {
            //PIXEL_TYPE_8U_C1 = 1;
            //PIXEL_TYPE_16U_C1 = 2;
            //PIXEL_TYPE_8U_C3 = 3;
            //PIXEL_TYPE_16U_C3 = 4;
            if (pf == System.Windows.Media.PixelFormats.Gray8 || pf == System.Windows.Media.PixelFormats.Indexed8)
                return P8uC1;
            else if (pf == System.Windows.Media.PixelFormats.Gray16)
                return P16uC1;
            else if (pf == System.Windows.Media.PixelFormats.Bgr24)
                return P8uC3;
            else if (pf == System.Windows.Media.PixelFormats.Rgb48)
                return P16uC3;
            else if (pf == System.Windows.Media.PixelFormats.Rgb24)
                return P8uC3_1;
            else
                return 0;
        }
        /// <summary> 
        /// Load Text On 8 Bit Image 
        /// </summary> 
        /// <param name="bitmap">image</param> 
        /// <param name="sContent">build during passed string</param> 
        /// <returns></returns> 
        public unsafe static WriteableBitmap TextOverlay(WriteableBitmap bitmap, String sContent)
        {
            if (bitmap == null)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte* pBuf = null;
            byte[] pData = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;

            pBuf = (byte*)bitmap.BackBuffer.ToPointer();
            // pData has the same 4-byte-aligned size as the source, so the result keeps its width,
            // height and format; MVC_BUF_TextOverlay receives both the back buffer and pData.
            pData = new byte[(((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4) * bitmap.PixelHeight];

            char[] chTextData = { 'a', 'a', 'a', 'a', 'a' };
            int[] iWordPos = { 10, 10, 100, 100 };
            Invoke.MVC_BUF_TextOverlay(pBuf, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight, chTextData, 6, iWordPos, pData);

            // renew BitmapSource from pData 
            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, bitmap.Format, null, pData, iBufWidthBytes));

            pData = null;
            return Ret;
        }
        #endregion

        #region Text Mask
        /// <summary>
        /// Works on managed copies: MVC_BUF_TextMask receives pSrcBuf and the mask copy, and the
        /// result is built from pSrcBuf afterwards, so the input bitmap object is not modified.
        /// Source and mask strides are computed separately because the mask may have another size
        /// or format.
        /// </summary>
        public static BitmapSource TextMask(BitmapSource bitmap, BitmapSource bitmapMask)
        {
            if (bitmap == null || bitmapMask == null)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte[] pSrcBuf = null;
            byte[] pMaskBuf = null;
            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pSrcBuf = new byte[bitmap.PixelHeight * iBufWidthBytes];
            bitmap.CopyPixels(pSrcBuf, iBufWidthBytes, 0);

            int iMaskBufWidthBytes = ((bitmapMask.PixelWidth * bitmapMask.Format.BitsPerPixel + 31) / 32) * 4;
            pMaskBuf = new byte[bitmapMask.PixelHeight * iMaskBufWidthBytes];
            bitmapMask.CopyPixels(pMaskBuf, iMaskBufWidthBytes, 0);
            byte[] pData = new byte[(((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4) * bitmap.PixelHeight];
            Invoke.MVC_BUF_TextMask(pSrcBuf, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight,
                                    pMaskBuf, iMaskBufWidthBytes);

            BitmapSource Ret = BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, bitmap.Format, null, pSrcBuf, iBufWidthBytes);
            pSrcBuf = null;
            pMaskBuf = null;
          
            return Ret;
        }

        /// <summary>
        /// Hands the source back buffer, a copy of the mask and a ROI to MVC_BUF_Animation, which
        /// writes pData; the result is built from pData in the source format at 96 dpi.
        /// </summary>
        public unsafe static WriteableBitmap Animation(WriteableBitmap bitmap, BitmapSource bitmapMask, Rect rect)
        {
            if (bitmap == null || bitmapMask == null)
                return null;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(bitmap.Format)) == 0)
                return null;

            byte* pSrcBuf = null;
            byte[] pMaskBuf = null;
            byte[] pData = null;

            int iBufWidthBytes = ((bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 31) / 32) * 4;
            pSrcBuf = (byte*)bitmap.BackBuffer.ToPointer();
            pData = new byte[iBufWidthBytes * bitmap.PixelHeight];
            int iMaskBufWidthBytes = ((bitmapMask.PixelWidth * bitmapMask.Format.BitsPerPixel + 31) / 32) * 4;
            pMaskBuf = new byte[bitmapMask.PixelHeight * iMaskBufWidthBytes];

            bitmapMask.CopyPixels(pMaskBuf, iMaskBufWidthBytes, 0);

            // ROI width and height are clipped to the mask size, e.g. a 40×30 mask with a 100×20
            // rect gives {x, y, 40, 20}; x and y are truncated but not clipped.
            int[] iRoi = { (int)rect.X, (int)rect.Y, (int)Math.Min(bitmapMask.PixelWidth, rect.Width), (int)Math.Min(bitmapMask.PixelHeight, rect.Height) };
            Invoke.MVC_BUF_Animation(	pSrcBuf, iPixelType, iBufWidthBytes, bitmap.PixelWidth, bitmap.PixelHeight,
                                        pMaskBuf, iMaskBufWidthBytes, iRoi,
                                        pData);
            // renew BitmapSource from pData 
            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(bitmap.PixelWidth, bitmap.PixelHeight, 96, 96, bitmap.Format, null, pData, iBufWidthBytes));

            pData = null;
            pMaskBuf = null;
            return Ret;
        }
        #endregion

        #region RGBCompose
        /// <summary>
        /// Builds one colour image from up to three single-channel planes, any of which may be
        /// null; only all three null gives null. Width, height, stride and pixel type come from the
        /// last non-null plane in R, G, B order, so the planes are expected to share size and
        /// depth. 8-bit planes give Bgr24 and 16-bit planes give Rgb48; a missing plane reaches
        /// MVC_BUF_RGBCompose as a null pointer.
        /// </summary>
        public unsafe static WriteableBitmap RGBCompose(WriteableBitmap bitmapR, WriteableBitmap bitmapG, WriteableBitmap bitmapB)
        {
            if (bitmapR == null && bitmapG == null && bitmapB == null)
                return null;

            int iPixelType = 0;
            int iWidth = 0;
            int iHeight = 0;
            int iBufWidthBytes = 0;
            int iDstBufWidthBytes = 0;
            PixelFormat DestBitmapPixelFormat;
            byte* pR = null;
            byte* pG = null;
            byte* pB = null;
            byte[] pDst = null;
            WriteableBitmap Ret = null;

            try
            {
                if (bitmapR != null)
                {
                    bitmapR.Lock();
                    // Only P8uC1 (Gray8, Indexed8) or P16uC1 (Gray16) planes are accepted; a
                    // colour plane ends the call with null.
                    if ((iPixelType = GetPixelType(bitmapR.Format)) != P8uC1 && iPixelType != P16uC1)
                    {
                        return null;
                    }
                    iWidth = bitmapR.PixelWidth;
                    iHeight = bitmapR.PixelHeight;
                    iBufWidthBytes = ((bitmapR.PixelWidth * bitmapR.Format.BitsPerPixel + 31) / 32) * 4;
                    pR = (byte*)bitmapR.BackBuffer.ToPointer();
                }
                if (bitmapG != null)
                {
                    bitmapG.Lock();
                    if ((iPixelType = GetPixelType(bitmapG.Format)) != P8uC1 && iPixelType != P16uC1)
                    {
                        return null;
                    }
                    iWidth = bitmapG.PixelWidth;
                    iHeight = bitmapG.PixelHeight;
                    iBufWidthBytes = ((bitmapG.PixelWidth * bitmapG.Format.BitsPerPixel + 31) / 32) * 4;
                    pG = (byte*)bitmapG.BackBuffer.ToPointer();
                }
                if (bitmapB != null)
                {
                    bitmapB.Lock();
                    if ((iPixelType = GetPixelType(bitmapB.Format)) != P8uC1 && iPixelType != P16uC1)
                    {
                        return null;
                    }
                    iWidth = bitmapB.PixelWidth;
                    iHeight = bitmapB.PixelHeight;
                    iBufWidthBytes = ((bitmapB.PixelWidth * bitmapB.Format.BitsPerPixel + 31) / 32) * 4;
                    pB = (byte*)bitmapB.BackBuffer.ToPointer();
                }
                // Output stride from the chosen format; for width 101, Bgr24 gives 304 bytes and
                // Rgb48 gives (4848+31)/32*4 = 608 bytes.
                if (iPixelType == P8uC1)
                {
                    iDstBufWidthBytes = ((iWidth * System.Windows.Media.PixelFormats.Bgr24.BitsPerPixel + 31) / 32) * 4;
                    DestBitmapPixelFormat = System.Windows.Media.PixelFormats.Bgr24;
                    pDst = new byte[iDstBufWidthBytes * iHeight];
                }
                else
                {
                    iDstBufWidthBytes = ((iWidth * System.Windows.Media.PixelFormats.Rgb48.BitsPerPixel + 31) / 32) * 4;
                    DestBitmapPixelFormat = System.Windows.Media.PixelFormats.Rgb48;
                    pDst = new byte[iDstBufWidthBytes * iHeight];
                }

                Invoke.MVC_BUF_RGBCompose(	pR, pG, pB,
                                            iPixelType, iBufWidthBytes,
                                            iWidth, iHeight,
                                            pDst, iDstBufWidthBytes);
                //	renew BitmapSource
                Ret = new WriteableBitmap(iWidth, iHeight, 96, 96, DestBitmapPixelFormat, null);

                Ret.WritePixels(new System.Windows.Int32Rect(0, 0, iWidth, iHeight), pDst, iDstBufWidthBytes, 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Locks are released in finally, so an exception from the Invoke call or
                // WritePixels doesn't leave a plane locked.
                if (bitmapR != null) bitmapR.Unlock();
                if (bitmapG != null) bitmapG.Unlock();
                if (bitmapB != null) bitmapB.Unlock();
            }
            pDst = null;
            return Ret;
        }
        #endregion
        #region ImageAdd
        /// <summary>
        /// Steps are packed row widths in bytes, 2 per 16-bit sample and 4 per float: width 101
        /// gives 202 and 404. lSrcData1 must therefore have no row padding. The float source and
        /// destination share the 32f step.
        /// </summary>
        public static void AddDivided16uTo32f(byte[] lSrcData1, float[] lSrcData2, float[] lDstData, int iWidth, int iHeight, int iDivisorConstant)
        {
            int iStep32f = iWidth * 4;
            int iStep16u = iWidth * 2;
            Invoke.MVC_BUF_AddDivided16uTo32f(lSrcData1, iStep16u, lSrcData2, lDstData, iStep32f, iWidth, iHeight, iDivisorConstant);
        }
        /// <summary>
        /// Same packed-stride rule as AddDivided16uTo32f, without a divisor; dstData is the only
        /// float buffer passed.
        /// </summary>
        public static void Add16uTo32f(byte[] srcData, float[] dstData, int iWidth, int iHeight)
        {
            int iStep32f = iWidth * 4;
            int iStep16u = iWidth * 2;
            Invoke.MVC_BUF_Add16uTo32f(srcData, iStep16u, dstData, iStep32f, iWidth, iHeight);
        }
        #endregion
        /// <summary>
        /// Direct pass-through: no step is given, so MVC_BUF_DivC_32f_C1R receives only width and
        /// height for the two float arrays.
        /// </summary>
        public static void DivC_32f_C1R(float[] fSrcData,int iDivisor, float[] fDstData, int iWidth, int iHeight)
        {
            Invoke.MVC_BUF_DivC_32f_C1R(fSrcData, iDivisor, fDstData, iWidth, iHeight);
        }

        /// <summary>
        /// lDstData is a raw pointer, and both steps are byte strides chosen by the caller;
        /// ImageDivAndScale, for example, passes width*4 for the floats and the bitmap's
        /// BackBufferStride for the destination.
        /// </summary>
        public unsafe static void Scale32fTo16u(float[] lSrcData, int iSrcStep, byte* lDstData, int iDstStep, int iWidth,int iHeight)
        {
            Invoke.MVC_BUF_Scale32fTo16u(lSrcData, iSrcStep, lDstData, iDstStep, iWidth, iHeight);
        }

        /// <summary>
        /// lSrc rows are passed at the 4-byte-aligned Gray16 stride, lSrcDst rows at width*2 bytes:
        /// width 101 gives 204 and 202. A nonzero return from MVC_BUF_Sub16u is only written to the
        /// trace and not thrown, so callers can't see a failure.
        /// </summary>
        public static void Sub16uTo16u(byte[] lSrc, byte[] lSrcDst, int iWidth, int iHeight)
        {
            int iSrcStep = iWidth * 2;
            int iSrcDstStep = iWidth * 2;

            iSrcStep = ((iWidth * System.Windows.Media.PixelFormats.Gray16.BitsPerPixel + 31) / 32) * 4;
            if (Invoke.MVC_BUF_Sub16u(lSrc, lSrcDst, iSrcStep, iSrcDstStep, iWidth, iHeight) != 0)
            {
                Trace.WriteLine("Sub16u Failed!");
            }
        }

        /// <summary>
        /// Hands pHist, pLevels, nLevels and the lower and upper bounds to
        /// MVC_BUF_HistogramEven_16u_C1R; callers read the counts from pHist afterwards. Any pixel
        /// type from P8uC1 to P8uC3_1 passes the format check, and the type itself is not passed
        /// on. A failure is only traced, so pHist then keeps whatever it held before.
        /// </summary>
        public unsafe static void ImageHistogramEven_16u_C1R(WriteableBitmap bitmap, int[] pHist, int[] pLevels, int nLevels, int nLowerLevel, int nUpperLevel)
        {
            if (bitmap == null)
            {
                return;
            }

            int iPixelType = 0;
            int pWidth = bitmap.PixelWidth, pHeight = bitmap.PixelHeight, nBits = bitmap.Format.BitsPerPixel;
            int iBufWidthBytes = 0;
            byte* pData = null;
            if (bitmap != null)
            {
                if ((iPixelType = GetPixelType(bitmap.Format)) < P8uC1 || (iPixelType > P8uC3_1))//ensure bitmap format is supported.
                {
                    return;
                }

                iBufWidthBytes = ((pWidth * nBits + 31) / 32) * 4;
                pData = (byte*)bitmap.BackBuffer.ToPointer();
            }

            if (Invoke.MVC_BUF_HistogramEven_16u_C1R(pData, iBufWidthBytes, pWidth, pHeight, pHist, pLevels, nLevels, nLowerLevel, nUpperLevel) != 0)
            {
                Trace.WriteLine("ImageHistogramEven Failed!");
            }
        }


        #region Auto scale

        /// <summary>
        /// Picks display limits by clipping small tails of the histogram. The mode, the most
        /// frequent bin, is compared with the image's Min and Max: if it lies closer to Max, both
        /// tails are 0.2%; otherwise the dark tail grows to 2%. rateRight limits the low end and
        /// rateLeft the high end. 8-bit formats use 256 bins; 16-bit formats use 3001 bins mapped
        /// back to pixel values. Colour images take the largest of the three channel counts per
        /// bin. Unsupported input leaves both refs unchanged.
        /// </summary>
        public unsafe static void GetAutoScaleValues(WriteableBitmap srcBitmap, ref int nMaxValue, ref int nMinValue)
        {
            if (srcBitmap == null)
                return;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcBitmap.Format)) == 0)
                return;

            int iWidth = srcBitmap.PixelWidth;
            int iHeight = srcBitmap.PixelHeight;
            int iBufWidthBytes = srcBitmap.BackBufferStride;

            byte* pSrcBuf = (byte*)srcBitmap.BackBuffer.ToPointer();

            if (iPixelType == P8uC1)
            {
                int nlower = 0;
                int nupper = 0x100;

                // Row 0 of the returned array holds the single channel's counts.
                int[,] pHist1dim = GetHistogramEven(srcBitmap, 0x100, nlower, nupper);

                int nMaxfreqh = 0, nMaxfreqv = 0;

                // Finds the mode; with ties the lowest bin wins because the comparison is strict.
                for (int i = 0; i < 256; i++)
                    if (pHist1dim[0, i] > nMaxfreqh)
                    {
                        nMaxfreqh = pHist1dim[0, i]; nMaxfreqv = i;
                    }

                int MinValue = Min(srcBitmap);
                int MaxValue = Max(srcBitmap);

                double rateLeft = 0;
                double rateRight = 0;

                // Example: Min 10, Max 240, mode 200 gives |240-200| = 40 < |10-200| = 190, so
                // both tails are 0.002. A mode at 30 would give 210 against 20, and the dark tail
                // would be 0.02.
                if (Math.Abs(MaxValue - nMaxfreqv) < Math.Abs(MinValue - nMaxfreqv))
                {
                    rateLeft = 0.002;
                    rateRight = 0.002;
                }
                else
                {
                    rateLeft = 0.002;
                    rateRight = 0.02;
                }

                double dchmax = 0xFF, dchmin = 0, t = 0, t1 = 0;
                double sum = iWidth * iHeight;
                // Walks in from both ends at once: bins 0..254 from below and 255..1 from above.
                // dchmin is the last bin whose running share from below stays under rateRight.
                // With 1000 pixels, rate 0.02 and counts 5, 10, 30 in bins 0 to 2, the shares are
                // 0.005, 0.015 and 0.045, so dchmin = 1. dchmax works the same way from 255 down
                // with rateLeft; if no bin qualifies, the defaults 0 and 255 remain.
                for (int i = 0; i < 0xFF; i++)
                {
                    t = t + pHist1dim[0, i];
                    if ((t / sum) < rateRight)
                        dchmin = i;

                    t1 = t1 + pHist1dim[0, 0xFF - i];
                    if ((t1 / sum) < rateLeft)
                        dchmax = 0xFF - i;

                    // Stops once both running shares exceed their rates; a share exactly equal to
                    // its rate doesn't end the loop.
                    if ((t / sum > rateRight) && (t1 / sum > rateLeft))
                        break;
                }

                nMaxValue = (int)dchmax;
                nMinValue = (int)dchmin;

                return;
            }
           
            else if (iPixelType == P8uC3 || iPixelType == P8uC3_1)
            {
                int nlower = 0;
                int nupper = 0x100;

                int[,] pData = GetHistogramEven(srcBitmap, 0x100, nlower, nupper);

                int[] nHist = new int[0x100];
                int n = 0;

                // One combined histogram: each bin takes whichever channel has the most pixels at
                // that level.
                for (int i = 0; i < 0x100; i++)
                {
                    n = Math.Max(pData[0, i], pData[1, i]);
                    n = Math.Max(n, pData[2, i]);
                    nHist[i] = n;
                }

                int nMaxfreqh = 0, nMaxfreqv = 0;

                for (int i = 0; i < 0x100; i++)
                    if (nHist[i] > nMaxfreqh)
                    {
                        nMaxfreqh = nHist[i]; nMaxfreqv = i;
                    }

                int MinValue = Min(srcBitmap);
                int MaxValue = Max(srcBitmap);

                double rateLeft = 0;
                double rateRight = 0;

                if (Math.Abs(MaxValue - nMaxfreqv) < Math.Abs(MinValue - nMaxfreqv))
                {
                    rateLeft = 0.002;
                    rateRight = 0.002;
                }
                else
                {
                    rateLeft = 0.002;
                    rateRight = 0.02;
                }

                double dchmax = 0xFF, dchmin = 0, t = 0, t1 = 0;
                double sum = iWidth * iHeight;
                for (int i = 0; i < 0xFF; i++)
                {
                    t = t + nHist[i];
                    if ((t / sum) < rateRight)
                        dchmin = i;

                    t1 = t1 + nHist[0xFF - i];
                    if ((t1 / sum) < rateLeft)
                        dchmax = 0xFF - i;

                    if ((t / sum > rateRight) && (t1 / sum > rateLeft))
                        break;
                }

                nMaxValue = (int)dchmax;
                nMinValue = (int)dchmin;
                return;
            }
           
            else if (iPixelType == P16uC1)
            {
                int nlower = 0;
                int nupper = 0x10000;

                // 3001 bins over 0..65536, so the mode is found as a bin index and must be turned
                // into a pixel value before it is compared with Min and Max.
                int[,] pData = GetHistogramEven(srcBitmap, 3001, nlower, nupper);

                int nMaxfreqh = 0, nMaxfreqv = 0;

                for (int i = 0; i < 3001; i++)
                    if (pData[0, i] > nMaxfreqh)
                    {
                        nMaxfreqh = pData[0, i]; nMaxfreqv = i;
                    }
                // Bin to value is (bin + 0.5) * 21.845, e.g. bin 100 gives 100.5 * 21.845 =
                // 2195.4, truncated to 2195; since 3000 * 21.845 = 65535, the factor spreads the
                // bins over the 16-bit range.
                nMaxfreqv = (int)((nMaxfreqv + 0.5) * 21.845);

                int MinValue = Min(srcBitmap);
                int MaxValue = Max(srcBitmap);

                double rateLeft = 0;
                double rateRight = 0;

                if (Math.Abs(MaxValue - nMaxfreqv) < Math.Abs(MinValue - nMaxfreqv))
                {
                    rateLeft = 0.002;
                    rateRight = 0.002;
                }
                else
                {
                    rateLeft = 0.002;
                    rateRight = 0.02;
                }

                double dchmax = 0xFFFF, dchmin = 0, t = 0, t1 = 0;
                double sum = iWidth * iHeight;
                // Same two-sided walk as the 8-bit case, over bins 0..2999 from below and 3000..1
                // from above; the chosen bins are turned back into pixel values below.
                for (int i = 0; i < 3000; i++)
                {
                    t = t + pData[0, i];
                    if ((t / sum) < rateRight)
                        dchmin = i;

                    t1 = t1 + pData[0, 3000 - i];
                    if ((t1 / sum) < rateLeft)
                        dchmax = 3000 - i;

                    if ((t / sum > rateRight) && (t1 / sum > rateLeft))
                        break;
                }
                // Casting before assigning back to the doubles drops the fraction, so both limits
                // are whole pixel values.
                dchmin = (int)((dchmin + 0.5) * 21.845);
                dchmax = (int)((dchmax + 0.5) * 21.845);

                nMaxValue = (int)dchmax;
                nMinValue = (int)dchmin;
                return;
            }
            
            else if (iPixelType == P16uC3)
            {
                int nlower = 0;
                int nupper = 0x10000;

                // Same as the 16-bit gray case, except that the histogram is the per-bin maximum
                // over the three channels, as in the 8-bit colour case.
                int[,] pData = GetHistogramEven(srcBitmap, 3001, nlower, nupper);

                int[] nHist = new int[3001];
                int n = 0;
                for (int i = 0; i < 3001; i++)
                {
                    n = Math.Max(pData[0, i], pData[1, i]);
                    n = Math.Max(n, pData[2, i]);
                    nHist[i] = n;
                }

                int nMaxfreqh = 0, nMaxfreqv = 0;

                for (int i = 0; i < 3001; i++)
                    if (nHist[i] > nMaxfreqh)
                    {
                        nMaxfreqh = nHist[i]; nMaxfreqv = i;
                    }
                nMaxfreqv = (int)((nMaxfreqv + 0.5) * 21.845);

                int MinValue = Min(srcBitmap);
                int MaxValue = Max(srcBitmap);

                double rateLeft = 0;
                double rateRight = 0;

                if (Math.Abs(MaxValue - nMaxfreqv) < Math.Abs(MinValue - nMaxfreqv))
                {
                    rateLeft = 0.002;
                    rateRight = 0.002;
                }
                else
                {
                    rateLeft = 0.002;
                    rateRight = 0.02;
                }

                double dchmax = 0xFFFF, dchmin = 0, t = 0, t1 = 0;
                double sum = iWidth * iHeight;
                for (int i = 0; i < 3000; i++)
                {
                    t = t + nHist[i];
                    if ((t / sum) < rateRight)
                        dchmin = i;

                    t1 = t1 + nHist[3000 - i];
                    if ((t1 / sum) < rateLeft)
                        dchmax = 3000 - i;

                    if ((t / sum > rateRight) && (t1 / sum > rateLeft))
                        break;
                }
                dchmin = (int)((dchmin + 0.5) * 21.845);
                dchmax = (int)((dchmax + 0.5) * 21.845);

                nMaxValue = (int)dchmax;
                nMinValue = (int)dchmin;
                return;
            }
        }

        /// <summary>
        /// Returns counts as a [channels, nLevels] array: one row for P8uC1 and P16uC1, three rows
        /// for P8uC3, P8uC3_1 and P16uC3, and null for a null bitmap or any other type. The level,
        /// count and bound arrays go to ImageHistogramEven with one entry per channel, and the
        /// counts are read back from pHistRet.
        /// </summary>
        public static int[,] GetHistogramEven(WriteableBitmap srcBitmap, int nLevels, int nLowerLevel, int nUpperLevel)
        {
            if (srcBitmap == null)
                return null;

            int iPixelType = GetPixelType(srcBitmap.Format);

            if (iPixelType == P8uC1)
            {
                int[,] nLevel = new int[1, nLevels];
                int[,] pHistRet = new int[1, nLevels];
                int[] nLevelsRet = new int[1];
                int[] nLowerLevelRet = new int[1];
                int[] nUpperLevelRet = new int[1];

                nLevelsRet[0] = nLevels;
                nLowerLevelRet[0] = nLowerLevel;
                nUpperLevelRet[0] = nUpperLevel;

                ImageHistogramEven(	srcBitmap, pHistRet, nLevel,
                                    nLevelsRet, nLowerLevelRet, nUpperLevelRet);
                return pHistRet;
            }

            // RGB
            else if (iPixelType == P8uC3 || iPixelType == P8uC3_1)
            {
                // For colour images each channel's level row is pre-filled with 0..nLevels-1
                // before the call.
                int[,] nLevel = new int[3, nLevels];

                for (int i = 0; i < nLevels; i++)
                {
                    nLevel[0, i] = i;
                    nLevel[1, i] = i;
                    nLevel[2, i] = i;
                }

                int[,] pHistRet = new int[3, nLevels];
                int[] nLevelsRet = new int[3];
                int[] nLowerLevelRet = new int[3];
                int[] nUpperLevelRet = new int[3];

                for (int i = 0; i < 3; i++)
                {
                    nLevelsRet[i] = nLevels;
                    nLowerLevelRet[i] = nLowerLevel;
                    nUpperLevelRet[i] = nUpperLevel;
                }

                ImageHistogramEven(	srcBitmap, pHistRet, nLevel,
                                    nLevelsRet, nLowerLevelRet, nUpperLevelRet);

                return pHistRet;
            }
            else if (iPixelType == P16uC1)
            {

                int[,] nLevel = new int[1, nLevels];
              
                int[,] pHistRet = new int[1, nLevels];
                int[] nLevelsRet = new int[1];
                int[] nLowerLevelRet = new int[1];
                int[] nUpperLevelRet = new int[1];

                nLevelsRet[0] = nLevels;
                nLowerLevelRet[0] = nLowerLevel;
                nUpperLevelRet[0] = nUpperLevel;

                ImageHistogramEven(	srcBitmap, pHistRet, nLevel,
                                    nLevelsRet, nLowerLevelRet, nUpperLevelRet);
                return pHistRet;
            }
            else if (iPixelType == P16uC3)
            {
                int[,] nLevel = new int[3, nLevels];
                for (int i = 0; i < nLevels; i++)
                {
                    nLevel[0, i] = i;
                    nLevel[1, i] = i;
                    nLevel[2, i] = i;
                }

                int[,] pHistRet = new int[3, nLevels];
                int[] nLevelsRet = new int[3];
                int[] nLowerLevelRet = new int[3];
                int[] nUpperLevelRet = new int[3];

                for (int i = 0; i < 3; i++)
                {
                    nLevelsRet[i] = nLevels;
                    nLowerLevelRet[i] = nLowerLevel;
                    nUpperLevelRet[i] = nUpperLevel;
                }

                ImageHistogramEven(	srcBitmap, pHistRet, nLevel,
                                    nLevelsRet, nLowerLevelRet, nUpperLevelRet);
                return pHistRet;
            }
            return null;
        }
        #endregion
        /// <summary>
        /// Filters through MVC_BUF_MedianFilter into a new buffer of identical size, stride and
        /// format and wraps it in a new 96-dpi WriteableBitmap; null or unsupported input gives
        /// null.
        /// </summary>
        public unsafe static WriteableBitmap MedianFilter(WriteableBitmap srcImage)
        {
            if (srcImage == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcImage.Format)) == 0)
            {
                return null;
            }

            byte* pSrc = null;
            byte[] pRet = null;

            //윈도 크기는 3x3이다.
            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int bitsPerPixel = srcImage.Format.BitsPerPixel;
            int iBufWidthBytes = ((width * bitsPerPixel + 31) / 32) * 4;
            pSrc = (byte*)srcImage.BackBuffer.ToPointer();

            //get bytestride
            int iBufRetBytes = ((width * bitsPerPixel + 31) / 32) * 4;
            pRet = new byte[iBufRetBytes * height];

            Invoke.MVC_BUF_MedianFilter(pSrc, iPixelType, iBufWidthBytes, width, height, pRet, iBufRetBytes);

            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(srcImage.PixelWidth, srcImage.PixelHeight, 96, 96, srcImage.Format, null, pRet, iBufRetBytes));
            pRet = null;
            return Ret;
        }

        /// <summary>
        /// Resamples to dstSize through MVC_BUF_Resize, which receives scale factors rather than
        /// the target size; 1200×800 to 600×400 gives rates 0.5 and 0.5. The output buffer and
        /// bitmap use the target size directly. Unsupported formats return the input object
        /// unchanged.
        /// </summary>
        public unsafe static WriteableBitmap ImageResize(WriteableBitmap srcImage, System.Drawing.Size dstSize)
        {
            if (srcImage == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcImage.Format)) == 0)
            {
                return srcImage;
            }

            byte* pSrc = null;
            byte[] pRet = null;


            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int dstWidth = dstSize.Width;
            int dstHeight = dstSize.Height;
            double dstWidthRate = (double)dstWidth / width;
            double dstHeightRate = (double)dstHeight / height;
            int bitsPerPixel = srcImage.Format.BitsPerPixel;
            int iBufWidthBytes = ((width * bitsPerPixel + 31) / 32) * 4;

            pSrc = (byte*)srcImage.BackBuffer.ToPointer();

            //get bytestride
            int iBufRetBytes = ((dstWidth * bitsPerPixel + 31) / 32) * 4;
            pRet = new byte[dstHeight * iBufRetBytes];

            Invoke.MVC_BUF_Resize(pSrc, iPixelType, iBufWidthBytes, width, height, pRet, iBufRetBytes, dstWidthRate, dstHeightRate);

            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(dstWidth, dstHeight, 96, 96, srcImage.Format, null, pRet, iBufRetBytes));
            pRet = null;
            return Ret;
        }

        /// <summary>
        /// Works in place. MVC_BUF_DivAndScale combines srcImage and flatImage with iUpperLimit
        /// into a float buffer, and Scale32fTo16u then writes the results back over srcImage's back
        /// buffer, so the returned object is srcImage itself. flatImage is read with srcImage's
        /// stride, so both must be non-null and have the same width and format.
        /// </summary>
        public unsafe static WriteableBitmap ImageDivAndScale(WriteableBitmap srcImage, WriteableBitmap flatImage, int iUpperLimit)
        {
            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int bitsPerPixel = srcImage.Format.BitsPerPixel;

            int iStep32f = srcImage.BackBufferStride;
            float[] pDstData = null;
            // The float buffer is packed with width floats per row, so its byte step is width*4,
            // e.g. 404 for width 101; iStep32f holds srcImage's BackBufferStride and serves both
            // bitmaps.
            int pSrcStep = width * 4;
            byte* pSrcData = (byte*)srcImage.BackBuffer.ToPointer();
            byte* pFlatData = (byte*)flatImage.BackBuffer.ToPointer();
            
            try
            {
                {
                    pDstData = new float[width * height];

                    Invoke.MVC_BUF_DivAndScale(pSrcData, iStep32f, pFlatData, iStep32f, pDstData, pSrcStep, width, height, iUpperLimit);

                    iStep32f = srcImage.BackBufferStride;
                  
                    Scale32fTo16u(pDstData, pSrcStep, pSrcData, iStep32f, width, height);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            pDstData = null;
            return srcImage;
        }

        /// <summary>
        /// Same in-place flow as ImageDivAndScale, with iOffset as one more argument to the Invoke
        /// routine.
        /// </summary>
        public unsafe static WriteableBitmap ImageDivAndScaleWithROI(WriteableBitmap srcImage, WriteableBitmap flatImage, int iUpperLimit, int iOffset)
        {
            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int bitsPerPixel = srcImage.Format.BitsPerPixel;

            int iStep32f = srcImage.BackBufferStride;
            float[] pDstData = null;
            int pSrcStep = width * 4;
            byte* pSrcData = (byte*)srcImage.BackBuffer.ToPointer();
            byte* pFlatData = (byte*)flatImage.BackBuffer.ToPointer();

            try
            {
                {
                    pDstData = new float[width * height];  

                    Invoke.MVC_BUF_DivAndScaleWithROI(pSrcData, iStep32f, pFlatData, iStep32f, pDstData, pSrcStep, width, height, iUpperLimit, iOffset);

                    iStep32f = srcImage.BackBufferStride;
                  
                    Scale32fTo16u(pDstData, pSrcStep, pSrcData, iStep32f, width, height);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            pDstData = null;
            return srcImage;
        }

        //BitmapImage to Bitmap
        public static System.Drawing.Bitmap BitmapImage2Bitmap(BitmapSource bitmapImage)
        {
            // Converts by encoding to BMP in memory and decoding with System.Drawing. The decoded
            // bitmap is copied into a new Bitmap before the stream is disposed, because a GDI+
            // Bitmap built from a stream needs that stream for its whole lifetime and the copy
            // does not.
            using (MemoryStream outStream = new MemoryStream())
            {
                BmpBitmapEncoder enc = new BmpBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmapImage));
                enc.Save(outStream);
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(outStream))
                {
                    return new System.Drawing.Bitmap(bitmap);
                }
            }
        }

        //Bitmap to BitmapImage
        private static BitmapSource Bitmap2BitmapImage(System.Drawing.Bitmap source)
        {
            try
            {
                // GetHbitmap creates a new GDI handle; it is released with DeleteObject once WPF
                // has built its own bitmap from it, and Freeze makes the result usable from other
                // threads. Errors are shown in a message box and give null.
                IntPtr ip = source.GetHbitmap();
                BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ip, IntPtr.Zero, Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());

                DeleteObject(ip);
                bitmapSource.Freeze();

                return bitmapSource;
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
                return null;
            }
        }

       

        /// <summary>
        /// Get Histogram from WriteableBitmap
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        private static int[,] GetHistogram(BitmapSource bitmap)
        {
            // Full-resolution histogram: 256 levels per channel for P8uC1 and for Rgb24 (P8uC3_1),
            // 65536 levels for P16uC1. Bgr24, Rgb48 and unsupported formats give null. Level
            // values 0..n-1 are prepared for every row, and the counts come back in pResults from
            // ImageHistogram.
            if (bitmap == null)
                return null;

            int type = GetPixelType(bitmap.Format);

            if (type == P8uC1)
            {
                int[,] pLevels = new int[1, 256];
                for (int i = 0; i < 256; i++)
                    pLevels[0, i] = i;

                int[,] pResults = new int[1, 256];
                int[] nLevels = new int[1];

                for (int i = 0; i < 1; i++)
                    nLevels[i] = 256;

                ImageHistogram(bitmap, pResults, pLevels, nLevels);

                return pResults;
            }
            else if (type == P8uC3_1)
            {
                int[,] pLevels = new int[3, 256];
                for (int i = 0; i < 256; i++)
                {
                    pLevels[0, i] = i;
                    pLevels[1, i] = i;
                    pLevels[2, i] = i;
                }
                int[,] pResults = new int[3, 256];
                int[] nLevels = new int[3];

                for (int i = 0; i < 3; i++)
                    nLevels[i] = 256;

                ImageHistogram(bitmap, pResults, pLevels, nLevels);

                return pResults;
            }
            else if (type == P16uC1)
            {
                int[,] pLevels = new int[1, 65536];
                for (int i = 0; i < 65536; i++)
                    pLevels[0, i] = i;

                int[,] pResults = new int[1, 65536];
                int[] nLevels = new int[1];

                for (int i = 0; i < 1; i++)
                    nLevels[i] = 65536;

                ImageHistogram(bitmap, pResults, pLevels, nLevels);

                return pResults;
            }

            return null;
        }
     

        /// <summary>
        /// Get Threshold
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <param name="integerHistogram"></param>
        /// <returns></returns>
        private static int GetThreshold(int w, int h, int[,] integerHistogram)
        {
            // Otsu's method over 65536 levels. Row 0 of integerHistogram must have at least 65536
            // entries, and w*h should equal its total count so the normalised bins sum to 1. For
            // each candidate i, c1 and module1 are the weight and mean of the levels below i, t2
            // is the mean of the rest, and c1*(1-c1)*(t1-t2)^2 is the between-class variance; the
            // first i with the largest variance wins. A null histogram gives 0.
            int x1 = 0;
            int y1 = 0;
            int x2 = w;
            int y2 = h;
            int bestThreshold = 0;

            if (integerHistogram == null)
                return 0;

            double[] normalisedHistogram = new double[65536];

            //Normalised histograms
            int number_pixels = (x2 - x1) * (y2 - y1);
            double temp1 = 0;

            // temp1 ends as the overall mean level of the image.
            for (int i = 0; i < 65536; i++)
            {
                normalisedHistogram[i] = (double)integerHistogram[0, i] / number_pixels;
                temp1 = temp1 + (normalisedHistogram[i] * i);
            }

            //Iterate through all possible thresholds.
            //Get the one that gives the maximum inter-class variance.

            //maximum inter-class variance
            double max_variance = double.MinValue;
            //probability for class c1
            double c1 = 0;
            //probability for class c2
            double c2 = 1;
            //means for class c1
            double module1 = 0;
            double module2 = 0;

            //Loop. Calculate some temporary values.
            for (int i = 0; i < 65536 && c2 > 0; i++)
            {
                // Example with half the pixels at 0 and half at 10: at i=0, c1 is 0 and the
                // variance 0 beats MinValue, so best is 0. At i=1, c1 = 0.5, t1 = 0, t2 =
                // (5-0)/0.5 = 10 and the variance is 0.25*100 = 25, so best becomes 1. Later i up
                // to 10 tie at 25 and don't replace it; after i=10, c2 reaches 0 and the loop
                // stops. Result: 1.
                double t1 = module1;
                double t2 = (temp1 - t1 * c1) / c2;
                double variance = c1 * (1 - c1) * Math.Pow((t1 - t2), 2.0d);
                //get the maximum variance - set best threshold.
                if (variance > max_variance)
                {
                    max_variance = variance;
                    bestThreshold = i;
                }

                // module1 is scaled back by the old c1, bin i is added, and the sum is divided by
                // the new c1, giving the running mean of levels 0..i; the c1 != 0 check keeps it
                // at 0 while only empty bins have been seen.
                module1 = module1 * c1;
                c1 += normalisedHistogram[i];
                c2 -= normalisedHistogram[i];
                module1 = module1 + i * normalisedHistogram[i];
                if (c1 != 0)
                {
                    module1 = module1 / c1; //Normalise module1.
                }

            }
            return bestThreshold;

        }


        /// <summary>
        /// Get Threshold for WriteableBitmap
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static int GetThreshold(WriteableBitmap bitmap)
        {
            // Valley threshold between the two largest histogram peaks, returned as a pixel value.
            // The Min..Max range is split into 1024 even bins. The peaks are the two end bins plus
            // every strict local maximum; since both end bins are always added, the list has at
            // least two entries. The two highest peaks bound a search for the bin with the fewest
            // pixels, and with ties the last such bin wins because of <=.
            int iMinValue = Min(bitmap);
            int iMaxValue = Max(bitmap);
            int nLevels = 1 << 10;
            int[] nHist = new int[nLevels];
            int[] rangeValue = new int[nLevels];

            ImageHistogramEven_16u_C1R(bitmap, nHist, rangeValue, nLevels, iMinValue, iMaxValue);

            List<Peaks> listPeaks = new List<Peaks>();
            listPeaks.Add(new Peaks(0, nHist[0]));
            listPeaks.Add(new Peaks(nLevels - 1, nHist[nLevels - 1]));
            for (int i = 1; i < nLevels - 1; i++)
            {
                if (nHist[i] > nHist[i - 1] && nHist[i] > nHist[i + 1])
                    listPeaks.Add(new Peaks(i, nHist[i]));
            }

            // List.Sort is not stable, so peaks with equal counts may come out in either order.
            listPeaks.Sort((p1, p2) => p2.value.CompareTo(p1.value));

            int valuePeakLeft = listPeaks[0].index;
            int valuePeakRight = listPeaks[1].index;

            int low = valuePeakLeft > valuePeakRight ? valuePeakRight : valuePeakLeft;
            int high = valuePeakLeft > valuePeakRight ? valuePeakLeft : valuePeakRight;

            int iThreshold = low;
            int iMinTotalPixelNum = nHist[low];
            for (int i = low + 1; i <= high; i++)
            {
                if (nHist[i] <= iMinTotalPixelNum)
                {
                    iMinTotalPixelNum = nHist[i];
                    iThreshold = i;
                }
            }

            // Bin back to value: Min + (Max-Min)/1024 * (bin+1). With Min 1000, Max 5096 and bin
            // 99 this gives 1000 + 4*100 = 1400, the upper edge of the chosen bin.
            return (int)Math.Round(iMinValue + (double)(iMaxValue - iMinValue) / nLevels * (iThreshold + 1));
        }

        /// <summary>
        /// [Event] Average Border Replicate
        /// </summary>
        public unsafe static WriteableBitmap CopyReplicateBorder(WriteableBitmap srcImage, int borderSize)
        {
            // Pads the image by borderSize on every side through MVC_BUF_CopyReplicateBorder: a
            // 100×50 image with border 5 becomes 110×60 in the same format. Null or unsupported
            // input gives null.
            if (srcImage == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcImage.Format)) == 0)
            {
                return null;
            }

            byte* pSrc = null;
            byte[] pRet = null;

            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int bitsPerPixel = srcImage.Format.BitsPerPixel;
            int iBufWidthBytes = ((width * bitsPerPixel + 31) / 32) * 4;
            pSrc = (byte*)srcImage.BackBuffer.ToPointer();

            //get bytestride
            int dstWidth = width+borderSize*2;
            int retHeight = height+borderSize*2;
            int iBufRetBytes = ((dstWidth * bitsPerPixel + 31) / 32) * 4;
            pRet = new byte[iBufRetBytes * retHeight];

            Invoke.MVC_BUF_CopyReplicateBorder(pSrc, iPixelType, iBufWidthBytes, width, height, pRet, iBufRetBytes, borderSize);

            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(dstWidth, retHeight, 96, 96, srcImage.Format, null, pRet, iBufRetBytes));
            pRet = null;
            return Ret;
        }

        /// <summary>
        /// [Event] Constant Border Replicate
        /// </summary>
        public unsafe static WriteableBitmap CopyConstBorder(WriteableBitmap srcImage, int borderSize, int constVal)
        {
            // Same padding and sizes as CopyReplicateBorder, with constVal passed to
            // MVC_BUF_CopyConstBorder for the added border.
            if (srcImage == null)
            {
                return null;
            }
            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcImage.Format)) == 0)
            {
                return null;
            }

            byte* pSrc = null;
            byte[] pRet = null;

            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int bitsPerPixel = srcImage.Format.BitsPerPixel;
            int iBufWidthBytes = ((width * bitsPerPixel + 31) / 32) * 4;
            pSrc = (byte*)srcImage.BackBuffer.ToPointer();

            //get bytestride
            int dstWidth = width + borderSize * 2;
            int retHeight = height + borderSize * 2;
            int iBufRetBytes = ((dstWidth * bitsPerPixel + 31) / 32) * 4;
            pRet = new byte[iBufRetBytes * retHeight];

            Invoke.MVC_BUF_CopyConstBorder(pSrc, iPixelType, iBufWidthBytes, width, height, pRet, iBufRetBytes, borderSize, constVal);

            WriteableBitmap Ret = new WriteableBitmap(BitmapSource.Create(dstWidth, retHeight, 96, 96, srcImage.Format, null, pRet, iBufRetBytes));
            pRet = null;
            return Ret;
        }

        /// <summary>
        /// Radial Distortion Correction
        /// </summary>
        public unsafe static WriteableBitmap DistortionCorrection(WriteableBitmap srcImage, double paramA, double paramB, double paramC)
        {
            // default is 0, no change
            if (srcImage == null || (paramA == 0 && paramB == 0 && paramC == 0))
            {
                return srcImage;
            }

            // Radial model: each output pixel's normalised radius r is mapped to u = (a r³ + b r²
            // + c r + e) r, where 1 equals half the shorter side from the centre. The pixel is
            // then sampled at r/u times its offset. e = 1 - a - b - c makes the polynomial equal 1
            // at r = 1, so points at distance viewSize stay where they are. Samples are read and
            // written as 16-bit values, so a single-channel 16-bit image is expected.
            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int stride = srcImage.BackBufferStride;
            // The result starts as a clone, so destination pixels whose source position falls
            // outside the image keep their original value.
            WriteableBitmap destImage = srcImage.Clone();

            double paramE = 1 - paramA - paramB - paramC;

            srcImage.Lock();
            destImage.Lock();

            byte* pSrc = (byte*)srcImage.BackBuffer.ToPointer();
            byte* pDst = (byte*)destImage.BackBuffer.ToPointer();

            for (int i = 0; i < width; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    //filed of view. unit pixel. can change min edge
                    int viewSize = Math.Min(width, height) / 2;

                    //center of picture. same as edge center
                    double xCenter = (width - 1) / 2d;
                    double yCenter = (height - 1) / 2d;

                    //x' y'
                    double x = (i - xCenter) / viewSize;
                    double y = (j - yCenter) / viewSize;
                    // Example with a = 0.1 and b = c = 0, so e = 0.9: r = 0.5 gives u = (0.0125 +
                    // 0.9)*0.5 = 0.45625 and k ≈ 1.096, so the sample is taken about 9.6% farther
                    // from the centre.
                    double r = Math.Sqrt(x * x + y * y);
                    double u = (paramA * r * r * r + paramB * r * r + paramC * r + paramE) * r;
                    double k = Math.Abs(r / u);

                    double xf = xCenter + x * k * viewSize;
                    double yf = yCenter + y * k * viewSize;
                    int X = (int)xf;
                    int Y = (int)yf;
                    double deltaX = xf % X;
                    double deltaY = yf % Y;

                    // Bilinear sampling needs a right and a lower neighbour, so X must be below
                    // width-1 and Y below height-1.
                    if (X < 0 || Y < 0 || X >= width - 1 || Y >= height - 1) 
                        continue;
                    else
                    {
                        ushort* upsrc = (ushort*)(pSrc + Y * stride);
                        ushort* upsrc_addy = (ushort*)(pSrc + (Y + 1) * stride);
                        ushort* updst = (ushort*)(pDst + j * stride);

                        // Bilinear blend of the four neighbouring samples weighted by deltaX and
                        // deltaY; the result is truncated when stored as ushort.
                        double pixel = (1 - deltaX) * (1 - deltaY) * upsrc[X] + deltaX * (1 - deltaY) * (upsrc + X)[1] 
                                                + (1 - deltaX) * deltaY * upsrc_addy[X] + deltaX * deltaY * (upsrc_addy + X)[1];

                        updst[i] = (ushort)pixel;
                    }
                }
            }

            srcImage.Unlock();
            destImage.Unlock();
            return destImage;
        }

        /// <summary>
        /// please input 16 bit image
        /// </summary>
        private static void split(ushort[] a, int n, ushort x, ref int i, ref int j)
        {
            // Hoare partition around x: i moves right past smaller values, j moves left past
            // larger ones, and each out-of-place pair is swapped until the indices cross; on
            // return, i and j bound the two parts for QuickMedian.
            do
            {
                while (a[i] < x) i++;
                while (x < a[j]) j--;

                if (i <= j)
                {
                    ushort t;
                    t = a[i]; a[i] = a[j]; a[j] = t;
                    i++; j--;
                }
            }
            while (i <= j);
        }

        /// <summary>
        /// please input 16 bit image
        /// </summary>
        public static void QuickMedian(ushort[] a, int n, ref int k)
        {
            // In-place selection in the style of Hoare's FIND. k is set to n/3, and the loop
            // narrows [L, R] around k until a[k] holds the value of rank k, with no larger value
            // before it and no smaller one after. For example, n = 9 gives k = 3, the fourth
            // smallest. For n of 0 or 1 the loop doesn't run, but k is still set.
            int L, R;
            for (L = 0, R = n - 1, k = n / 3; L < R; )
            {
                ushort pe;
                pe = a[k];
                 int i = L, j = R;
                 split(a, n, pe, ref i, ref j);
                if (j < k) L = i;
                if (k < i) R = j;
            }
        }

        /// <summary>
        /// transfer not equal to zero datas to one. 
        /// </summary>
        public unsafe static WriteableBitmap SignalMask(WriteableBitmap srcImage)
        {
            // Returns a 16-bit 0/1 mask: a clone in which every nonzero sample becomes 1. Indexing
            // uses the stride in ushort units, so rows are BackBufferStride bytes apart even when
            // padded. Null input returns null.
            if (srcImage == null)
            {
                return srcImage;
            }

            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;

            WriteableBitmap destImage = srcImage.Clone();
            //srcData
            ushort* src = (ushort*)destImage.BackBuffer.ToPointer();
            int stride = destImage.BackBufferStride / 2;

            destImage.Lock();
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    if ((src + j)[stride * i] != 0)
                        (src + j)[stride * i] = 1;
                }
            }
            destImage.Unlock();
            return destImage;
        }

        /// <summary>
        /// 01 transimform. one to zero, zero to one
        /// </summary>
        public unsafe static WriteableBitmap BackgroundNoiseMask(WriteableBitmap srcImage)
        {
            // Each sample v in a clone becomes |1 - v|. For a 0/1 mask such as SignalMask makes, 0
            // and 1 swap; other values map too, e.g. 3 becomes 2.
            if (srcImage == null)
            {
                return srcImage;
            }

            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;

            WriteableBitmap destImage = srcImage.Clone();
            //srcData
            ushort* src = (ushort*)destImage.BackBuffer.ToPointer();
            int stride = destImage.BackBufferStride / 2;

            destImage.Lock();
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    (src + j)[stride * i] = (ushort)System.Math.Abs(1-(src + j)[stride * i]);
                }
            }
            destImage.Unlock();
            return destImage;
        }

        /// <summary>
        /// do RGB images and rank filter for search for background
        /// </summary>
        public static WriteableBitmap RGBBackgroundCorrection(WriteableBitmap srcImage, int rgbRank, ref WriteableBitmap borderImage)
        {
            // Subtracts an estimated background and also builds a mask of large bright regions.
            // The background is a rank filter run on a copy scaled to 600 pixels wide and then
            // scaled back to full size, and original minus background is returned. borderImage is
            // set to null first and filled only when at least one large blob is kept. A null image
            // or rgbRank 0 returns the input unchanged.
            borderImage = null;
            if (srcImage == null || rgbRank == 0)
            {
                return srcImage;
            }

            WriteableBitmap srcClone = srcImage.Clone();
            WriteableBitmap borderCloneImage = null;
            ImageArithmetic arith = new ImageArithmetic();

            //recover
            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            // Height keeps the aspect ratio: 1800×1200 gives mag 600/1800 = 0.333 and height
            // round(400) = 400.
            int resizeWidth = 600;
            double resizeHeightMag = (double)resizeWidth / srcImage.PixelWidth;
            int resizeHeight = (int)System.Math.Round(srcImage.PixelHeight * resizeHeightMag);

            srcImage = MVImage.ImageResize(srcImage, new System.Drawing.Size(resizeWidth, resizeHeight));
            borderCloneImage = MVImage.RankRGBFilter(srcImage, rgbRank);
            borderCloneImage = MVImage.ImageResize(borderCloneImage, new System.Drawing.Size(width, height));
            srcImage = arith.SubtractImage(srcClone, borderCloneImage);

            srcClone = null;
            borderCloneImage = null;
            int[] nHist = new int[65536];
            int[] rangeValue = new int[65536];
            double getMagBase = 0;
            int pixelSum = srcImage.PixelWidth * srcImage.PixelHeight;
            int magTmp = 0;

            // One histogram bin per 16-bit level, so bin index equals pixel value.
            MVImage.ImageHistogramEven_16u_C1R(srcImage, nHist, rangeValue, 65536, 0, 65536);

            // Finds the first level at or below which 99.5% of pixels lie; the gain 65535/magTmp
            // then stretches that level to full scale, e.g. magTmp 13107 gives a gain of 5.
            for (int i = 0; i < nHist.Length; i++)
            {
                getMagBase = getMagBase + nHist[i];
                if (getMagBase / pixelSum >= 0.995)
                {
                    magTmp = i;
                    break;
                }
            }

            double getMag = 65535d / magTmp;
            borderCloneImage = srcImage.Clone();
            borderCloneImage = arith.Multiply(borderCloneImage, getMag);

            nHist = null;
            rangeValue = null;

           // AForge wraps the stretched 16-bit back buffer in place and converts it to an 8-bit
           // managed Bitmap; Otsu thresholding then makes it binary for blob counting.
           System.Drawing.Bitmap bit = AForge.Imaging.Image.Convert16bppTo8bpp(new AForge.Imaging.UnmanagedImage(borderCloneImage.BackBuffer, borderCloneImage.PixelWidth, 
                                                borderCloneImage.PixelHeight, borderCloneImage.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale).ToManagedImage());
           borderCloneImage = null;

            new AForge.Imaging.Filters.OtsuThreshold().ApplyInPlace(bit);

            // ObjectsOrder.Size sorts the blobs largest first, so index 0 is the largest blob
            // found.
            AForge.Imaging.BlobCounter blCounter = new AForge.Imaging.BlobCounter
            {
                FilterBlobs = true,
                BlobsFilter = null,
                ObjectsOrder = AForge.Imaging.ObjectsOrder.Size,
            };
            blCounter.ProcessImage(bit);

            AForge.Imaging.Blob[] blobsInfo = blCounter.GetObjectsInformation();
            WriteableBitmap curBlob = null;

            for (int i = 0; i < blobsInfo.Length; i++)
            {
                //islands not larger than 200 in both width and height are skipped
                if (blobsInfo[i].Rectangle.Width <= 200 && blobsInfo[i].Rectangle.Height <= 200)
                    continue;
                // Passing true extracts the blob at the full image size, so every blob image has
                // the dimensions of bit and lines up pixel for pixel with the others.
                blCounter.ExtractBlobsImage(bit, blobsInfo[i], true);
                // The blob at index 0 starts the mask as a new Gray8 bitmap; each later blob that
                // is kept is added into it by AddBlobs.
                if (i == 0)
                {
                    WriteableBitmap writeTmp = new WriteableBitmap(bit.Width, bit.Height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);
                    int length = writeTmp.PixelHeight * writeTmp.BackBufferStride;
                    // WritePixels reads the blob data with writeTmp's stride, so both must lay out
                    // their 8-bit rows the same way.
                    writeTmp.WritePixels(new System.Windows.Int32Rect(0, 0, bit.Width, bit.Height), blobsInfo[i].Image.ImageData, length, writeTmp.BackBufferStride);
                    curBlob = writeTmp;
                }
                else
                    AddBlobs(ref curBlob, ref bit, ref blobsInfo[i]);
            }

            blobsInfo = null;
            bit.Dispose();

            //convert bit to gray16, 8bit to 16bit
            if (curBlob != null)
            {
                // The 8-bit mask is widened to Gray16 and multiplied by 65535 through
                // ImageArithmetic; BorderExclusion zeroes every pixel where such a mask is
                // nonzero.
                curBlob = Convert8bppTo16bpp(curBlob);
                curBlob = arith.Multiply(curBlob, 65535);
                borderImage = curBlob;
            }
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);

            return srcImage;
        }

        /// <summary>
        /// Builds a smooth, full-size flat-field estimate from the image itself. It scales the
        /// image to 600 wide, rank-filters it, scales it to 50 wide, blurs it with a 3×3 Gaussian
        /// and scales it back to the original size. At 50 pixels wide the small blur spans a large
        /// part of the original image. A null image or kernel size 0 gives null.
        /// </summary>
        public static WriteableBitmap CreateVisibleDynamicFlat(WriteableBitmap srcImage, int rankKernelSize)
        {
            if (srcImage == null || rankKernelSize == 0)
            {
                return null;
            }

            ImageArithmetic arith = new ImageArithmetic();

            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;
            int resize1Width = 600;
            double resize1HeightMag = (double)resize1Width / srcImage.PixelWidth;
            int resize1Height = (int)System.Math.Round(srcImage.PixelHeight * resize1HeightMag);

            srcImage = MVImage.ImageResize(srcImage, new System.Drawing.Size(resize1Width, resize1Height));

            WriteableBitmap visibleImage = MVImage.RankVisibleFilter(srcImage, rankKernelSize);

            // The second height comes from the 600-wide image, so the aspect ratio carries over:
            // 600×400 becomes 50×33 (400*50/600 = 33.3, rounded).
            int resize2Width = 50;
            double resize2HeightMag = (double)resize2Width / srcImage.PixelWidth;
            int resize2Height = (int)System.Math.Round(srcImage.PixelHeight * resize2HeightMag);

            visibleImage = MVImage.ImageResize(visibleImage, new System.Drawing.Size(resize2Width, resize2Height));
            FastGaussianFilter gaussian = new FastGaussianFilter(new System.Drawing.Size(3, 3));
            gaussian.Apply(ref visibleImage);
            visibleImage = MVImage.ImageResize(visibleImage, new System.Drawing.Size(width, height));

            return visibleImage;
        }

        /// <summary>
        /// 8 bit to 16 bit
        /// </summary>
        public unsafe static WriteableBitmap Convert8bppTo16bpp(WriteableBitmap srcImage)
        {
            // Widens an 8-bit image into a new Gray16 bitmap of the same size, with
            // MVC_BUF_Convert8bppTo16bpp writing directly into the new back buffer. Any other bit
            // depth throws ArgumentException.
            if (srcImage == null)
            {
                return null;
            }
            if (srcImage.Format.BitsPerPixel != 8)
            {
                throw new ArgumentException();
            }

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcImage.Format)) == 0)
            {
                return null;
            }

            //计算图像的宽高
            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;


            int iSrcStep = srcImage.BackBufferStride;
            byte* pSrc = null;

            byte* pDst = null;
            WriteableBitmap pTemp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null);
            int iDstStep = pTemp.BackBufferStride;
            pSrc = (byte*)srcImage.BackBuffer.ToPointer();
            pDst = (byte*)pTemp.BackBuffer.ToPointer();

            Invoke.MVC_BUF_Convert8bppTo16bpp(pSrc, iPixelType, iSrcStep, width, height, pDst, iDstStep);

            return pTemp;
        }


        /// <summary>
        /// Same widening for an AForge UnmanagedImage, read in place through ImageData at its own
        /// Stride. Only Format8bppIndexed is accepted, and it is treated as one 8-bit channel
        /// (P8uC1).
        /// </summary>
        public unsafe static WriteableBitmap Convert8bppTo16bpp(AForge.Imaging.UnmanagedImage srcImage)
        {
            if (srcImage == null)
            {
                return null;
            }
            if (srcImage.PixelFormat != System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                throw new ArgumentException();
            }

            int iPixelType = P8uC1;

            //计算图像的宽高
            int width = srcImage.Width;
            int height = srcImage.Height;

            int iSrcStep = srcImage.Stride;
            byte* pSrc = null;

            byte* pDst = null;
            WriteableBitmap pTemp = new WriteableBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Gray16, null);
            int iDstStep = pTemp.BackBufferStride;
            pSrc = (byte*)srcImage.ImageData.ToPointer();
            pDst = (byte*)pTemp.BackBuffer.ToPointer();

            Invoke.MVC_BUF_Convert8bppTo16bpp(pSrc, iPixelType, iSrcStep, width, height, pDst, iDstStep);

            return pTemp;
        }

        /// <summary>
        /// 擦边和补洞
        /// </summary>
        /// <param name="srcImage"></param>
        /// <param name="borderImage"></param>
        /// <returns></returns>
        public unsafe static WriteableBitmap BorderExclusion(WriteableBitmap srcImage, WriteableBitmap borderImage)
        {
            // Returns a clone of srcImage with every sample set to 0 where borderImage is nonzero;
            // srcImage itself is untouched. Both are read as 16-bit samples, and borderImage must
            // be at least as large as srcImage, since it is indexed with srcImage's width and
            // height. A null argument returns srcImage unchanged.
            if (srcImage == null || borderImage == null)
            {
                return srcImage;
            }
            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;

            WriteableBitmap destImage = srcImage.Clone();
            //srcData
            ushort* src = (ushort*)destImage.BackBuffer.ToPointer();
            int stride = destImage.BackBufferStride / 2;

            //borderData
            ushort* border = (ushort*)borderImage.BackBuffer.ToPointer();
            int borderStride = borderImage.BackBufferStride / 2;

            destImage.Lock();
            borderImage.Lock();
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    //congeal the spoil
                    if ((border + j)[borderStride * i] != 0)
                    {
                        (src + j)[stride * i] = 0;
                    }
                }
            }
            destImage.Unlock();
            borderImage.Unlock();

            return destImage;
        }

        /// <summary>
        /// find blobs without large light blobs, for symmetry only.
        /// </summary>
        /// <param name="srcImage"></param>
        /// <returns></returns>
        public static WriteableBitmap FindBlobs(WriteableBitmap srcImage)
        {
            // Finds mid-sized bright regions away from the image edges and returns them as a
            // 16-bit mask, or null when none qualify. The gain, 8-bit conversion and Otsu steps
            // match RGBBackgroundCorrection. A blob is kept only if both sides exceed 20 pixels
            // and its box stays more than 10 pixels inside every edge.
            int[] nHist = new int[65537];
            int[] rangeValue = new int[65537];
            double getMagBase = 0;
            int pixelSum = srcImage.PixelWidth * srcImage.PixelHeight;
            int magTmp = 0;
            int iColumn = srcImage.PixelWidth;
            int iRow = srcImage.PixelHeight;

            MVImage.ImageHistogramEven_16u_C1R(srcImage, nHist, rangeValue, 65536, 0, 65536);

            for (int i = 0; i < nHist.Length; i++)
            {
                getMagBase = getMagBase + nHist[i];
                if (getMagBase / pixelSum >= 0.995)
                {
                    magTmp = i;
                    break;
                }
            }

            ImageArithmetic arith = new ImageArithmetic();
            double getMag = 65535d / magTmp;
            WriteableBitmap borderTmp = srcImage.Clone();
            borderTmp = arith.Multiply(borderTmp, getMag);

            nHist = null;
            rangeValue = null;

             System.Drawing.Bitmap bit = AForge.Imaging.Image.Convert16bppTo8bpp(new AForge.Imaging.UnmanagedImage(borderTmp.BackBuffer, borderTmp.PixelWidth, 
                                                borderTmp.PixelHeight, borderTmp.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale).ToManagedImage());
           borderTmp = null;

            new AForge.Imaging.Filters.OtsuThreshold().ApplyInPlace(bit);

            AForge.Imaging.BlobCounter blCounter = new AForge.Imaging.BlobCounter
            {
                FilterBlobs = true,
                BlobsFilter = null,
                ObjectsOrder = AForge.Imaging.ObjectsOrder.Size,
            };

            blCounter.ProcessImage(bit);

            AForge.Imaging.Blob[] blobsInfo = blCounter.GetObjectsInformation();
            WriteableBitmap curBlob = null;

            //ensure the blob is not on border
            int minHeigthWidth = 20;
            int minInterval = 10;
            for (int i = 0; i < blobsInfo.Length; i++)
            {
                if (blobsInfo[i].Rectangle.Width <= minHeigthWidth || blobsInfo[i].Rectangle.Height <= minHeigthWidth)
                    continue;
                // Example for a 1000×800 image: a kept box needs Left > 10, Top > 10, Right < 990
                // and Bottom < 790, so a box with Top 5 or Bottom 795 is skipped.
                if (blobsInfo[i].Rectangle.Top <= minInterval || blobsInfo[i].Rectangle.Left <= minInterval
                    || blobsInfo[i].Rectangle.Bottom >= iRow - minInterval || blobsInfo[i].Rectangle.Right >= iColumn - minInterval)
                    continue;
                blCounter.ExtractBlobsImage(bit, blobsInfo[i], true);
                if (i == 0)
                {
                    WriteableBitmap writeTmp = new WriteableBitmap(bit.Width, bit.Height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);
                    int length = writeTmp.PixelHeight * writeTmp.BackBufferStride;
                    writeTmp.WritePixels(new System.Windows.Int32Rect(0, 0, bit.Width, bit.Height), blobsInfo[i].Image.ImageData, length, writeTmp.BackBufferStride);
                    curBlob = writeTmp;
                }
                else
                    AddBlobs(ref curBlob, ref bit, ref blobsInfo[i]);
            }

            blobsInfo = null;
            bit.Dispose();
            WriteableBitmap ret = null;
            if (curBlob != null)
            {
                ret = Convert8bppTo16bpp(curBlob);
                ret = arith.Multiply(ret, 65535);
            }
            return ret;
        }

        /// <summary>
        /// find blobs and calculate rect location and size
        /// </summary>
        /// <param name="srcImage"></param>
        /// <param name="size">blobs not wider and higher than this size are skipped</param>
        /// <returns></returns>
        public static WriteableBitmap FindBlobs(WriteableBitmap srcImage, Size size)
        {
            // Same thresholding as the other overload, but without the edge test: a blob is kept
            // when its width and height both exceed size, and its rectangle is collected. The
            // returned Gray16 mask has every kept rectangle filled with 255 by FillBlobs and is
            // not multiplied by 65535.
            int[] nHist = new int[65537];
            int[] rangeValue = new int[65537];
            double getMagBase = 0;
            int pixelSum = srcImage.PixelWidth * srcImage.PixelHeight;
            int magTmp = 0;
            int iColumn = srcImage.PixelWidth;
            int iRow = srcImage.PixelHeight;

            MVImage.ImageHistogramEven_16u_C1R(srcImage, nHist, rangeValue, 65536, 0, 65536);

            for (int i = 0; i < nHist.Length; i++)
            {
                getMagBase = getMagBase + nHist[i];
                if (getMagBase / pixelSum >= 0.995)
                {
                    magTmp = i;
                    break;
                }
            }

            ImageArithmetic arith = new ImageArithmetic();
            double getMag = 65535d / magTmp;
            WriteableBitmap borderTmp = srcImage.Clone();
            borderTmp = arith.Multiply(borderTmp, getMag);

            nHist = null;
            rangeValue = null;

             System.Drawing.Bitmap bit = AForge.Imaging.Image.Convert16bppTo8bpp(new AForge.Imaging.UnmanagedImage(borderTmp.BackBuffer, borderTmp.PixelWidth, 
                                                borderTmp.PixelHeight, borderTmp.BackBufferStride, System.Drawing.Imaging.PixelFormat.Format16bppGrayScale).ToManagedImage());
           borderTmp = null;

            new AForge.Imaging.Filters.OtsuThreshold().ApplyInPlace(bit);

            AForge.Imaging.BlobCounter blCounter = new AForge.Imaging.BlobCounter
            {
                FilterBlobs = true,
                BlobsFilter = null,
                ObjectsOrder = AForge.Imaging.ObjectsOrder.Size,
            };

            blCounter.ProcessImage(bit);

            AForge.Imaging.Blob[] blobsInfo = blCounter.GetObjectsInformation();
            WriteableBitmap curBlob = null;

            // size is truncated to whole pixels, so a 20.9×20.9 size keeps only blobs of at least
            // 21 pixels in both directions.
            int minWidth = (int)size.Width;
            int minHeight = (int)size.Height;
            List<System.Drawing.Rectangle> blobRect = new List<System.Drawing.Rectangle>();
            for (int i = 0; i < blobsInfo.Length; i++)
            {
                if (blobsInfo[i].Rectangle.Width <= minWidth || blobsInfo[i].Rectangle.Height <= minHeight)
                    continue;
                blCounter.ExtractBlobsImage(bit, blobsInfo[i], true);
                if (i == 0)
                {
                    WriteableBitmap writeTmp = new WriteableBitmap(bit.Width, bit.Height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);
                    int length = writeTmp.PixelHeight * writeTmp.BackBufferStride;
                    writeTmp.WritePixels(new System.Windows.Int32Rect(0, 0, bit.Width, bit.Height), blobsInfo[i].Image.ImageData, length, writeTmp.BackBufferStride);
                    curBlob = writeTmp;
                    blobRect.Add(blobsInfo[i].Rectangle);
                }
                else
                {
                    AddBlobs(ref curBlob, ref bit, ref blobsInfo[i]);
                    blobRect.Add(blobsInfo[i].Rectangle);
                }
            }

            blobsInfo = null;
            bit.Dispose();

            WriteableBitmap ret = null;
            if (curBlob != null)
            {
                ret = Convert8bppTo16bpp(curBlob);
                FillBlobs(ref ret, blobRect);
            }
            return ret;
        }

        /// <summary>
        /// Copies one full-size blob image into a Gray8 bitmap and merges it into blobsImage
        /// through ImageArithmetic.AddImage, replacing the reference the caller holds. A forced
        /// full collection follows each blob, so the temporary bitmap is freed before the next one
        /// is made.
        /// </summary>
        private static void AddBlobs(ref WriteableBitmap blobsImage, ref System.Drawing.Bitmap bitmap8bpp, ref AForge.Imaging.Blob blob)
        {
            ImageArithmetic arith = new ImageArithmetic();
            WriteableBitmap writeTmp = new WriteableBitmap(bitmap8bpp.Width, bitmap8bpp.Height, 96, 96, System.Windows.Media.PixelFormats.Gray8, null);
            int length = writeTmp.PixelHeight * writeTmp.BackBufferStride;
            writeTmp.WritePixels(new System.Windows.Int32Rect(0, 0, bitmap8bpp.Width, bitmap8bpp.Height), blob.Image.ImageData, length, writeTmp.BackBufferStride);

            blobsImage = arith.AddImage(ref blobsImage, ref writeTmp);
            writeTmp = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        /// <summary>
        /// Sets every 16-bit sample inside each rectangle to 255. Each row pointer starts at the
        /// rectangle's row, is indexed at x1 and advances by one sample per column, covering x1 to
        /// x1+w-1. Rectangles must lie inside the image.
        /// </summary>
        private unsafe static void FillBlobs(ref WriteableBitmap srcImage, List<System.Drawing.Rectangle> rectList)
        {
            if (srcImage == null && rectList.Count == 0)
                return;

            int stride = srcImage.BackBufferStride;
            byte* pSrcData = (byte*)srcImage.BackBuffer.ToPointer();
            ushort* localSrcData = null;

            foreach (System.Drawing.Rectangle rect in rectList)
            {
                int x1 = rect.X, y1 = rect.Y, w = rect.Width, h = rect.Height;

                for (int iRow = 0; iRow < h; iRow++)
                {
                    localSrcData = (ushort*)(pSrcData + (iRow + y1) * stride);

                    for (int iCol = 0; iCol < w; iCol++)
                    {
                        if (localSrcData[x1] != 255)
                            localSrcData[x1] = 255;
                        localSrcData++;
                    }
                }
            }
        }

        /// <summary>
        /// chemi auto scale, to thirty parameter greater or less 0.9999 datas
        /// </summary>
        public unsafe static void GetChemiAutoScaleValues(WriteableBitmap srcimg, ref int iBlackValue, ref int iWhiteValue)
        {
            // Chooses display limits for a 16-bit image from cumulative histogram shares.
            // iWhiteValue is the last level whose share stays at or below 0.9993 (65535 if even
            // level 0 is above it), and magTmp is the last level at or below 0.99. Pixels above
            // magTmp are replaced by the image mean, and iBlackValue ends as the truncated mean of
            // that substituted image.
            int[] nHist = new int[65536];
            int[] rangeValue = new int[65536];
            double getMagBase = 0;
            int pixelSum = srcimg.PixelWidth * srcimg.PixelHeight;
            int magTmp = 0;
            double dMean = 0, dStd = 0;
            iBlackValue = 0;
            iWhiteValue = 65535;

            ImageHistogramEven_16u_C1R(srcimg, nHist, rangeValue, 65536, 0, 65536);
            for (int i = 0; i < nHist.Length; i++)
            {
                getMagBase = getMagBase + nHist[i];
                double dTmp = getMagBase / pixelSum;
                // Example with 1000 pixels: if the running count is 990 at level 4000 and 995 at
                // 4001, magTmp ends at 4000. The loop covers all 65536 levels without breaking, so
                // the last qualifying level wins.
                if (dTmp <= 0.99)
                    magTmp = i;
                if (dTmp <= 0.9993)
                    iWhiteValue = i;
            }

            // MeanStdDev handles only Gray16; for other formats both means stay 0, so iBlackValue
            // becomes 0.
            MeanStdDev(srcimg, ref dMean, ref dStd);
            WriteableBitmap hud = OutlierSubstitution(srcimg, magTmp, dMean);
            double dMean0 = 0, dStd0 = 0;
            MeanStdDev(hud, ref dMean0, ref dStd0);
            iBlackValue = (int)(dMean0 + 0 * dStd);

            nHist = null;
            rangeValue = null;
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            GC.WaitForPendingFinalizers();
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
        }

        /// <summary>
        /// One-sided variant of GetAutoScaleValues: only the bright tail is clipped, at a fixed
        /// 0.2%, and the minimum is the image's Min. The ref order here is min then max, the
        /// reverse of GetAutoScaleValues. Unsupported input leaves both unchanged.
        /// </summary>
        public unsafe static void GetTransWhiteAutoScaleValues(WriteableBitmap srcBitmap, ref int nMinValue, ref int nMaxValue)
        {
            if (srcBitmap == null)
                return;

            int iPixelType = 0;
            if ((iPixelType = GetPixelType(srcBitmap.Format)) == 0)
                return;

            int iWidth = srcBitmap.PixelWidth;
            int iHeight = srcBitmap.PixelHeight;
            int iBufWidthBytes = srcBitmap.BackBufferStride;

            if (iPixelType == P8uC1)
            {
                int nlower = 0;
                int nupper = 0x100;

                int[,] pHist1dim = GetHistogramEven(srcBitmap, 0x100, nlower, nupper);

                double rateRight = 0.002;
                double dchmax = 0xFF, t = 0;
                double sum = iWidth * iHeight;
                // Example with 1000 pixels, 1 at level 255 and 3 at 254: the shares are 0.001,
                // then 0.004, so dchmax = 255 and the loop stops at 254.
                for (int i = 0; i < 0xFF; i++)
                {
                    t = t + pHist1dim[0, 0xFF - i];
                    if ((t / sum) < rateRight)
                        dchmax = 0xFF - i;

                    if (t / sum > rateRight)
                        break;
                }

                nMaxValue = (int)dchmax;
                nMinValue = Min(srcBitmap);
                return;
            }
            
            else if (iPixelType == P8uC3 || iPixelType == P8uC3_1)
            {
                int nlower = 0;
                int nupper = 0x100;

                int[,] pData = GetHistogramEven(srcBitmap, 0x100, nlower, nupper);

                int[] nHist = new int[0x100];
                int n = 0;

                for (int i = 0; i < 0x100; i++)
                {
                    n = Math.Max(pData[0, i], pData[1, i]);
                    n = Math.Max(n, pData[2, i]);
                    nHist[i] = n;
                }

                double rateRight = 0.002;

                double dchmax = 0xFF, t = 0;
                double sum = iWidth * iHeight;
                for (int i = 0; i < 0xFF; i++)
                {
                    t = t + nHist[0xFF - i];
                    if ((t / sum) < rateRight)
                        dchmax = 0xFF - i;

                    if (t / sum > rateRight)
                        break;
                }

                nMaxValue = (int)dchmax;
                nMinValue = Min(srcBitmap);
                return;
            }
            
            else if (iPixelType == P16uC1)
            {
                int nlower = 0;
                int nupper = 0x10000;

                // Same 3001-bin layout and 21.845 bin-to-value factor as GetAutoScaleValues.
                int[,] pData = GetHistogramEven(srcBitmap, 3001, nlower, nupper);

                double rateRight = 0.002;

                double dchmax = 0xFFFF, t = 0;
                double sum = iWidth * iHeight;
                for (int i = 0; i < 3000; i++)
                {
                    t = t + pData[0, 3000 - i];
                    if ((t / sum) < rateRight)
                        dchmax = 3000 - i;

                    if (t / sum > rateRight)
                        break;
                }
                dchmax = (int)((dchmax + 0.5) * 21.845);

                nMaxValue = (int)dchmax;
                nMinValue = Min(srcBitmap);
                return;
            }
            
            else if (iPixelType == P16uC3)
            {
                int nlower = 0;
                int nupper = 0x10000;

                int[,] pData = GetHistogramEven(srcBitmap, 3001, nlower, nupper);

                int[] nHist = new int[3001];
                int n = 0;
                for (int i = 0; i < 3001; i++)
                {
                    n = Math.Max(pData[0, i], pData[1, i]);
                    n = Math.Max(n, pData[2, i]);
                    nHist[i] = n;
                }

                double rateRight = 0.002;

                double dchmax = 0xFFFF, t = 0;
                double sum = iWidth * iHeight;
                for (int i = 0; i < 3000; i++)
                {
                    t = t + nHist[3000 - i];
                    if ((t / sum) < rateRight)
                        dchmax = 3000 - i;

                    if (t / sum > rateRight)
                        break;
                }
                dchmax = (int)((dchmax + 0.5) * 21.845);

                nMaxValue = (int)dchmax;
                nMinValue = Min(srcBitmap);
                return;
            }
        }

        /// <summary>
        /// OutlierSubstitution means the shining pixels are too bright, set their values to mean value
        /// </summary>
        /// <param name="srcImage">image that ready to substitude shining part</param>
        /// <param name="dThreshold">Threshold for considering shining pixels</param>
        /// <param name="dMean">Mean, set the shining pixels value to the mean value</param>
        /// <returns>Substituded image</returns>
        public unsafe static WriteableBitmap OutlierSubstitution(WriteableBitmap srcImage, double dThreshold, double dMean)
        {
            if (srcImage == null)
            {
                return srcImage;
            }

            int width = srcImage.PixelWidth;
            int height = srcImage.PixelHeight;

            // Works on a clone, so srcImage keeps its values; a null srcImage is returned as null
            // before this point.
            WriteableBitmap destImage = srcImage.Clone();
            //srcData
            ushort* src = (ushort*)destImage.BackBuffer.ToPointer();
            // rows are BackBufferStride bytes apart, which is more than width pixels when padded
            int stride = destImage.BackBufferStride / 2;

            destImage.Lock();
            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    // dThreshold is truncated before the comparison and dMean when stored:
                    // threshold 4000.7 replaces a 4001 but keeps a 4000, and mean 812.9 is written
                    // as 812.
                    if ((src + j)[stride * i] > (int)dThreshold)
                    {
                        (src + j)[stride * i] = (ushort)dMean;
                    }
                }
            }
            destImage.Unlock();
            return destImage;
        }
    }
}
